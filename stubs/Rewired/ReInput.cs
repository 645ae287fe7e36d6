// Stand-in for the Rewired input plugin: plain C# over the engine stand-in's input, no Rewired here. This file: ReInput (controller status events), ControllerType, ControllerStatusChangedEventArgs.
using System;

namespace Rewired
{
    public enum ControllerType { Joystick = 2 }

    /// <summary>Which controller connected or disconnected.</summary>
    public class ControllerStatusChangedEventArgs : EventArgs
    {
        public ControllerStatusChangedEventArgs(int controllerId, ControllerType controllerType)
        {
            this.controllerId = controllerId;
            this.controllerType = controllerType;
        }

        public int controllerId { get; private set; }
        public ControllerType controllerType { get; private set; }
    }

    public static class ReInput
    {
        /// <summary>Raised just before a controller goes away (it is still assigned while handlers run).</summary>
        public static event Action<ControllerStatusChangedEventArgs> ControllerPreDisconnectEvent;

        /// <summary>HOST SIDE (not Rewired): the joystick is unplugged; ControllerPreDisconnectEvent, then it leaves its player.</summary>
        public static void DisconnectJoystick(Joystick joystick)
        {
            Action<ControllerStatusChangedEventArgs> handlers = ControllerPreDisconnectEvent;
            if (handlers != null)
                handlers(new ControllerStatusChangedEventArgs(joystick.id, ControllerType.Joystick));
            if (joystick.Owner != null)
                joystick.Owner.controllers.RemoveJoystick(joystick);
        }
    }
}
