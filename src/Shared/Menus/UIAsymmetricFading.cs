using UnityEngine;

namespace Shared.Menus
{
    /// <summary>
    /// Class in charge of fading widgets with an offset on their rect transform (can be weird shapes) when they fade in or out but with different
    /// fading processes for each case (e.g. start with high color alpha with small offset fading in but ending with high offset and 0 alpha when fading out)
    /// </summary>
    public class UIAsymmetricFading : UIBaseFading
    {
        #region Public methods
        void Start()
        {
            Init();
        }

        override protected void Init()
        {
            // Start calls Init again after OnEnable did, so the offset is added only once.
            if (initialized)
                return;

            // base.Init records initPos before the offset is added. initPos therefore stays the
            // rest position, and fadingInMovementOffset marks where the fade in starts.
            base.Init();

            transform.localPosition += fadingInMovementOffset;
            // Entering WaitingToFadeIn makes the element fade in on its own after
            // timeToStartFadeIn.
            state = State.WaitingToFadeIn;
        }
        #endregion

        #region Abstract functions implementations
        override protected void UpdateFading(bool fadingIn, float t)
        {
            if (fadingIn)
                UpdateFadeIn(t);
            else
                UpdateFadeOut(t);
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Because t is inverted, a quarter of the way into the fade in gives 0.75 of the offset or
        /// alpha step, shrinking to 0 at the end.
        /// </summary>
        private void UpdateFadeIn(float t)
        {
            // Inverse t because when fading in we want it to be when it's far to its initial position
            UpdateFadingType(1.0f - t, fadingInType, fadingInTargetAlpha, fadingInMovementOffset);
        }

        private void UpdateFadeOut(float t)
        {
            UpdateFadingType(t, fadingOutType, fadingOutTargetAlpha, fadingOutMovementOffset);
        }
        #endregion

        #region Public attributes
        /// <summary>
        /// Movement offset required for fading
        /// </summary>
        public Vector3 fadingInMovementOffset = new Vector3(0, 0); // This is usually set-up in editor, not by default
        public Vector3 fadingOutMovementOffset = new Vector3(0, 0); // This is usually set-up in editor, not by default

        /// <summary>
        /// Is this fade linked to another fade that moves with its parent, so no animations?
        /// </summary>
        public UIBaseFading parent;
        #endregion

        #region Protected attributes

        /// <summary>
        /// How does this element fade in? Via alpha, offset, etc.
        /// </summary>
        public FadingType fadingInType;

        /// <summary>
        /// Only used in "FadingType.Alpha", this is the alpha target when fading in
        /// </summary>
        public float fadingInTargetAlpha;

        /// <summary>
        /// How does this element fade out? Via alpha, offset, etc.
        /// </summary>
        public FadingType fadingOutType;

        /// <summary>
        /// Only used in "FadingType.Alpha", this is the alpha target when fading out
        /// </summary>
        public float fadingOutTargetAlpha;
        #endregion

    }
}
