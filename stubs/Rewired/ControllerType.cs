// Stand-in for the Rewired input plugin: plain C# over the engine stand-in's input, no Rewired here. This file: ControllerType and ControllerStatusChangedEventArgs.
using System;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Custom = 3,
    }

    /// <summary>Which controller connected or disconnected.</summary>
    public class ControllerStatusChangedEventArgs : EventArgs
    {
        private readonly string controllerName;
        private readonly int id;
        private readonly ControllerType kind;

        /// <summary>Host side: made by ReInput when it raises a status event, or by a test.</summary>
        public ControllerStatusChangedEventArgs(string name, int controllerId, ControllerType controllerType)
        {
            controllerName = name ?? "";
            id = controllerId;
            kind = controllerType;
        }

        public string name { get { return controllerName; } }
        public int controllerId { get { return id; } }
        public ControllerType controllerType { get { return kind; } }
    }
}
