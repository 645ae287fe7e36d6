/*
 * Keeps one shared set of button icon sprites and looks up the icon for a gamepad button and an
 * input device. Each ControllerButtonSprites holds one sprite per button, and GetSprite maps a
 * GamepadButtonType to its field. The static Instance finds an existing object on first use. Awake
 * keeps the first instance across scene loads and destroys later duplicates, so menu widgets all
 * read the same sprite sets.
 */
using UnityEngine;
using Shared.Inputs;

namespace Shared.Menus
{
	public class UUIButtonIconSprites : MonoBehaviour 
	{
		/// <summary>
		/// Set by Awake or found lazily by Instance; it stays null if no such object exists in the
		/// loaded scenes.
		/// </summary>
		private static UUIButtonIconSprites instance;

		[System.Serializable]
		public class ControllerButtonSprites
		{
			public Sprite a;

			public Sprite b;

			public Sprite x;

			public Sprite y;

			public Sprite lb;

			public Sprite rb;

			public Sprite lt;

			public Sprite rt;

			public Sprite menu;

			public Sprite back;

			public Sprite lStick;

			public Sprite rStick;

			public Sprite dpadUp;

			public Sprite dpadDown;

			public Sprite dpadLeft;

			public Sprite dpadRight;

			public Sprite GetSprite(GamepadButtonType buttonType)
			{
				switch(buttonType)
				{
					case GamepadButtonType.A:
					{
						return a;
					}

					case GamepadButtonType.B:
					{
						return b;
					}

					case GamepadButtonType.X:
					{
						return x;
					}

					case GamepadButtonType.Y:
					{
						return y;
					}

					// The Start button shows the sprite stored in the menu field.
					case GamepadButtonType.Start:
					{
						return menu;
					}

					case GamepadButtonType.Back:
					{
						return back;
					}

                    case GamepadButtonType.LB:
                    {
                        return lb;
                    }

                    case GamepadButtonType.RB:
                    {
                        return rb;
                    }

                    case GamepadButtonType.LT:
                    {
                        return lt;
                    }

                    case GamepadButtonType.RT:
                    {
                        return rt;
                    }

                    case GamepadButtonType.LeftStickButton:
                    {
                        return lStick;
                    }

                    case GamepadButtonType.RightStickButton:
                    {
                        return rStick;
                    }

                    case GamepadButtonType.DPadUp:
                    {
                        return dpadUp;
                    }

                    case GamepadButtonType.DPadDown:
                    {
                        return dpadDown;
                    }

                    case GamepadButtonType.DPadLeft:
                    {
                        return dpadLeft;
                    }

                    case GamepadButtonType.DPadRight:
                    {
                        return dpadRight;
                    }
				}

				// Buttons without a case here give null, as do fields left unassigned. The icon
				// widgets check for null before using the result.
				return null;
			}
		}

		public static UUIButtonIconSprites Instance
		{
			get
			{
				if(instance == null)
				{
					// The search runs again on every access while no instance exists.
					instance = UUIButtonIconSprites.FindObjectOfType<UUIButtonIconSprites>();
				}

				return instance;
			}
		}

		public ControllerButtonSprites keyboardIcons;

		public ControllerButtonSprites xboxOneIcons;

		public ControllerButtonSprites ps4Icons;

		public ControllerButtonSprites switchIcons;

		public ControllerButtonSprites switchGamejoyIcons;

		void Awake () 
		{
			// A later duplicate removes its whole GameObject, not just this component, and returns
			// before taking the singleton slot.
			if(instance != null && instance != this)
			{
				Destroy (gameObject);
				return;
			}

			instance = this;
			// Keeps the sprite sets alive across scene loads, so Instance still refers to this
			// object after a scene change.
			DontDestroyOnLoad(gameObject);
		}

		/// <summary>
		/// Every input type other than Keyboard reads xboxOneIcons. The other device sets are
		/// not consulted here.
		/// </summary>
		public Sprite GetSpriteForButtonType(GamepadButtonType buttonType, InputType inputType)
		{
			Sprite result = null;

			if(inputType != InputType.Keyboard)
			{
				result = xboxOneIcons.GetSprite(buttonType);
			}
			else
			{
				result = keyboardIcons.GetSprite(buttonType);
			}

			return result;
		}
	}
}
