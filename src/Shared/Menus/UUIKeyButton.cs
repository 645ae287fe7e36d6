/*
 * Shows the icon for one gamepad button on a UI Image and sizes it to fit a fixed box. The sprite
 * comes from UUIButtonIconSprites, for either the forced input type or the game's default one. On
 * keyboard the Image is hidden unless showButtonWithKeyboard is set. The icon refreshes on each
 * enable in play mode, or whenever UpdateKeySprite is called.
 */
using UnityEngine.UI;
using UnityEngine;
using Shared.Inputs;

namespace Shared.Menus
{
    public class UUIKeyButton : MonoBehaviour
    {
        public GamepadButtonType keyButtonType;
        public Image buttonSprite;
        public bool showButtonWithKeyboard = true;
        /// <summary>
        /// A value of 0 or less means the size is taken from the Image's rect on the first refresh.
        /// That measured size is then kept for later refreshes.
        /// </summary>
        public float maxHeight = -1f;
        public float maxWidth = -1f;
        /// <summary>
        /// Invalid means the icon follows BaseGameSetupInfo's default input type.
        /// </summary>
        public InputType forceInputType = InputType.Invalid;



        private InputType inputType = InputType.Invalid;


        private Button button;
        public Button Button { get => button; }

        protected virtual void OnEnable()
        {
            button = GetComponent<Button>();
            // Only in play mode, so an enable outside play mode leaves the Image's sprite and size
            // untouched.
            if (Application.isPlaying)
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

                if (maxWidth <= 0)
                {
                    maxWidth = buttonSprite.rectTransform.rect.width;
                }


                if (forceInputType == InputType.Invalid)
                {
                    inputType = BaseGameSetupInfo.BaseInst.DefaultInputType;
                }
                else
                {
                    inputType = forceInputType;
                }


                if (inputType != InputType.Keyboard || showButtonWithKeyboard)
                {
                    buttonSprite.gameObject.SetActive(true);
                    Sprite sprite = UUIButtonIconSprites.Instance.GetSpriteForButtonType(keyButtonType, inputType);
                    // If no sprite is found, the Image stays visible with whatever sprite it
                    // already had.
                    if (sprite != null)
                    {
                        float currentWidth = sprite.rect.width;
                        float currentHeight = sprite.rect.height;

                        // Fits the sprite inside maxWidth by maxHeight while keeping its aspect
                        // ratio. For a 40 by 40 box and an 80 by 50 sprite, the scales are 0.5 and
                        // 0.8, so 0.5 is used and the Image becomes 40 by 25.
                        float combinedWidthScale = maxWidth / currentWidth;
                        float combinedHeightScale = maxHeight / currentHeight;

                        float scale = Mathf.Min(combinedWidthScale, combinedHeightScale);
                        buttonSprite.sprite = sprite;

                        float newWidth = Mathf.Round(scale * currentWidth);
                        float newHeight = Mathf.Round(scale * currentHeight);

                        buttonSprite.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newWidth);
                        buttonSprite.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newHeight);


                    }
                }
                else
                {

                    buttonSprite.gameObject.SetActive(false);
                }
            }
        }


    }
}
