/*
 * Holds the settings that carry over between scene loads: which level to open next, whether the
 * menus should show their initial screen, and the current user's info. Each constructor call
 * records the new object as the static instance, so BaseInst returns the most recently built one.
 * LoadNextLevel, LoadMenus and GoToInitialScreen first set levelToLoad and the screen flags and
 * then switch to the "loading" scene, which can read those fields. Subclasses supply command-line
 * parsing by overriding DoConsumeCommandLineArguments.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Shared
{
	public class BaseGameSetupInfo
	{
		protected static BaseGameSetupInfo instance;

		public string levelName = "";
		public string levelToLoad = "";
		public bool goToInitialScreen = true;
		public bool cheatsEnabled = true;

		public BaseUserInfo userInfo;

		/// <summary>
		/// The setup info made last.
		/// </summary>
		public static BaseGameSetupInfo BaseInst { get { return instance; } }

		public BaseGameSetupInfo()
		{
			// Overwrites any earlier instance, so only the last-constructed setup is reachable
			// through BaseInst.
			instance = this;
		}

		public bool commandLineArgumetnsConsumed = false;

		public bool wantsToGoBackToInitialScreen = false;
		public bool wantsToGoToControllerDisconnectedScreen = false;

		public bool goToUserSignedOutScreen = false;

		public virtual Inputs.InputType DefaultInputType 
		{ 
			get
			{ 
				// Reads through userInfo, so userInfo must be assigned before this property is
				// used, or access throws.
				return userInfo.InputType;
			}
			set
			{
				userInfo.InputType = value; 
			}
		}

		protected bool initialized;
		public bool Initialized { get { return initialized; } }

		public virtual void GenerateDefaultInfo()
		{
			levelName = "test";
			initialized = true;
		}

		public virtual void ConsumeCommandLineArguments()
		{
			// Arguments are read and parsed only while this flag is false; nothing in this method
			// sets it.
			if (!commandLineArgumetnsConsumed)
			{
				string[] args = null;
				Logger.LogFormat(LogChannels.Steam, "The command line is: {0}", Environment.CommandLine);				
				args = Environment.GetCommandLineArgs();
				DoConsumeCommandLineArguments(args);
			}
		}

		protected virtual void DoConsumeCommandLineArguments(string[] args)
		{
		}


		public virtual void LoadNextLevel()
		{
			goToInitialScreen = false;
			// Copies levelName so the loading scene knows which level to open.
			levelToLoad = levelName;
			SceneManager.LoadScene("loading");
		}

		public virtual void LoadMenus()
		{
			levelToLoad = GameConstants.MenusScene;
			goToInitialScreen = false;
			wantsToGoToControllerDisconnectedScreen = false;
			SceneManager.LoadScene("loading");
		}

		public virtual void GoToInitialScreen()
		{
			levelToLoad = GameConstants.MenusScene;
			goToInitialScreen = true;
			wantsToGoToControllerDisconnectedScreen = false;
			SceneManager.LoadScene("loading");
		}
	}
}
