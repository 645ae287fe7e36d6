using UnityEngine;
using UnityEngine.EventSystems;
using Shared.Audio;
using Shared.Inputs;

namespace Shared.Menus
{
	/// <summary>
	/// TemplateScreenType must be an enum-like value whose integer form indexes screens. Negative
	/// values mean "no screen".
	/// </summary>
	public abstract class BaseMenuManager<TemplateScreenType> : MonoBehaviour where TemplateScreenType : struct, System.IConvertible
	{
		// Audio

		public string changeFocusSFX = "ui_hover";
		public string acceptSFX = "ui_click";
		public string cancelSFX = "ui_back";
		public string errorSFX = "ui_error";

		protected bool initialized;
		protected BaseScreen<TemplateScreenType>[] screens;

		public TextAsset localizationFile;		// Localization file to use for the menu and game texts

		protected BaseScreen<TemplateScreenType> currScreen;
		protected BaseScreen<TemplateScreenType> nextScreen;
		protected bool screenChangePending;	// Set by ChangeScreen until SwapScreens, also when nextScreen is null (hide everything)

		protected EventTrigger eventTrigger;

		public abstract int NumScreens { get; }
		public abstract TemplateScreenType InvalidScreen { get; }
		protected abstract void SelectStartingScreen();	// What's the screen the menu manager should start in when it loads

		public InputType InputType { get { return BaseGameSetupInfo.BaseInst.DefaultInputType; } }
		public bool Initialized { get { return initialized; } }
		public BaseScreen<TemplateScreenType> CurrScreen { get { return currScreen; } }
		public TemplateScreenType CurrScreenType { get { if (currScreen != null) { return currScreen.Type; } return InvalidScreen; } }
		public EventTrigger EventTrigger { get { return eventTrigger; } }
		
		protected virtual string DefaultLanguage { get { return "ENGLISH"; } }

		private void Start()
		{
			Init();
		}

		private void Update()
		{
			// Unscaled time keeps menus animating while timeScale is 0.
			float dt = Time.unscaledDeltaTime;
			DoUpdate(dt);
		}

		public virtual void Init()
		{
			if (initialized)
				return;

			// Resets any pause left over from a previous scene.
			Time.timeScale = 1f;

			// We need to prevent the creation of more than one localization manager (e.g. multiple menu manager, ingame manager gameobjects)
			if (LocalizationManager.Instance == null && localizationFile != null)
			{
				LocalizationManager.Create(localizationFile);
			}

			// Ensure there's always one event trigger
			eventTrigger = GetComponentInChildren<EventTrigger>();
			if (eventTrigger == null)
			{
				eventTrigger = gameObject.AddComponent<EventTrigger>();
			}

			// Passing true includes inactive screens, which are normally hidden.
			BaseScreen<TemplateScreenType>[] allScreens = GetComponentsInChildren<BaseScreen<TemplateScreenType>>(true);

			screens = new BaseScreen<TemplateScreenType>[NumScreens];
			for (int i = 0; i < allScreens.Length; ++i)
			{
				BaseScreen<TemplateScreenType> screen = allScreens[i];
				// Screens with a negative type are left out. A type of NumScreens or more would
				// overflow the array, and two screens with the same type leave only the last one
				// found.
				if (screen.Type.ToInt32(null) >= 0)
				{
					screens[screen.Type.ToInt32(null)] = screen;
				}
			}

			// Call once all screens are initialized to give them a chance to know what screens are
			// available to them
			SelectStartingScreen();

			initialized = true;
		}

		protected virtual void DoUpdate(float dt)
		{
			if (currScreen != null)
			{
				// Once the fade-out is complete, the queued screen (or none) replaces the current
				// one.
				if (currScreen.FadingState == ScreenFadeState.Disabled)
				{
					// We are waiting for the new screen to activate
					SwapScreens();
				}
				else
				{
					if (screenChangePending)
					{
						// There's a screen (or none) waiting, so deactivate the current one to get it hidden
						// only do it once if we haven't disabled it yet
						if (currScreen.FadingState == ScreenFadeState.Enabled)
						{
							currScreen.DeactivateScreen();
						}
					}
				}
			}
		}

		public virtual void ChangeScreen(TemplateScreenType nextScreenType)
		{
			// No screen, we want to just hide everything (in game usually)
			if (nextScreenType.ToInt32(null) < 0)
			{
				nextScreen = null;
			}
			else
			{
				// No bounds check: a type of NumScreens or more throws, and an unassigned slot
				// gives null, which hides everything.
				nextScreen = screens[nextScreenType.ToInt32(null)];
			}
			screenChangePending = true;

			if (currScreen == null)
			{
				// Make the new screen active straight away
				SwapScreens();
			}
			else
			{
				// This is a blend swap since it will deactivate the current screen before the new one activates
				if (currScreen.FadingState == ScreenFadeState.Enabled)
				{
					// Only a fully enabled screen starts fading. A screen already fading is left
					// to DoUpdate, which swaps it once it reaches Disabled.
					currScreen.DeactivateScreen();
				}
				// Don't do an else-if since if we are very fast the screen might have deactivated already but we still haven't change the current to the next one
			}
		}

		protected virtual void SwapScreens()
		{
			if (currScreen != null)
			{
				if (currScreen.FadingState != ScreenFadeState.Disabled)
				{
					// Skips any fade still running so the old screen is inactive before the new
					// one shows.
					currScreen.ForceDeactivateScreen();
				}

				currScreen.gameObject.SetActive(false);
			}
			
			currScreen = nextScreen;
			nextScreen = null;
			screenChangePending = false;

			if (currScreen != null)
			{
				currScreen.gameObject.SetActive(true);
				currScreen.ActivateScreen();
			}
		}

		public BaseScreen<TemplateScreenType> GetScreen(TemplateScreenType screenType)
		{
			// Negative or out-of-range types throw.
			return screens[screenType.ToInt32(null)];
		}

		public T GetScreen<T>(TemplateScreenType screenType) where T : BaseScreen<TemplateScreenType>
		{
			return screens[screenType.ToInt32(null)] as T;
		}

		#region Audio

		public void PlayChangeFocusSound()
		{
			// A missing SFXManager silently skips the sound.
			SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
			if (sfxManager != null)
			{
				sfxManager.TriggerSFXEvent(changeFocusSFX, transform);
			}
		}
		
		public void PlayAcceptSound()
		{
			SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
			if (sfxManager != null)
			{
				sfxManager.TriggerSFXEvent(acceptSFX, transform);
			}
		}
		
		public void PlayCancelSound()
		{
			SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
			if (sfxManager != null)
			{
				sfxManager.TriggerSFXEvent(cancelSFX, transform);
			}
		}

		public void PlayErrorSound()
		{
			SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
			if(sfxManager != null)
			{
				sfxManager.TriggerSFXEvent(errorSFX, transform);
			}
		}

		#endregion
	}
}
