namespace Shared.Inputs
{
    //The first to numbers should stay the same! (keyboard and controller)
    public enum InputType
    {
        /// <summary>
        /// Invalid is below zero, so Count gives the number of real inputs.
        /// </summary>
        Invalid = -1,
        Keyboard = 0,
        /// <summary>
        /// Controllers 1 to 4 use the numbers 1 to 4.
        /// </summary>
        Controller1 = 1,
        Controller2 = 2,
        Controller3 = 3,
        Controller4 = 4,
        Online = 5,
        AI = 6,
        CutsceneController = 7,
        Replay = 8,
        Count
    }
}
