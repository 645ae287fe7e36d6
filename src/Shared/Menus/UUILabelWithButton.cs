/*
 * Uses the same icon fitting as UUIKeyButton, but the Image is never hidden and its size is not
 * rounded. It refreshes on Start, and again whenever the game's default input type no longer
 * matches the type last applied.
 */
using UnityEngine.UI;
using UnityEngine;
using Shared.Inputs;

namespace Shared.Menus
{
    public class UUILabelWithButton : MonoBehaviour 
    {
        public GamepadButtonType keyButtonType;
        public Image buttonSprite;
 
        public float maxHeight = -1f;
        public float maxWidth = -1f;

        public InputType forcedInputType = InputType.Invalid;
        private InputType inputType = InputType.Invalid;

		void Start()
		{
			UpdateKeySprite();
		}

		void Update()
		{
			// Compares against the type used at the last refresh, so a device change updates the
			// icon on the next frame.
			if(inputType != BaseGameSetupInfo.BaseInst.DefaultInputType)
			{
				UpdateKeySprite();
			}
		}

        public void UpdateKeySprite()
        {
            if (buttonSprite != null)
            {
				if (maxHeight <= 0)
				{
					maxHeight = buttonSprite.rectTransform.rect.height;
				}

				if(maxWidth <= 0)
				{
					maxWidth = buttonSprite.rectTransform.rect.width;
				}
					

				if(forcedInputType == InputType.Invalid)
				{
					inputType = BaseGameSetupInfo.BaseInst.DefaultInputType;
				}
				else
				{
					inputType = forcedInputType;
				}

				Sprite sprite = UUIButtonIconSprites.Instance.GetSpriteForButtonType(keyButtonType, inputType);
				if (sprite != null)
                {
					float currentWidth = sprite.rect.width;
					float currentHeight = sprite.rect.height;

					float combinedWidthScale = maxWidth / currentWidth;
					float combinedHeightScale = maxHeight / currentHeight;
					

					float scale = Mathf.Min(combinedWidthScale, combinedHeightScale);
					buttonSprite.sprite = sprite;
					
					// Without rounding, the width and height can be fractional.
					buttonSprite.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, scale * currentWidth);
					buttonSprite.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, scale * currentHeight);
				}
            }
        }


    }
}
