// Stand-in for the Rewired input plugin: plain C# over the engine stand-in's input, no Rewired here. This file: ReInput (controller status events).
using System;

namespace Rewired
{
    public static class ReInput
    {
        /// <summary>Raised just before a controller goes away (it is still assigned while handlers run).</summary>
        public static event Action<ControllerStatusChangedEventArgs> ControllerPreDisconnectEvent;

        /// <summary>
        /// HOST SIDE (not Rewired): the joystick is unplugged. Raises ControllerPreDisconnectEvent
        /// (Joystick, its id and name), then takes it from the player it was given to.
        /// </summary>
        public static void DisconnectJoystick(Joystick joystick)
        {
            if (joystick == null)
                throw new ArgumentNullException("joystick");
            RaiseControllerPreDisconnect(new ControllerStatusChangedEventArgs(joystick.name, joystick.id, ControllerType.Joystick));
            if (joystick.Owner != null)
                joystick.Owner.controllers.RemoveJoystick(joystick);
        }

        /// <summary>HOST SIDE (not Rewired): raises ControllerPreDisconnectEvent with these arguments.</summary>
        public static void RaiseControllerPreDisconnect(ControllerStatusChangedEventArgs args)
        {
            if (args == null)
                throw new ArgumentNullException("args");
            Action<ControllerStatusChangedEventArgs> handlers = ControllerPreDisconnectEvent;
            if (handlers != null)
                handlers(args);
        }
    }
}
