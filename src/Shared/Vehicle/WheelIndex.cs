namespace Shared.Vehicle
{
    //Indicies of the wheel
    public enum WheelIndex
    {
        FrontLeft,
        FrontRight,
        RearLeft,
        /// <summary>
        /// The order sets each wheel's array index, with front wheels at 0 and 1.
        /// </summary>
        RearRight
    }
}
