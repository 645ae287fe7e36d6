namespace Shared.Audio
{
    //Delegates
    public delegate void SFXItemDelegate(SFXItem item);
}
