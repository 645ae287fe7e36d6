using System;
using System.Collections;
using Shared.Audio;
using Shared.Inputs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Shared.Menus
{
	/// <summary>
	/// Base class for the screens used by menu manages that use the CustomScreens
	/// </summary>
	/// <typeparam name="TemplateScreenType">Enum type with the values corresponding to the implemented screens for the menu</typeparam>
	public abstract class BaseScreen<TemplateScreenType> : MonoBehaviour where TemplateScreenType : struct, IConvertible
	{
		#region Constants
		/// <summary>
		/// Minimum time in seconds between different keyboard/gamepad inputs for the screen
		/// </summary>
		public const float MinTimeBetweenKeyPresses = 0.25f;
		#endregion

		#region Public attributes
		/// <summary>
		/// Time in seconds it waits after a movement allowing to change the selected widget of the screen without changing fast.
		/// </summary>
		public float timeToChangeControl = MinTimeBetweenKeyPresses;

		/// <summary>
		/// Widgets that will be selected one after the other through the screens.
		/// Most likely they will be buttons bug it is easy to add sliders or other similar widgets.
		/// </summary>
		public GameObject[] iterativeWidgets;
		#endregion

		#region Protected properties
		/// <summary>
		/// Reference to the manager that is controlling the menus
		/// </summary>
		protected BaseMenuManager<TemplateScreenType> manager;

		/// <summary>
		/// Type of the screen
		/// </summary>
		public abstract TemplateScreenType Type { get; }

		/// <summary>
		/// Is the screen initialized?
		/// </summary>
		private bool initialized = false;
		public bool Initialized { get { return initialized; } }

		/// <summary>
		/// Manager that is controlling the menus.
		/// </summary>
		public BaseMenuManager<TemplateScreenType> BaseManager { get { return manager; } }

		/// <summary>
		/// Is the screen active?
		/// </summary>
		protected bool activeScreen = false;
		public bool Active { get { return activeScreen; } }

		/// <summary>
		/// Is the screen active and not fading?
		/// </summary>
		public bool ActiveAndNotFading { get { return activeScreen && fadeState == ScreenFadeState.Enabled; } }

		/// <summary>
		/// Is the screen fading in?
		/// </summary>
		public bool FadingIn { get { return fadeState == ScreenFadeState.FadingIn; } }

		/// <summary>
		/// Is the screen fading out?
		/// </summary>
		public bool FadingOut { get { return fadeState == ScreenFadeState.FadingOut; } }

		/// <summary>
		/// Fading state the screen is currently in
		/// </summary>
		protected ScreenFadeState fadeState = ScreenFadeState.Disabled;
		public ScreenFadeState FadingState { get { return fadeState; } }

		/// <summary>
		/// Currently selected widget in the screen
		/// </summary>
		protected int focusedWidget = -1;
		public int FocusedWidget { get { return focusedWidget; } set { focusedWidget = value; } }

		/// <summary>
		/// Helper to check whether the A button was pressed in this simulation step
		/// </summary>
		protected bool aPressed { get { return inputs.aPressed; } }

		/// <summary>
		/// Helper to check whether the X button was pressed in this simulation step
		/// </summary>
		protected bool xPressed { get { return inputs.xPressed; } }

		/// <summary>
		/// Helper to check whether the B button was pressed in this simulation step
		/// </summary>
		protected bool bPressed { get { return inputs.bPressed; } }

		/// <summary>
		/// Helper to check whether the Y button was pressed in this simulation step
		/// </summary>
		protected bool yPressed { get { return inputs.yPressed; } }

		/// <summary>
		/// Helper to check whether the A button was released in this simulation step
		/// </summary>
		protected bool aJustReleased { get { return inputs.aJustReleased; } }

		/// <summary>
		/// Helper to check whether the Start button was pressed in this simulation step
		/// </summary>
		protected bool startPressed { get { return inputs.startPressed; } }

		/// <summary>
		/// Helper to check whether the Back button was pressed in this simulation step
		/// </summary>
		protected bool backPressed { get { return inputs.backPressed; } }

		/// <summary>
		/// Helper to get the horizontal axis value in this simulation step
		/// </summary>
		protected float horizontalAxis { get { return inputs.leftStickHorizontal; } }

		/// <summary>
		/// Helper to get the vertical axis value in this simulation step
		/// </summary>
		protected float verticalAxis { get { return inputs.leftStickVertical; } }

		protected GamepadInputs inputs = new GamepadInputs();
		#endregion

		#region Delegates/Events
		/// <summary>
		/// Event sent once the screen has finished fading in
		/// </summary>
		public event BaseScreenDelegate<TemplateScreenType> FinishedFadingIn;

		/// <summary>
		/// Event sent once the screen has finished fading out
		/// </summary>
		public event BaseScreenDelegate<TemplateScreenType> FinishedFadingOut;
		#endregion

		#region Unity events
		/// <summary>
		/// Update is called once per frame
		/// </summary>
		private void Update()
		{
			// Unscaled time keeps menu timers and fades running while Time.timeScale is 0, as when
			// the game is paused.
			float dt = Time.unscaledDeltaTime;

			// Control the keyboard and gamepad input timers to avoid too fast movements
			timeSinceLastMove += dt;
			timeSinceLastPress += dt;

			// The timers keep counting while the screen is inactive, but ActivateScreen zeroes
			// them.
			if (!activeScreen)
				return;

			UpdateFading();

			// Input is read only after the fade in has finished, so presses during either fade are
			// ignored.
			if (fadeState == ScreenFadeState.Enabled)
				UpdateInputs();

			// ScreenUpdate runs every frame while the screen is active, including during fades.
			ScreenUpdate();
		}

		/// <summary>
		/// Unity callback called when the screen is active (left or made active). 
        /// </summary>
		private void OnEnable()
		{
			// Init always leaves fadingWidgets non-null, so this runs Init only on the first
			// enable.
			if (fadingWidgets == null)
			{
				Init();
			}

			// Checks right away whether the widgets already reached their target state, so a fade
			// can complete without waiting for the next Update.
			UpdateFading();
		}

		#endregion

		#region Public methods
		/// <summary>
		/// Make the screen active
		/// </summary>
		public virtual void ActivateScreen()
		{
			if (!initialized)
				Init();

			activeScreen = true;

			StartFadingIn();

			ResetControls();

			// Zeroing both timers makes moving focus or using a widget wait at least
			// timeToChangeControl (0.25 s by default) after activation.
			timeSinceLastMove = 0;
			timeSinceLastPress = 0;

			// Mouse hover is hooked up only in FinishFadingIn. This first removes any entry left
			// over from a previous activation.
			EnableMouseControl(false);

            // Update all shown keys after switching screens
            UUIKeyButton[] keys = GetComponentsInChildren<UUIKeyButton>(true);
            // The lookup includes inactive children, so keys under hidden objects are refreshed
            // too.
            foreach (UUIKeyButton key in keys)
            {
                key.UpdateKeySprite();
            }
        }

		/// <summary>
		/// Make the screen inactive
		/// </summary>
		public virtual void DeactivateScreen()
		{
			// activeScreen stays true until FinishFadingOut, so Update keeps driving the fade out.
			StartFadingOut();
			EnableMouseControl(false);
		}

		/// <summary>
		/// Force the screen to deactivate, but don't wait for animations- just call FinishFadingOut()
		/// </summary>
		public virtual void ForceDeactivateScreen()
		{
			// DeactivateScreen runs first for its deselection and mouse unhook. Clearing
			// activeScreen then stops Update from driving the fade, so FinishFadingOut is called
			// here: it raises FinishedFadingOut and clears the EventSystem selection.
			DeactivateScreen();
			activeScreen = false;
			ForceInstantFadeOut();
			FinishFadingOut();
		}

		/// <summary>
		/// Called after awaking screen
		/// </summary>
		public virtual void PostActivation()
		{
			// Do nothing by default
		}

		/// <summary>
		/// Called every time that the screen is processed
		/// </summary>
		protected virtual void ScreenUpdate()
		{
			// Do nothing by default
		}

		/// <summary>
		/// Changes the sceneIndex to be used when starting the game.
		/// -1 means no change
		/// </summary>
		/// <param name="sceneIndex"></param>
		/// True when data has been written into sceneIndex, false if no data was written and it wasn't changed
		public virtual bool ChangeSceneIndex(ref int sceneIndex)
		{
			// The default leaves sceneIndex untouched.
			return false;
		}

		/// <summary>
		/// Start the fading processes necessary to make the screen fade in slowly (overwriteable)
		/// </summary>
		protected virtual void StartFadingIn()
		{
			if (!initialized)
			{
				Init();
			}

			fadeState = ScreenFadeState.FadingIn;

			// fadingWidgets is collected once in Init, so children added afterwards never fade.
			int numFadingWidgets = fadingWidgets.Length;
			for (int i = 0; i < numFadingWidgets; i++)
			{
				fadingWidgets[i].StartFadingIn();
			}
		}

		/// <summary>
		/// Start the fading processes necessary to make the screen fade out slowly (overwriteable)
		/// </summary>
		protected virtual void StartFadingOut()
		{
			if (!initialized)
			{
				Init();
			}

			// In this class FocusControlInstantly does nothing when focus is false. The
			// deselection loop below only matters for overrides.
			fadeState = ScreenFadeState.FadingOut;

			// Deselect the controls in the widget when starting the fade out
			if (iterativeWidgets != null && iterativeWidgets.Length > 0 && focusedWidget >= 0)
			{
				int numIterativeWidgets = iterativeWidgets.Length;
				for (int i = 0; i < numIterativeWidgets; i++)
				{
					FocusControlInstantly(iterativeWidgets[i], false);
				}
			}

			int numFadingWidgets = fadingWidgets.Length;
			for (int i = 0; i < numFadingWidgets; i++)
			{
				fadingWidgets[i].StartFadingOut();
			}
		}

		/// <summary>
		/// Force the screen to be fading in instantly, don't wait for all the animations to finish (overwriteable)
		/// </summary>
		public virtual void ForceInstantFadeIn()
		{
			if (!initialized)
			{
				Init();
			}

			fadeState = ScreenFadeState.Enabled;
			int numFadingWidgets = fadingWidgets.Length;
			for (int i = 0; i < numFadingWidgets; i++)
			{
				fadingWidgets[i].ForceInstantFadeIn();
			}
		}

		/// <summary>
		/// Force the screen to be fading out instantly, don't wait for all the animations to finish (overwriteable)
		/// </summary>
		public virtual void ForceInstantFadeOut()
		{
			if (!initialized)
			{
				Init();
			}

			fadeState = ScreenFadeState.Disabled;
			int numFadingWidgets = fadingWidgets.Length;
			for (int i = 0; i < numFadingWidgets; i++)
			{
				fadingWidgets[i].ForceInstantFadeOut();
			}
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// Update the fading processes (overwriteable)
		/// </summary>
		protected virtual void UpdateFading()
		{
			// If the screen is fading in and all the widgets are enabled, finish it
			if (FadingIn)
			{
				bool allEnabled = true;

				int numFadingWidgets = fadingWidgets.Length;
				// Widgets on inactive objects get no Update and could never reach Enabled, so they
				// count as finished. Otherwise the screen would never leave FadingIn.
				for (int i = 0; allEnabled && i < numFadingWidgets; i++)
				{
					UIBaseFading fadingWidget = fadingWidgets[i];
					allEnabled = (fadingWidget.CurrState == UIBaseFading.State.Enabled) || !fadingWidget.gameObject.activeInHierarchy;
				}

				if (allEnabled)
				{
					FinishFadingIn();
				}
			}

			// If the screen is fading out and all the widgets are disabled, finish it
			if (FadingOut)
			{
				bool allDisabled = true;

				int numFadingWidgets = fadingWidgets.Length;
				for (int i = 0; allDisabled && i < numFadingWidgets; i++)
				{
					UIBaseFading fadingWidget = fadingWidgets[i];
					allDisabled = (fadingWidget.CurrState == UIBaseFading.State.Disabled) || !fadingWidget.gameObject.activeInHierarchy;
				}

				if (allDisabled)
				{
					FinishFadingOut();
				}
			}
		}

		/// <summary>
		/// Initialize the screen's data
		/// </summary>
		protected virtual void Init()
		{
			if (initialized)
			{
				return;
			}

			// Find the manager in the scene
			manager = FindObjectOfType(typeof(BaseMenuManager<TemplateScreenType>)) as BaseMenuManager<TemplateScreenType>;

			// Get the reference to the different widget data for the fadings
			fadingWidgets = GetComponentsInChildren<UIBaseFading>(true);
			// Inactive children are included, and each is snapped to its faded-out pose, so the
			// screen starts hidden until StartFadingIn.
			int numFadingWidgets = fadingWidgets.Length;
			for (int i = 0; i < numFadingWidgets; i++)
			{
				fadingWidgets[i].ForceInstantFadeOut();
			}

			// Initialize the localization widgets
			UUILocalize[] localizationWidgets = GetComponentsInChildren<UUILocalize>(true);
			int numLocalizationWidgets = localizationWidgets.Length;
			for (int i = 0; i < numLocalizationWidgets; i++)
			{
				localizationWidgets[i].LocalizeWidget();
			}

			initialized = true;
		}

		/// <summary>
		/// Finish the process to make the screen fade in (overwriteable)
		/// </summary>
		protected virtual void FinishFadingIn()
		{
			EnableMouseControl(true);

			// Focus the first widget when all the fading is finished
			if (focusedWidget < 0)
			{
				// focusedWidget is kept across activations, so reopening a screen focuses the
				// widget that was last focused. Only the first fade in defaults to index 0.
				focusedWidget = 0;
			}

			// Focus the selected widget after finishing the fading
			if (iterativeWidgets != null && iterativeWidgets.Length > 0 && focusedWidget >= 0)
			{
				int numIterativeWidgets = iterativeWidgets.Length;
				for (int i = 0; i < numIterativeWidgets; i++)
				{
					// Every widget is visited, so all the others are explicitly told they lose
					// focus.
					bool focus = i == focusedWidget;
					FocusControl(iterativeWidgets[i], focus);
				}
			}

			// Set before raising the event, so handlers already see ActiveAndNotFading as true.
			fadeState = ScreenFadeState.Enabled;

			// Send event if someone is controlling
			if (FinishedFadingIn != null)
				FinishedFadingIn(this);
		}

		/// <summary>
		/// Finish the process to make the screen fade out (overwriteable)
		/// </summary>
		protected virtual void FinishFadingOut()
		{
			// Clearing activeScreen stops Update from driving this screen any further.
			activeScreen = false;
			fadeState = ScreenFadeState.Disabled;

			// Unfocus to avoid the controls (like a slider) to keep returning their values to widget variables
			EventSystem.current.SetSelectedGameObject(null);

			// Send event if someone is controlling
			if (FinishedFadingOut != null)
				FinishedFadingOut(this);
		}

		/// <summary>
		/// When enabled, adds a PointerEnter entry to the manager's shared EventTrigger; when
		/// disabled, removes it. Only the latest entry is kept for removal, so each enable must be
		/// followed by a disable before the next enable. Does nothing when the manager has no
		/// EventTrigger.
		/// </summary>
		public virtual void EnableMouseControl(bool enable)
		{
			if (manager.EventTrigger != null)
			{
				// Add or remove the listener for the pointer entering the screen's widgets
				if (enable)
				{
					pointerEnterEntry = new EventTrigger.Entry();
					EventTrigger.TriggerEvent onPointerEnter = new EventTrigger.TriggerEvent();
					onPointerEnter.AddListener(OnPointerEnter);
					pointerEnterEntry.eventID = EventTriggerType.PointerEnter;
					pointerEnterEntry.callback = onPointerEnter;

					manager.EventTrigger.triggers.Add(pointerEnterEntry);
				}
				else
				{
					if (pointerEnterEntry != null)
						manager.EventTrigger.triggers.Remove(pointerEnterEntry);
					
					pointerEnterEntry = null;
				}
			}
		}

		/// <summary>
		/// Is the test transform (child) the parent itself or one of its descendants?
		/// </summary>
		private bool IsChildOf(Transform parent, Transform child)
		{
			// A depth-first search over parent's subtree that stops at the first match, parent
			// itself included.
			bool isChildOf = parent == child;

			int numChildren = parent.childCount;
			for (int i = 0; !isChildOf && i < numChildren; i++)
			{
				Transform currChild = parent.GetChild(i);
				isChildOf = IsChildOf(currChild, child);
			}

			return isChildOf;
		}

		/// <summary>
		/// Update the inputs for the screen assuming all of them come through a regular gamepad
		/// </summary>
		protected virtual void UpdateInputs()
		{
            // Inputs are gathered before UpdateScreenInputs, so overrides read this frame's
            // values.
            GatherInputs();
            UpdateScreenInputs();

            // If there are no iterative widgets it means we don't need to do anything else
            if (focusedWidget < 0 || iterativeWidgets == null || iterativeWidgets.Length == 0)
                return;

            // The two checks use separate timers, so moving focus and using a widget are throttled
            // independently.
            CheckChangeFocus();
            CheckUseWidget();
        }

        /// <summary>
        /// Get the inputs from the device that is currently in charge of the menus
        /// </summary>
        protected virtual void GatherInputs()
        {
            InputType inputType = BaseGameSetupInfo.BaseInst.DefaultInputType;
            inputs.Update(inputType);
        }

        /// <summary>
        /// Reset the stored inputs so a new update starts from scratch
        /// </summary>
        protected virtual void ResetControls()
        {
            inputs.ResetForNewUpdate();
        }

        /// <summary>
        /// Can we change focus in the current widget?
        /// </summary>
        protected virtual void CheckChangeFocus()
        {
            // Don't move to the next button if we haven't waited enough time
            if (timeSinceLastMove < timeToChangeControl || iterativeWidgets.Length == 0)
                return;

            // The stick must pass ±0.5: pushed down (negative) moves to the next widget, pushed up
            // to the previous one. Holding it repeats once per timeToChangeControl.
            int iterate = 0;

            // Select the next or previous widget when the analog is really down or really up
            // (the analog was previously not in that state)
            if (verticalAxis < -0.5f)
                iterate = 1;
            if (verticalAxis > 0.5f)
                iterate = -1;

            if (iterate != 0)
            {
                // Lose focus from the current selected widget
                FocusControl(iterativeWidgets[focusedWidget], false);
                // C# % keeps the sign, so stepping back from 0 gives -1 and the next line wraps it
                // to the last index. With 4 widgets, back from 0 gives 3, and forward from 3 gives
                // 4 % 4 = 0.
                focusedWidget = (focusedWidget + iterate) % iterativeWidgets.Length;
                if (focusedWidget < 0)
                    focusedWidget = iterativeWidgets.Length - 1;

                // Focus the new selected widget
                FocusControl(iterativeWidgets[focusedWidget], true);

                // Play SFX (in case there is something)
                SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
                // The sound plays only when an SFXManager is tracked and the manager has a
                // non-empty changeFocusSFX.
                if (sfxManager != null && manager.changeFocusSFX != null && manager.changeFocusSFX.Length > 0)
                {
                    sfxManager.TriggerSFXEvent(manager.changeFocusSFX, manager.transform);
                }
                timeSinceLastMove = 0;
            }
        }

        /// VIRTUAL FUNCTION
        /// <summary>
        /// Buttons and other controls can override this to stay selected
        /// even after losing focus without stealing it from other screens.
        /// </summary>
        public virtual void FocusControl(GameObject obj, bool focus)
        {
            if (focus)
                EventSystem.current.SetSelectedGameObject(obj);
        }

        /// VIRTUAL FUNCTION
        /// <summary>
        /// Different from FocusControl as this unfocuses directly (not waiting for the buttons to be over the colliders in anim_ing)
        /// </summary>
        protected virtual void FocusControlInstantly(GameObject obj, bool focus)
        {
            if (focus)
                EventSystem.current.SetSelectedGameObject(obj);
        }

        /// <summary>
        /// Can we change the widget that is currently focused?
        /// </summary>
        protected virtual void CheckUseWidget()
        {
            // Don't use from time to time the controls as we may be not using the widget but moving the focus
            if (timeSinceLastPress < timeToChangeControl)
                return;

            // Components are checked in the order Button, Slider, Toggle; the first one found
            // decides how the widget is used.
            GameObject element = iterativeWidgets[focusedWidget];
            Button button = element.GetComponent<Button>();
            Slider slider = element.GetComponent<Slider>();
            Toggle toggle = element.GetComponent<Toggle>();

            if (button != null) // Check if it's a button
            {
                if (aPressed)
                {
                    // The press timer is reset now, not when the fake click fires about 0.2 s
                    // later.
                    FakeButtonClick(button, defaultFakeHoverDuration, defaultFakePressDuration);
                    timeSinceLastPress = 0;
                }
            }
            else if (slider != null) // Check if it's a slider
            {
                // Use 10% of the range of the slider to do each change
                if (horizontalAxis < -0.5f)
                {
                    // Normalizes the value to 0..1, steps 10% of the range and maps back. With min
                    // 0, max 20 and value 13 this gives 0.65, then 0.55, then 11. Clamping stops
                    // the value at the ends.
                    float targetSliderValue = (slider.value - slider.minValue) / (slider.maxValue - slider.minValue);
                    targetSliderValue = Mathf.Max(targetSliderValue - 0.1f, 0.0f);
                    slider.value = Mathf.Lerp(slider.minValue, slider.maxValue, targetSliderValue);

                    // Holding the stick keeps stepping the slider once per timeToChangeControl.
                    timeSinceLastPress = 0;
                }
                else if (horizontalAxis > 0.5f)
                {
                    float targetSliderValue = (slider.value - slider.minValue) / (slider.maxValue - slider.minValue);
                    targetSliderValue = Mathf.Min(targetSliderValue + 0.1f, 1.0f);
                    slider.value = Mathf.Lerp(slider.minValue, slider.maxValue, targetSliderValue);

                    timeSinceLastPress = 0;
                }
            }
            else if (toggle != null) // Check if it's a toggle
            {
                if (aPressed)
                {
                    // Setting isOn raises the toggle's onValueChanged, as a real click would.
                    toggle.isOn = !toggle.isOn;
                    timeSinceLastPress = 0;
                }
            }

            else
                Debug.LogWarning("Unknown type of widget");
        }

        /// <summary>
        /// Custom update of keys pressed for each screen (overwriteable)
        /// </summary>
        protected virtual void UpdateScreenInputs()
        {
            // By default do nothing
        }

        public void FakeButtonClick(Button button)
        {
            FakeButtonClick(button, defaultFakeHoverDuration, defaultFakePressDuration);
        }

        public void FakeButtonClick(Button button, float hoverDuration, float pressDuration)
        {
            // Starting a new fake click stops the one in flight. The stopped click is never sent
            // and its saved selection is never restored.
            if (fakeClickCoroutine != null)
            {
                StopCoroutine(fakeClickCoroutine);
            }

            fakeClickCoroutine = StartCoroutine(DoFakeClick(button, hoverDuration, pressDuration));
        }

        private IEnumerator DoFakeClick(Button button, float hoverDuration, float pressDuration)
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject prevSelection = eventSystem.currentSelectedGameObject;

            eventSystem.SetSelectedGameObject(button.gameObject);
            // Realtime waits run even when Time.timeScale is 0. The button shows as selected for
            // hoverDuration plus pressDuration, 0.05 + 0.15 = 0.2 s with the defaults.
            yield return new WaitForSecondsRealtime(hoverDuration);
            yield return new WaitForSecondsRealtime(pressDuration);
            PointerEventData fakePointerEvent = new PointerEventData(eventSystem);
            {
                fakePointerEvent.clickCount = 1;
                fakePointerEvent.clickTime = pressDuration;
            }
            // Sent straight to the button through ExecuteEvents, so its click handler runs without
            // any real pointer.
            ExecuteEvents.Execute(button.gameObject, fakePointerEvent, ExecuteEvents.pointerClickHandler);
            // Puts back the selection from before the click, which may be null.
            eventSystem.SetSelectedGameObject(prevSelection);

            // Cleared so the next FakeButtonClick has nothing to stop.
            fakeClickCoroutine = null;
        }

        private void OnPointerEnter(BaseEventData data)
        {
            PointerEventData pointerData = data as PointerEventData;
            if (pointerData != null && pointerData.pointerEnter != null)
            {
                // Determine if the pointer is inside one of the widgets of the screen
                GameObject pointedObject = pointerData.pointerEnter;

                int iterativeWidgetIdx = -1;
                // Stops at the first widget whose subtree holds the pointed object, so with nested
                // widgets the earlier index wins.
                for (int i = 0; iterativeWidgetIdx < 0 && i < iterativeWidgets.Length; i++)
                {
                    if (IsChildOf(iterativeWidgets[i].transform, pointedObject.transform))
                        iterativeWidgetIdx = i;
                }

                if (iterativeWidgetIdx >= 0)
                {
                    // Mouse hover also moves the focus index, so stick navigation continues from
                    // the hovered widget.
                    focusedWidget = iterativeWidgetIdx;
                    // Focus the selected element
                    FocusControl(iterativeWidgets[iterativeWidgetIdx], true);
                }
            }
        }
        #endregion
        
        #region Protected attributes
        /// <summary>
        /// Time in seconds since the focus was last moved and since a widget was last used
        /// </summary>
        protected float timeSinceLastMove;
        protected float timeSinceLastPress;

        /// <summary>
        /// Widgets in charge of fading
        /// </summary>
        protected UIBaseFading[] fadingWidgets;

        /// <summary>
        /// Extra variable to fake clicking
        /// </summary>
        protected Coroutine fakeClickCoroutine;

        /// <summary>
        /// Default fake click timing in seconds: the button is selected for 0.05 s, then 0.15 s
        /// more before the click is sent.
        /// </summary>
        protected float defaultFakeHoverDuration = 0.05f;
        protected float defaultFakePressDuration = 0.15f;

        /// <summary>
        /// The entry this screen has registered on the manager's EventTrigger; null while mouse
        /// control is off.
        /// </summary>
        protected EventTrigger.Entry pointerEnterEntry;
        #endregion
    }
}
