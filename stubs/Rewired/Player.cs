// Stand-in for the Rewired input plugin: plain C# over the engine stand-in's input, no Rewired here. This file: Player (actions read from the player's joysticks).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Rewired
{
    /// <summary>
    /// One player and the joysticks given to it. Actions follow the game's layout
    /// (Shared.Inputs.GamepadInputs): axes 0..5 are left stick x, left stick y, right stick x,
    /// right stick y, left trigger, right trigger, read from "Joy{n}Axis1", -"Axis2", "Axis4",
    /// -"Axis5", "Axis9", "Axis10" (the y axes negated so up is positive); buttons 6 A (Button0),
    /// 7 B (Button1), 8 X (Button2), 9 Y (Button3), 10 Start (Button7), 11 Back (Button6),
    /// 13 LB (Button4), 14 RB (Button5), and the d-pad 15 left, 16 right, 17 up, 18 down from the
    /// sign of "Axis6" (x) and "Axis7" (y) - the same numbering as GamepadInputs.UpdateController.
    /// n is the joystick's id + 1. With several joysticks an axis takes the value farthest from 0
    /// and a button is down if it is down on any. Any other action id reads 0 / false.
    /// </summary>
    public class Player
    {
        private readonly int playerId;
        private readonly ControllerHelper helper;

        /// <summary>Host side: a player with that id and no joysticks (add them with controllers.AddJoystick).</summary>
        public Player(int id)
        {
            playerId = id;
            helper = new ControllerHelper(this);
        }

        public int id { get { return playerId; } }

        public ControllerHelper controllers { get { return helper; } }

        /// <summary>The action's value; a button action reads 1 when down.</summary>
        public float GetAxis(int actionId)
        {
            float best = 0f;
            foreach (Joystick joystick in helper.Joysticks)
            {
                float value = ReadAxis(joystick, actionId);
                if (Math.Abs(value) > Math.Abs(best))
                    best = value;
            }
            return best;
        }

        /// <summary>Whether the action is down; an axis action is down when it is not 0.</summary>
        public bool GetButton(int actionId)
        {
            foreach (Joystick joystick in helper.Joysticks)
            {
                if (ReadButton(joystick, actionId))
                    return true;
            }
            return false;
        }

        /// <summary>Stops every motor of every joystick of this player.</summary>
        public void StopVibration()
        {
            foreach (Joystick joystick in helper.Joysticks)
                joystick.StopVibration();
        }

        private static float ReadAxis(Joystick joystick, int actionId)
        {
            string prefix = "Joy" + (joystick.id + 1);
            switch (actionId)
            {
                case 0: return Input.GetAxisRaw(prefix + "Axis1");
                case 1: return -Input.GetAxisRaw(prefix + "Axis2");
                case 2: return Input.GetAxisRaw(prefix + "Axis4");
                case 3: return -Input.GetAxisRaw(prefix + "Axis5");
                case 4: return Input.GetAxisRaw(prefix + "Axis9");
                case 5: return Input.GetAxisRaw(prefix + "Axis10");
                default: return ReadButton(joystick, actionId) ? 1f : 0f;
            }
        }

        private static bool ReadButton(Joystick joystick, int actionId)
        {
            string prefix = "Joy" + (joystick.id + 1);
            switch (actionId)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5: return ReadAxis(joystick, actionId) != 0f;
                case 6: return Key(joystick, 0);    // A
                case 7: return Key(joystick, 1);    // B
                case 8: return Key(joystick, 2);    // X
                case 9: return Key(joystick, 3);    // Y
                case 10: return Key(joystick, 7);   // Start
                case 11: return Key(joystick, 6);   // Back
                case 13: return Key(joystick, 4);   // LB
                case 14: return Key(joystick, 5);   // RB
                case 15: return Input.GetAxisRaw(prefix + "Axis6") < 0f;  // d-pad left
                case 16: return Input.GetAxisRaw(prefix + "Axis6") > 0f;  // d-pad right
                case 17: return Input.GetAxisRaw(prefix + "Axis7") > 0f;  // d-pad up
                case 18: return Input.GetAxisRaw(prefix + "Axis7") < 0f;  // d-pad down
                default: return false;
            }
        }

        /// <summary>KeyCode.Joystick{id+1}Button{button}; false if the engine has no such key code.</summary>
        private static bool Key(Joystick joystick, int button)
        {
            KeyCode code;
            if (!Enum.TryParse("Joystick" + (joystick.id + 1) + "Button" + button, false, out code))
                return false;
            return Input.GetKey(code);
        }

        /// <summary>The controllers assigned to a player.</summary>
        public sealed class ControllerHelper
        {
            private readonly Player player;
            private readonly List<Joystick> joysticks = new List<Joystick>();
            private readonly ReadOnlyCollection<Joystick> view;

            internal ControllerHelper(Player player)
            {
                this.player = player;
                view = joysticks.AsReadOnly();
            }

            /// <summary>The player's joysticks (read-only).</summary>
            public IList<Joystick> Joysticks { get { return view; } }

            /// <summary>The player's controller of type T with that id, or null.</summary>
            public T GetController<T>(int controllerId) where T : Controller
            {
                foreach (Joystick joystick in joysticks)
                {
                    T match = joystick as T;
                    if (match != null && joystick.id == controllerId)
                        return match;
                }
                return null;
            }

            /// <summary>Host side: gives the joystick to this player, taking it from any other player.</summary>
            public void AddJoystick(Joystick joystick)
            {
                if (joystick == null)
                    throw new ArgumentNullException("joystick");
                if (joystick.Owner == player)
                    return;
                if (joystick.Owner != null)
                    joystick.Owner.controllers.RemoveJoystick(joystick);
                joysticks.Add(joystick);
                joystick.Owner = player;
            }

            /// <summary>Host side: takes the joystick away from this player.</summary>
            public bool RemoveJoystick(Joystick joystick)
            {
                if (joystick == null || !joysticks.Remove(joystick))
                    return false;
                joystick.Owner = null;
                return true;
            }
        }
    }
}
