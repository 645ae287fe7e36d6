// Stand-in for the Rewired input plugin: plain C# over the engine stand-in's input, no Rewired here. This file: Player (actions read from the player's joysticks).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    /// <summary>
    /// One player and its joysticks. Action ids follow the game's layout (GamepadInputs.Update(Player)
    /// and UpdateController): Sources names what each reads of joystick n+1 ("Joy{n+1}AxisK" or
    /// KeyCode.Joystick{n+1}ButtonK; "-" turns the axis over). Button and d-pad actions read 0 or
    /// more; with several joysticks the value farthest from 0 wins.
    /// </summary>
    public class Player
    {
        private static readonly string[] Sources = {
            "Axis1", "-Axis2", "Axis4", "-Axis5", "Axis9", "Axis10",            // sticks x y, triggers
            "Button0", "Button1", "Button2", "Button3", "Button7", "Button6",   // A B X Y Start Back
            "", "Button4", "Button5", "-Axis6", "Axis6", "Axis7", "-Axis7" };   // LB RB, d-pad left right up down

        /// <summary>Host side: a player with no joysticks (give it some with controllers.AddJoystick).</summary>
        public Player()
        {
            controllers = new ControllerHelper(this);
        }

        public ControllerHelper controllers { get; private set; }

        public float GetAxis(int actionId)
        {
            float best = 0f;
            foreach (Joystick joystick in controllers.Joysticks)
            {
                float value = Read(joystick, actionId);
                if (Math.Abs(value) > Math.Abs(best))
                    best = value;
            }
            return best;
        }

        public bool GetButton(int actionId)
        {
            return GetAxis(actionId) != 0f;
        }

        public void StopVibration()
        {
            foreach (Joystick joystick in controllers.Joysticks)
                joystick.StopVibration();
        }

        private static float Read(Joystick joystick, int actionId)
        {
            string source = actionId >= 0 && actionId < Sources.Length ? Sources[actionId] : "";
            KeyCode key;
            if (source.StartsWith("Button"))
                return Enum.TryParse("Joystick" + (joystick.id + 1) + source, out key) && Input.GetKey(key) ? 1f : 0f;
            if (source.Length == 0)
                return 0f;
            float value = Input.GetAxisRaw("Joy" + (joystick.id + 1) + source.TrimStart('-'));
            value = source[0] == '-' ? -value : value;
            return actionId < 6 ? value : Math.Max(0f, value);
        }

        /// <summary>The controllers assigned to a player.</summary>
        public sealed class ControllerHelper
        {
            private readonly Player player;
            private readonly List<Joystick> joysticks = new List<Joystick>();

            internal ControllerHelper(Player player)
            {
                this.player = player;
            }

            public IList<Joystick> Joysticks { get { return joysticks.AsReadOnly(); } }

            public T GetController<T>(int controllerId) where T : class
            {
                return joysticks.Find(j => j.id == controllerId) as T;
            }

            /// <summary>Host side: gives the joystick to this player, taking it from any other.</summary>
            public void AddJoystick(Joystick joystick)
            {
                if (joystick.Owner != null)
                    joystick.Owner.controllers.RemoveJoystick(joystick);
                joysticks.Add(joystick);
                joystick.Owner = player;
            }

            internal void RemoveJoystick(Joystick joystick)
            {
                joysticks.Remove(joystick);
                joystick.Owner = null;
            }
        }
    }
}
