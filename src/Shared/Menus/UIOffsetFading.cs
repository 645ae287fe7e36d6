using UnityEngine;
using UnityEngine.UI;
using Shared.Maths;

namespace Shared.Menus
{
    /// <summary>
    /// Class in charge of fading widgets with an offset on their rect transform (can be weird shapes)
    /// </summary>
    public class UIOffsetFading : UIBaseFading
    {
        #region Public methods
        public override void StartFadingOut(bool force)
        {
            base.StartFadingOut(force);

            // This class treats localPosition zero as the shown pose and hiddenOffset as the
            // hidden one; initPos is not used for its lerp.
            transform.localPosition = Vector3.zero;
        }

        public override void StartFadingIn(bool force)
        {
            base.StartFadingIn(force);

            // Snaps to hidden before the start delay, so the element waits out of view.
            transform.localPosition = hiddenOffset;
        }
        #endregion

        #region Abstract function implementation
        protected override void UpdateFading(bool fadingIn, float t)
        {
            Vector3 newPosition = new Vector3(0, 0, 0);
            // Interpolate reshapes t according to interpType, and Vector3.Lerp clamps the result
            // to 0..1.
            float interpolateValue = BasicInterpolation.Interpolate(interpType, t);

            if (fadingIn)
                newPosition = Vector3.Lerp(hiddenOffset, Vector3.zero, interpolateValue);
            else
                newPosition = Vector3.Lerp(Vector3.zero, hiddenOffset, interpolateValue);

            transform.localPosition = newPosition;
        }
        #endregion

        #region Protected methods and functions
        override protected void FinishedFadingIn()
        {
            base.FinishedFadingIn();
            // Runs after the base call, so zero replaces the initPos the base restored.
            transform.localPosition = Vector3.zero;
        }

        override protected void FinishedFadingOut()
        {
            if (!initialized)
                Init();

            base.FinishedFadingOut();
            transform.localPosition = hiddenOffset;
        }
        #endregion
        
        #region Public attributes
        /// <summary>
        /// Interpolation type used in the transition
        /// </summary>
        public InterpolationType interpType;

        /// <summary>
        /// Position of the widget when it is hidden
        /// </summary>
        public Vector3 hiddenOffset = new Vector3(0, 0, 0); // This is usually set-up in editor, not by default
        #endregion
    }
}
