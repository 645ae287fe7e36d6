/*
 * Collects one frame of gamepad state from either Unity's legacy Input axes and keys (keyboard or
 * joysticks 1-4) or a Rewired player, and exposes it as stick and trigger floats plus a bool per
 * GamepadButtonType. Each Update call runs in a fixed order: ResetForNewUpdate saves the previous
 * frame's buttons and clears everything, a source-specific reader fills in raw values, then
 * PostUpdate applies dead zones, derives LT/RT pressed from the trigger values and lets the D-pad
 * override the left stick. The just-pressed and just-released queries compare against the saved
 * copy, so they only mean "this frame" if Update runs once per frame.
 */
using UnityEngine;
using System;

namespace Shared.Inputs
{
	public class GamepadInputs
	{
		/// <summary>
		/// Magnitude below which an axis reads as zero; it is applied per axis for the triggers and
		/// as a radius for each stick, so 0.15 on a trigger becomes 0 while -0.25 stays as it is.
		/// </summary>
		public const float DeadZone = 0.2f;
	
		/// <summary>
		/// Stick and trigger values are plain public fields overwritten on every update;
		/// ResetForNewUpdate zeroes them before a reader writes new values.
		/// </summary>
		public float leftStickHorizontal;
		public float leftStickVertical;
		public float rightStickHorizontal;
		public float rightStickVertical;
		public float leftTrigger;
		public float rightTrigger;
		
		/// <summary>
		/// When true (the default), PostUpdate and the joystick reader replace the left stick axes
		/// with -1 or 1 from whichever D-pad directions are held.
		/// </summary>
		public bool DPadContributesToLeftStick { get { return dpadContributesToLeftStick; } set { dpadContributesToLeftStick = value; } }
		
		public bool aPressed { get { return buttonPressed[(int)GamepadButtonType.A]; } set { buttonPressed[(int)GamepadButtonType.A] = value; } }
		public bool bPressed { get { return buttonPressed[(int)GamepadButtonType.B]; } set { buttonPressed[(int)GamepadButtonType.B] = value; } }
		public bool xPressed { get { return buttonPressed[(int)GamepadButtonType.X]; } set { buttonPressed[(int)GamepadButtonType.X] = value; } }
		public bool yPressed { get { return buttonPressed[(int)GamepadButtonType.Y]; } set { buttonPressed[(int)GamepadButtonType.Y] = value; } }

		public bool aJustReleased { get { return IsButtonJustReleased(GamepadButtonType.A); } }
		public bool bJustReleased { get { return IsButtonJustReleased(GamepadButtonType.B); } }
		public bool xJustReleased { get { return IsButtonJustReleased(GamepadButtonType.X); } }
		public bool yJustReleased { get { return IsButtonJustReleased(GamepadButtonType.Y); } }

		public bool startPressed { get { return buttonPressed[(int)GamepadButtonType.Start]; } set { buttonPressed[(int)GamepadButtonType.Start] = value; } }
		public bool backPressed { get { return buttonPressed[(int)GamepadButtonType.Back]; } set { buttonPressed[(int)GamepadButtonType.Back] = value; } }
		public bool leftShoulder { get { return buttonPressed[(int)GamepadButtonType.LB]; } set { buttonPressed[(int)GamepadButtonType.LB] = value; } }
		public bool rightShoulder { get { return buttonPressed[(int)GamepadButtonType.RB]; } set { buttonPressed[(int)GamepadButtonType.RB] = value; } }

		public bool dpadUp { get { return buttonPressed[(int)GamepadButtonType.DPadUp]; } set { buttonPressed[(int)GamepadButtonType.DPadUp] = value; } }
		public bool dpadDown { get { return buttonPressed[(int)GamepadButtonType.DPadDown]; } set { buttonPressed[(int)GamepadButtonType.DPadDown] = value; } }
		public bool dpadRight { get { return buttonPressed[(int)GamepadButtonType.DPadRight]; } set { buttonPressed[(int)GamepadButtonType.DPadRight] = value; } }
		public bool dpadLeft { get { return buttonPressed[(int)GamepadButtonType.DPadLeft]; } set { buttonPressed[(int)GamepadButtonType.DPadLeft] = value; } }
		
		public bool leftStickPressed { get { return buttonPressed[(int)GamepadButtonType.LeftStickButton]; } set { buttonPressed[(int)GamepadButtonType.LeftStickButton] = value; } }
		public bool rightStickPressed { get { return buttonPressed[(int)GamepadButtonType.RightStickButton]; } set { buttonPressed[(int)GamepadButtonType.RightStickButton] = value; } }
		
		/// <summary>
		/// These return the live arrays rather than copies, so a caller writing into them changes
		/// what the button queries report until the next reset.
		/// </summary>
		public bool[] ButtonPressed { get { return buttonPressed; } }
		public bool[] ButtonPressedLastTick { get { return buttonPressedLastTick; } }
		
		/// <summary>
		/// Sized by GamepadButtonType.Count, so every button enum value below Count must be usable
		/// as an index.
		/// </summary>
		private bool[] buttonPressed = new bool[(int)GamepadButtonType.Count];
		/// <summary>
		/// Holds the button states as they were before the current update cleared them; compared
		/// with buttonPressed to find presses and releases.
		/// </summary>
		private bool[] buttonPressedLastTick = new bool[(int)GamepadButtonType.Count];

		private bool dpadContributesToLeftStick = true;
	
        /// <summary>
        /// Both arrays start all false, so the ResetForNewUpdate call copies false into the
        /// last-tick array and nothing reads as just released on the first frame.
        /// </summary>
        public GamepadInputs()
		{
            for (int i = 0; i < buttonPressed.Length; i++)
			{
                buttonPressed[i] = false;
                buttonPressedLastTick[i] = false;
            }

            ResetForNewUpdate();
        }
		
		/// <summary>
		/// Must run before any reader writes new values. The copy into buttonPressedLastTick has to
		/// happen before clearing, otherwise the previous frame's state would be lost and
		/// IsButtonJustPressed and IsButtonJustReleased would never fire.
		/// </summary>
		public void ResetForNewUpdate()
		{
            //To find just released, save off the pressed states from last update
            Array.Copy(buttonPressed, buttonPressedLastTick, buttonPressed.Length);

            //Reset the pressed states
            for (int i = 0; i < (int)GamepadButtonType.Count; i++)
                buttonPressed[i] = false;

            leftStickHorizontal = 0;
			leftStickVertical = 0;
			rightStickHorizontal = 0;
			rightStickVertical = 0;
			leftTrigger = 0;
			rightTrigger = 0;
		}
		
		/// <summary>
		/// Runs after a reader has filled in raw values. Dead zones are applied before the D-pad
		/// override, so the -1 or 1 from the D-pad is never clipped, and a trigger above 0.5 after
		/// its dead zone counts as LT or RT pressed.
		/// </summary>
		public void PostUpdate()
		{
			
			//Apply deadzones
			leftTrigger = ApplyDeadZone(leftTrigger);
			rightTrigger = ApplyDeadZone(rightTrigger);
            
			ApplyDeadZone(ref leftStickHorizontal, ref leftStickVertical);
			ApplyDeadZone(ref rightStickHorizontal, ref rightStickVertical);
			
			//"pressed" for triggers
			buttonPressed[(int)GamepadButtonType.LT] = leftTrigger > 0.5f;
			buttonPressed[(int)GamepadButtonType.RT] = rightTrigger > 0.5f;
			
			//Add the DPad to the left sitck
			if (dpadContributesToLeftStick)
			{
				// Left beats right and down beats up when both are held, so holding DPadLeft and
				// DPadRight together gives -1.
				if (buttonPressed[(int)GamepadButtonType.DPadLeft])
					this.leftStickHorizontal = -1;
				else if (buttonPressed[(int)GamepadButtonType.DPadRight])
					this.leftStickHorizontal = 1;
				
				if (buttonPressed[(int)GamepadButtonType.DPadDown])
					this.leftStickVertical = -1;
				else if (buttonPressed[(int)GamepadButtonType.DPadUp])
					this.leftStickVertical = 1;
			}
		}
		
		/// <summary>
		/// Reader for Unity's legacy Input; an InputType other than Keyboard or Controller1-4
		/// leaves everything at the cleared values, which PostUpdate keeps at zero.
		/// </summary>
		public void Update(InputType inputType)
		{
			ResetForNewUpdate();
			
            switch (inputType)
            {
                case InputType.Keyboard: UpdateKeyboard(); break;
                case InputType.Controller1: UpdateController(inputType, 0); break;
                case InputType.Controller2: UpdateController(inputType, 1); break;
                case InputType.Controller3: UpdateController(inputType, 2); break;
                case InputType.Controller4: UpdateController(inputType, 3); break;
            }
			
			PostUpdate();
        }
        /// <summary>
        /// Reads axes by fixed positional index 0-5; axes 4 and 5 are the same ones
        /// GetButtonPressed compares against 0.5 for LT and RT, so the two must stay in step.
        /// </summary>
        public void Update(Rewired.Player player)
        {
            ResetForNewUpdate();

            //Update axis controls
            leftStickHorizontal = player.GetAxis(0);
            leftStickVertical = player.GetAxis(1);

            rightStickHorizontal = player.GetAxis(2);
            rightStickVertical = player.GetAxis(3);

            leftTrigger = player.GetAxis(4);
            rightTrigger = player.GetAxis(5);

            //Update buttons
            for (int i = 0; i < (int)GamepadButtonType.Count; i++)
                buttonPressed[i] = GetButtonPressed(player, (GamepadButtonType)i);

            PostUpdate();
        }

        /// <summary>
        /// Builds axis names from the 1-based joystick number, e.g. index 2 gives the prefix "Joy3"
        /// and reads "Joy3Axis1". Both vertical axes are negated so that up is positive, matching
        /// the D-pad and keyboard readers.
        /// </summary>
        private void UpdateController(InputType inputType, int index)
		{
            string indexString = (index + 1).ToString();

            //Joystick axes
            string joyPrefix = "Joy" + indexString;
            leftStickHorizontal = Input.GetAxisRaw(joyPrefix + "Axis1");
			leftStickVertical = -Input.GetAxisRaw(joyPrefix + "Axis2");

			rightStickHorizontal = Input.GetAxisRaw(joyPrefix + "Axis4");
			rightStickVertical = -Input.GetAxisRaw(joyPrefix + "Axis5");

			//Dpad Buttons
			var XAxis = Input.GetAxisRaw(joyPrefix + "Axis6");
            // The D-pad arrives as two axes and only the sign matters: any positive Axis6 value
            // counts as right and any negative one as left, with no dead zone.
            if (XAxis != 0)
            {
                if (XAxis > 0)
                    dpadRight = true;
                else
                    dpadLeft = true;
            }
            var YAxis = Input.GetAxisRaw(joyPrefix + "Axis7");
            if (YAxis != 0)
            {
                if (YAxis > 0)
                    dpadUp = true;
                else
                    dpadDown = true;
            }

            //Triggers - binary pressed, and deadzone for analog control
            leftTrigger = Input.GetAxisRaw(joyPrefix + "Axis9");
			rightTrigger = Input.GetAxisRaw(joyPrefix + "Axis10");	
			
			//Buttons
			switch (index)
			{
				case 0: //P1
					aPressed = Input.GetKey(KeyCode.Joystick1Button0);
					bPressed = Input.GetKey(KeyCode.Joystick1Button1);
					xPressed = Input.GetKey(KeyCode.Joystick1Button2);
					yPressed = Input.GetKey(KeyCode.Joystick1Button3);
					leftShoulder = Input.GetKey(KeyCode.Joystick1Button4);
					rightShoulder = Input.GetKey(KeyCode.Joystick1Button5);
					
					backPressed = Input.GetKey(KeyCode.Joystick1Button6);
					startPressed = Input.GetKey(KeyCode.Joystick1Button7);
					
					leftStickPressed = Input.GetKey(KeyCode.Joystick1Button8);
					rightStickPressed = Input.GetKey(KeyCode.Joystick1Button9);

                    break;
				case 1: //P2
					aPressed = Input.GetKey(KeyCode.Joystick2Button0);
					bPressed = Input.GetKey(KeyCode.Joystick2Button1);
					xPressed = Input.GetKey(KeyCode.Joystick2Button2);
					yPressed = Input.GetKey(KeyCode.Joystick2Button3);
					leftShoulder = Input.GetKey(KeyCode.Joystick2Button4);
					rightShoulder = Input.GetKey(KeyCode.Joystick2Button5);
					
					backPressed = Input.GetKey(KeyCode.Joystick2Button6);
					startPressed = Input.GetKey(KeyCode.Joystick2Button7);
					
					leftStickPressed = Input.GetKey(KeyCode.Joystick2Button8);
					rightStickPressed = Input.GetKey(KeyCode.Joystick2Button9);

                    break;
				case 2: // P3
					aPressed = Input.GetKey(KeyCode.Joystick3Button0);
					bPressed = Input.GetKey(KeyCode.Joystick3Button1);
					xPressed = Input.GetKey(KeyCode.Joystick3Button2);
					yPressed = Input.GetKey(KeyCode.Joystick3Button3);
					leftShoulder = Input.GetKey(KeyCode.Joystick3Button4);
					rightShoulder = Input.GetKey(KeyCode.Joystick3Button5);
					
					backPressed = Input.GetKey(KeyCode.Joystick3Button6);
					startPressed = Input.GetKey(KeyCode.Joystick3Button7);
					
					leftStickPressed = Input.GetKey(KeyCode.Joystick3Button8);
					rightStickPressed = Input.GetKey(KeyCode.Joystick3Button9);

                    break;
				case 3: // P4
					aPressed = Input.GetKey(KeyCode.Joystick4Button0);
					bPressed = Input.GetKey(KeyCode.Joystick4Button1);
					xPressed = Input.GetKey(KeyCode.Joystick4Button2);
					yPressed = Input.GetKey(KeyCode.Joystick4Button3);
					leftShoulder = Input.GetKey(KeyCode.Joystick4Button4);
					rightShoulder = Input.GetKey(KeyCode.Joystick4Button5);
					
					backPressed = Input.GetKey(KeyCode.Joystick4Button6);
					startPressed = Input.GetKey(KeyCode.Joystick4Button7);
					
					leftStickPressed = Input.GetKey(KeyCode.Joystick4Button8);
					rightStickPressed = Input.GetKey(KeyCode.Joystick4Button9);

                    break;
			}
			//Add the DPad to the left sitck
			if (dpadContributesToLeftStick)
			{
				if (dpadLeft)
					leftStickHorizontal = -1;
				else if (dpadRight)
					leftStickHorizontal = 1;
				
				if (dpadDown)
					leftStickVertical = -1;
				else if (dpadUp)
					leftStickVertical = 1;
			}
			
			//"pressed" for triggers
			buttonPressed[(int)GamepadButtonType.LT] = leftTrigger > 0.5f;
			buttonPressed[(int)GamepadButtonType.RT] = rightTrigger > 0.5f;
		}
		/// <summary>
		/// Keys give only 0 or 1 per direction. Up also sets the right trigger and down the left
		/// trigger, so holding both gives vertical 0 here, both triggers at 1 and thus LT and RT
		/// pressed after PostUpdate; with the D-pad override on, down then wins and vertical ends
		/// at -1.
		/// </summary>
		private void UpdateKeyboard()
		{
			//Analog controls from keyboard not allowed
			leftStickVertical = 0;
            if (Input.GetKey(KeyCode.UpArrow))
            {
                leftStickVertical += 1;
                rightTrigger = 1;
                dpadUp = true;
            }
            if (Input.GetKey(KeyCode.DownArrow))
            {
                leftStickVertical -= 1;
                leftTrigger = 1;
                dpadDown = true;
            }


			leftStickHorizontal = 0;
			if (Input.GetKey(KeyCode.LeftArrow))
            {
                leftStickHorizontal--;
                dpadLeft = true;
            }
			if (Input.GetKey(KeyCode.RightArrow))
			{
				leftStickHorizontal++;
                dpadRight = true;
            }

			//Save Someone's ass with this more intuitive layout
			aPressed = Input.GetKey(KeyCode.Return);
			// Escape sets both B and Back in the same frame.
			bPressed = Input.GetKey(KeyCode.Escape);
			xPressed = Input.GetKey(KeyCode.Backspace);
			yPressed = Input.GetKey(KeyCode.Tab);
			
			startPressed = Input.GetKey(KeyCode.Space);
            backPressed = Input.GetKey(KeyCode.Escape);

            // Letter keys A and D drive the shoulder buttons, not the stick.
            leftShoulder = Input.GetKey(KeyCode.A);
			rightShoulder = Input.GetKey(KeyCode.D);
			
			rightStickHorizontal = 0;
			rightStickVertical = 0;
		}
		
		public static float ApplyDeadZone(float axisValue)
		{
			if (Mathf.Abs(axisValue) < DeadZone)
				axisValue = 0;
				
			return axisValue;
		}

        /// <summary>
        /// Radial dead zone: compares squared length with DeadZone squared (0.04) so no square root
        /// is needed; (0.15, 0.1) has squared length 0.0325 and is zeroed.
        /// </summary>
        public static Vector2 ApplyDeadZone(Vector2 val)
        {
            if (val.sqrMagnitude < DeadZone * DeadZone)
                val = new Vector2(0, 0);
            return val;
        }

        /// <summary>
        /// Same radial test on two separate floats, zeroing both or neither: (0.15, 0.15) gives
        /// 0.045 and is kept even though each axis alone is under 0.2.
        /// </summary>
        public static void ApplyDeadZone(ref float xValue, ref float yValue)
        {
            if (xValue * xValue + yValue * yValue < DeadZone * DeadZone)
            {
                xValue = 0;
                yValue = 0;
            }
        }
		
		public bool IsButtonPressed(GamepadButtonType button)
		{
			return buttonPressed[(int)button];
		}
		/// <summary>
		/// Edge queries compare against the state saved by the last ResetForNewUpdate, so they are
		/// true for exactly one update after the change.
		/// </summary>
		public bool IsButtonJustPressed(GamepadButtonType button)
		{
			return !buttonPressedLastTick[(int)button] && buttonPressed[(int)button];
		}
		public bool IsButtonJustReleased(GamepadButtonType button)
		{
			return buttonPressedLastTick[(int)button] && !buttonPressed[(int)button];
		}

        /// <summary>
        /// Maps each button to a fixed Rewired action id and asks the player for it. Triggers
        /// bypass actions and use the raw 0.5 threshold on axes 4 and 5 before any dead zone; stick
        /// buttons and any unmapped value always read false.
        /// </summary>
        public bool GetButtonPressed(Rewired.Player player, GamepadButtonType button)
        {
            int actionId = 0;
            switch (button)
            {
                case GamepadButtonType.A: actionId = 6; break;
                case GamepadButtonType.B: actionId = 7; break;
                case GamepadButtonType.X: actionId = 8; break;
                case GamepadButtonType.Y: actionId = 9; break;
                case GamepadButtonType.Start: actionId = 10; break;
                case GamepadButtonType.Back: actionId = 11; break;
                case GamepadButtonType.LB: actionId = 13; break;
                case GamepadButtonType.RB: actionId = 14; break;
                case GamepadButtonType.LT: return player.GetAxis(4) > 0.5f;
                case GamepadButtonType.RT: return player.GetAxis(5) > 0.5f;
                case GamepadButtonType.DPadLeft: actionId = 15; break;
                case GamepadButtonType.DPadRight: actionId = 16; break;
                case GamepadButtonType.DPadUp: actionId = 17; break;
                case GamepadButtonType.DPadDown: actionId = 18; break;
                case GamepadButtonType.LeftStickButton: return false;
                case GamepadButtonType.RightStickButton: return false;
                default: return false;
            }

            return player.GetButton(actionId);
        }

		/// <summary>
		/// Both checks depend on InputType ordering: local types lie from Keyboard up to but
		/// excluding Online, while IsHumanPlayer also admits Online itself.
		/// </summary>
		public static bool IsLocalPlayer(InputType type)
		{
			int typeValue = (int)type;
			return typeValue >= (int)InputType.Keyboard && typeValue < (int)InputType.Online;
		}
		
		public static bool IsHumanPlayer(InputType type)
		{
			int typeValue = (int)type;
			return typeValue >= (int)InputType.Keyboard && typeValue <= (int)InputType.Online;
		}
    }
}
