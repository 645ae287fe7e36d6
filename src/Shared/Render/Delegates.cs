namespace Shared.Render
{
    //Fading
    public delegate void FadeFinishedDelegate(FadeEffect fadeEffect);
}
