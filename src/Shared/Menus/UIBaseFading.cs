using UnityEngine;
using UnityEngine.UI;

namespace Shared.Menus
{
    /// <summary>
    /// Class in charge of animating elements with different ways when they fade in or out
    /// </summary>
    public abstract class UIBaseFading : MonoBehaviour
    {
        #region Public Enums
        /// <summary>
        /// State of the fading widget
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Normal cycle: Disabled, WaitingToFadeIn, FadingIn, Enabled, WaitingToFadeOut,
            /// FadingOut, then Disabled again. Count is not a state that Update handles.
            /// </summary>
            Disabled = 0,
            WaitingToFadeIn,
            FadingIn,
            Enabled,
            WaitingToFadeOut,
            FadingOut,
            Count
        }
        #endregion

        #region Public attributes
        /// <summary>
        /// Time to start fading in the widget
        /// </summary>
        public float timeToStartFadeIn = 0.0f;

        /// <summary>
        /// Time to start fading out the widget
        /// </summary>
        public float timeToStartFadeOut = 0.0f;

        /// <summary>
        /// Time the fade in lasts
        /// </summary>
        public float fadeInTime = 0.5f;

        /// <summary>
        /// Time the fade out lasts
        /// </summary>
        public float fadeOutTime = 0.5f;

        /// <summary>
        /// Curve used for fading in, if not using linear interpolation
        /// </summary>
        public AnimationCurve animationCurveFadingIn;

        /// <summary>
        /// Curve used for fading out, if not using linear interpolation
        /// </summary>
        public AnimationCurve animationCurveFadingOut;

        /// <summary>
        /// Should the fade in curve be used also as the fade out curve?
        /// </summary>
        [Tooltip("Should the fade in curve be used also as the fade out curve?")]
        public bool useSameCurveForBothFadings = false;

        /// <summary>
        /// Flip horizontally the fading in curve so the fading out speed ends being the same at each of the traveled points as if it was fading in
        /// </summary>
        [Tooltip("Flip horizontally the fading in curve so the fading out speed ends being the same at each of the traveled points as if it was fading in")]
        public bool flipFadingInCurveToFadeOut = false;

        /// <summary>
        /// Set the alpha of each widget contained in the object and its children to 1 once the fading in finishes.
        /// </summary>
        [Tooltip("Set the alpha of each widget contained in the object and its children to 1 once the fading in finishes.")]
        public bool setAlphaOnFadeIn = false;
        #endregion

        #region Properties
        public bool DisableAfterFadeIn { get { return disableAfterFadeIn; } set { disableAfterFadeIn = value; } }
        public State CurrState { get { return state; } }
        #endregion

        #region Public methods
        /// <summary>
        /// Unity callback called after awaking
        /// </summary>
        void Start()
        {
            Init();
        }

        /// <summary>
        /// Unity callback called when the object is activated
        /// </summary>
        void OnEnable()
        {
            if (!initialized)
                Init();
        }

        /// <summary>
        /// Unity callback called to simulate
        /// </summary>
        void Update()
        {
            // Unscaled time keeps fades running while Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;

            switch (state)
            {
                case State.Disabled:
                    UpdateDisabled(dt);
                    break;

                case State.WaitingToFadeIn:
                    UpdateWaitingToFadeIn(dt);
                    break;

                case State.FadingIn:
                    UpdateFadingIn(dt);
                    break;

                case State.Enabled:
                    UpdateEnabled(dt);
                    break;

                case State.WaitingToFadeOut:
                    UpdateWaitingToFadeOut(dt);
                    break;

                case State.FadingOut:
                    UpdateFadingOut(dt);
                    break;
            }
        }

        public void StartFadingIn()
        {
            StartFadingIn(false);
        }

        public void StartFadingOut()
        {
            StartFadingOut(false);
        }

        /// <summary>
        /// Start the full process to fade in
        /// </summary>
        public virtual void StartFadingIn(bool force)
        {
            // Ignored while the widget is already waiting, fading in or shown, unless forced. A
            // fade out in progress is reversed from wherever it is, and the start delay begins
            // again.
            if ((state == State.Disabled || state == State.WaitingToFadeOut || state == State.FadingOut) || force)
            {
                state = State.WaitingToFadeIn;
                timer = 0.0f;
            }
        }

        /// <summary>
        /// Start the full process to fade out
        /// </summary>
        public virtual void StartFadingOut(bool force)
        {
            // Ignored while the widget is already waiting, fading out or hidden, unless forced.
            if ((state == State.Enabled || state == State.WaitingToFadeIn || state == State.FadingIn) || force)
            {
                state = State.WaitingToFadeOut;
                timer = 0.0f;
            }
        }

        public virtual void ForceInstantFadeIn()
        {
            if (!initialized)
                Init();

            // Skips UpdateFading entirely. FinishedFadingIn snaps the position to initPos and,
            // with setAlphaOnFadeIn, the alpha to 1.
            FinishedFadingIn();
        }

        public virtual void ForceInstantFadeOut()
        {
            if (!initialized)
                Init();

            // Applies the end-of-fade-out pose (t = 1) before marking Disabled, because
            // FinishedFadingOut changes nothing visible. The state is FadingOut for that update,
            // as the custom offset curve reads the state.
            state = State.FadingOut;
            UpdateFading(false, 1.0f);
            FinishedFadingOut();
        }
        #endregion

        #region Protected methods and functions
        abstract protected void UpdateFading(bool fadingIn, float t);

        protected virtual void FinishedFadingIn()
        {
            // disableAfterFadeIn takes effect only when setAlphaOnFadeIn is also true, since it is
            // checked inside this block.
            if (setAlphaOnFadeIn)
            {
                // Reset the alpha to 1 (after being in front of the other screens)
                int numWidgets = widgets.Length;
                for (int i = 0; i < numWidgets; i++)
                {
                    Color widgetColor = widgets[i].color;
                    widgets[i].color = new Color(widgetColor.r, widgetColor.g, widgetColor.b, 1);

                    if (disableAfterFadeIn)
                        widgets[i].enabled = false;
                }
            }

            // Restores the position recorded at Init, whatever pose the fade left.
            transform.localPosition = initPos;
            state = State.Enabled;
            timer = 0.0f;
        }

        protected virtual void FinishedFadingOut()
        {
            state = State.Disabled;
            timer = 0.0f;
        }
        #endregion

        #region Protected functions
        protected virtual void Init()
        {
            if (initialized)
                return;

            // Get the reference to the different widgets of the screen that are capable of fading in/out
            widgets = GetComponentsInChildren<MaskableGraphic>(true);
            // initPos and initAlpha are captured once, from the state at the first Init; later
            // calls return early.
            initPos = transform.localPosition;

            // Only the first graphic's alpha is sampled, and it becomes the starting alpha for
            // every graphic.
            if (widgets.Length > 0)
                initAlpha = widgets[0].color.a;
            else
                initAlpha = 1.0f;

            initialized = true;
        }

        protected void UpdateFadingType(float t, FadingType type, float targetAlpha, Vector3 offset)
        {
            if (!initialized)
                Init();

            switch (type)
            {
                case FadingType.Alpha:
                    UpdateAlphaFading(t, targetAlpha);
                    break;

                case FadingType.Offset:
                    UpdateOffsetFading(t, offset);
                    break;

                case FadingType.QuadraticOffset:
                    UpdateQuadraticOffsetFading(t, offset);
                    break;

                case FadingType.CustomOffsetCurve:
                    UpdateCustomOffsetCurve(t, offset);
                    break;
            }
        }

        /// <summary>
        /// All graphics get the same alpha. With initAlpha 1, a target of 0 and t 0.3, each one
        /// gets 0.7.
        /// </summary>
        protected void UpdateAlphaFading(float t, float targetAlpha)
        {
            if (!initialized)
                Init();

            // Set the alpha of all the widgets
            float newAlpha = Mathf.Lerp(initAlpha, targetAlpha, t);

            int numWidgets = widgets.Length;
            for (int i = 0; i < numWidgets; i++)
            {
                Color widgetColor = widgets[i].color;
                widgets[i].color = new Color(widgetColor.r, widgetColor.g, widgetColor.b, newAlpha);
            }
        }

        protected void UpdateOffsetFading(float t, Vector3 offset)
        {
            transform.localPosition = initPos + t * offset;
        }

        protected void UpdateQuadraticOffsetFading(float t, Vector3 offset)
        {
            // Squaring t eases the motion: at t 0.5 the element sits at a quarter of the offset.
            t = t * t;
            transform.localPosition = initPos + t * offset;
        }

        /// <summary>
        /// Use an animation curve found in seconds and value in meters for the offset
        /// (the given t is linear from 0 to 1 on the animation)
        /// </summary>
        /// <param name="t"></param>
        protected void UpdateCustomOffsetCurve(float t, Vector3 offset)
        {
            // Branches on state, not on the direction the caller passes. A call made in any other
            // state leaves the position unchanged.
            if (state == State.FadingIn)
            {
                // Position = initPos + offset * (1 - curve(1 - t)). UIAsymmetricFading already
                // passes 1 - t when fading in, so the curve is read at the real progress. A curve
                // from 0 to 1 moves the element from initPos + offset to initPos.
                t = 1.0f - t;
                t = animationCurveFadingIn.Evaluate(t);
                transform.localPosition = initPos + offset + t * -offset;
            }

            else if (state == State.FadingOut)
            {
                AnimationCurve fadingOutCurve = animationCurveFadingOut;

                // Flipping also forces the fade-in curve, overriding animationCurveFadingOut.
                if (useSameCurveForBothFadings || flipFadingInCurveToFadeOut)
                    fadingOutCurve = animationCurveFadingIn;

                if (flipFadingInCurveToFadeOut)
                {
                    // Reading the fade-in curve backwards retraces the fade in. With curve(0) = 0
                    // and curve(1) = 1, t = 0 gives initPos and t = 1 gives initPos + offset.
                    t = 1.0f - t;
                    t = fadingOutCurve.Evaluate(t);
                    transform.localPosition = initPos + offset + t * -offset;
                }
                else
                {
                    t = fadingOutCurve.Evaluate(t);
                    transform.localPosition = initPos + t * offset;
                }
            }
        }
        #endregion

        #region Protected functions: updates of the different states
        protected void UpdateDisabled(float dt)
        {
        }

        protected void UpdateWaitingToFadeIn(float dt)
        {
            timer += dt;

            // Even with a delay of 0, the widget spends one frame here before fading starts.
            if (timer >= timeToStartFadeIn)
            {
                state = State.FadingIn;
                timer = 0.0f;
            }
        }

        protected void UpdateFadingIn(float dt)
        {
            timer += dt;

            // Clamped so an overshooting timer still lands at exactly t = 1. With fadeInTime 0.5
            // and timer 0.3, t is 0.6.
            float t = Mathf.Clamp01(timer / fadeInTime);
            UpdateFading(true, t);

            // Checked after the t = 1 update, so the final pose is applied before the state
            // changes.
            if (timer >= fadeInTime)
            {
                FinishedFadingIn();
            }
        }

        protected void UpdateEnabled(float dt)
        {
        }

        protected void UpdateWaitingToFadeOut(float dt)
        {
            timer += dt;

            if (timer >= timeToStartFadeOut)
            {
                state = State.FadingOut;
                timer = 0.0f;
            }
        }

        protected void UpdateFadingOut(float dt)
        {
            timer += dt;

            float t = Mathf.Clamp01(timer / fadeOutTime);
            UpdateFading(false, t);

            if (timer >= fadeOutTime)
            {
                FinishedFadingOut();
            }
        }
        #endregion
        
        #region Protected attributes
        protected bool initialized = false;

        protected MaskableGraphic[] widgets;

        protected float initAlpha;

        protected Vector3 initPos;

        /// <summary>
        /// Only settable through DisableAfterFadeIn; it turns the graphics off once the fade in
        /// ends.
        /// </summary>
        protected bool disableAfterFadeIn = false;

        protected State state = State.Disabled;
        protected float timer = 0.0f;
        #endregion
    }
}
