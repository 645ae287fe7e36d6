namespace Shared.Menus
{
    //A screen needs to be focused to take the inputs
    public interface IFocuseable
    {
        /// <summary>
        /// Focus may animate, while FocusInstantly sets the state at once.
        /// </summary>
        void Focus(bool focus);

        void FocusInstantly(bool focus);
    }
}
