/*
 * Maps each GamepadButtonType value to the name of the sprite that shows that button, through one
 * switch over a set of static string fields. Because the fields are public and not readonly, any
 * code may reassign a name, and later lookups return the current value. A button value that has no
 * case falls through to an empty string.
 */
namespace Shared
{
    namespace Inputs
    {

        /// <summary>
        /// Holds one sprite name per button and the lookup that picks among them; there is no
        /// per-instance state.
        /// </summary>
        public static class GamepadButtonSpriteNames
        {
            /// <summary>
            /// Static and writable, so replacing a value here changes the result of every later
            /// GetSpriteNameForButton call for that button.
            /// </summary>
            public static string aSprite = "XboxOne_A";
            public static string bSprite = "XboxOne_B";
            public static string xSprite = "XboxOne_X";
            public static string ySprite = "XboxOne_Y";
            public static string startSprite = "XboxOne_Menu";
            public static string backSprite = "XboxOne_Windows";
            public static string lbSprite = "XboxOne_LB";
            public static string rbSprite = "XboxOne_RB";
            public static string ltSprite = "XboxOne_LT";
            public static string rtSprite = "XboxOne_RT";
            public static string leftStickSprite = "XboxOne_Left_Stick";
            public static string rightStickSprite = "XboxOne_Right_Stick";
            public static string dpadUpSprite = "XboxOne_Dpad_Up";
            public static string dpadDownSprite = "XboxOne_Dpad_Down";
            public static string dpadLeftSprite = "XboxOne_Dpad_Left";
            public static string dpadRightSprite = "XboxOne_Dpad_Right";

            /// <summary>
            /// Returns the field that matches the button, read at call time rather than cached, so
            /// reassigned fields take effect at once.
            /// </summary>
            public static string GetSpriteNameForButton( GamepadButtonType button )
            {
                // Starts empty so that an enum value not listed below, such as a cast integer,
                // returns "" instead of failing to compile or throwing.
                string buttonSpriteName = "";
                switch ( button )
                {
                    case GamepadButtonType.A:
                        buttonSpriteName = aSprite;
                        break;
                    case GamepadButtonType.B:
                        buttonSpriteName = bSprite;
                        break;
                    case GamepadButtonType.X:
                        buttonSpriteName = xSprite;
                        break;
                    case GamepadButtonType.Y:
                        buttonSpriteName = ySprite;
                        break;
                    case GamepadButtonType.Start:
                        buttonSpriteName = startSprite;
                        break;
                    case GamepadButtonType.Back:
                        buttonSpriteName = backSprite;
                        break;
                    case GamepadButtonType.LB:
                        buttonSpriteName = lbSprite;
                        break;
                    case GamepadButtonType.RB:
                        buttonSpriteName = rbSprite;
                        break;
                    case GamepadButtonType.LT:
                        buttonSpriteName = ltSprite;
                        break;
                    case GamepadButtonType.RT:
                        buttonSpriteName = rtSprite;
                        break;
                    case GamepadButtonType.LeftStickButton:
                        buttonSpriteName = leftStickSprite;
                        break;
                    case GamepadButtonType.RightStickButton:
                        buttonSpriteName = rightStickSprite;
                        break;
                    case GamepadButtonType.DPadUp:
                        buttonSpriteName = dpadUpSprite;
                        break;
                    case GamepadButtonType.DPadDown:
                        buttonSpriteName = dpadDownSprite;
                        break;
                    case GamepadButtonType.DPadLeft:
                        buttonSpriteName = dpadLeftSprite;
                        break;
                    case GamepadButtonType.DPadRight:
                        buttonSpriteName = dpadRightSprite;
                        break;
                }

                // Callers get either a field's current value or the empty default; the method
                // never returns null unless a field was set to null.
                return buttonSpriteName;
            }
        }
    }
}
