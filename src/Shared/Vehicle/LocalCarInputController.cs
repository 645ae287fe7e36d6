using Shared.Inputs;

namespace Shared.Vehicle
{
    /// <summary>
    /// Input of a local human player, read from the pad or keyboard of the car's input type:
    /// throttle on the right trigger, brake on the left trigger, steering on the left stick and
    /// the handbrake on A (Up, Down, Left/Right and Return on the keyboard).
    /// </summary>
    public class LocalCarInputController : BaseCarInputController
    {
        private readonly GamepadInputs inputs = new GamepadInputs();

        public override InputType Type => car.InputType;

        public LocalCarInputController(Car car) : base(car)
        {
        }

        public override void UpdateInputs()
        {
            inputs.Update(car.InputType);
            throttle = inputs.rightTrigger;
            brake = inputs.leftTrigger;
            steering = inputs.leftStickHorizontal;
            handbrake = inputs.aPressed;
        }
    }
}
