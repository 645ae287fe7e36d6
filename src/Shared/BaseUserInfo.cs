/*
 * Represents one player's profile (name, input type, Rewired player, options and stats) and saves
 * or loads the options and stats as one binary file in the user's application-data folder. Load
 * and Save are static: each stores the caller's callback on the user object and hands the file
 * work to SaveSystem. The matching OnLoadFinished or OnSaveFinished then reports the result to
 * that callback and clears it. After a load, the achievements manager, when one is set, is
 * initialized from the stats.
 */
using System;
using UnityEngine;
using Rewired;
using Shared.Serialization;
using System.IO;
using Porting;
using Shared.IO;
using System.Globalization;

namespace Shared
{
	public class BaseUserInfo : Shared.Serialization.ISerializable
	{
		protected string playerName = "Player 1";
		public string PlayerName { get { return playerName; } }

		protected Inputs.InputType inputType = Inputs.InputType.Controller1;
		public Inputs.InputType InputType 
		{ 
			get { return inputType; } 
			set { inputType = value; }
		}

		protected Player player;
		public Player RewiredPlayer
		{
			get { return player; }
			set { player = value; }
		}

		public BaseOptionsInfo optionsInfo = new BaseOptionsInfo();

		protected BaseUserStats userStats = new BaseUserStats();
		public BaseUserStats BaseUserStats { get { return userStats; } }

		protected BaseAchievementsManager achievementsManager;
		public BaseAchievementsManager BaseAchievementsMgr { get { return achievementsManager; } }

		/// <summary>
		/// 1024 * 100 = 102400 bytes; the buffer is static, so all user objects share it for loads.
		/// </summary>
		protected const int BufferSize = 1024 * 100;
		protected static byte[] ioBuffer = new byte[BufferSize];

		public virtual string GetDefaultLanguage()
		{
			// The OS UI culture's two-letter code is matched by substring, first match wins, with
			// English as the fallback. The name is upper-cased before returning, so "fr" gives
			// "FRENCH" and an unlisted code such as "ja" gives "ENGLISH".
			string defaultLanguage = "English";
			string userLang = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;

			if (userLang.Contains("es")) // Spanish
			{
				defaultLanguage = "Spanish";
			}
			else if (userLang.Contains("fr")) // French
			{
				defaultLanguage = "French";
			}
			else if (userLang.Contains("de")) { // German
				defaultLanguage = "German";
			}
			
			else if (userLang.Contains("it")) { // Italian			
				defaultLanguage = "Italian";
			}
			else if (userLang.Contains("pt")) { // Portuguese			
				defaultLanguage = "Portuguese";
			}
			else if (userLang.Contains("ru")) { // Russian			
				defaultLanguage = "Russian";
			}
			else if (userLang.Contains("zh")) { // Chinese			
				defaultLanguage = "Chinese";
			}

			Logger.LogFormat(LogChannels.XboxOne, "Desired Language = {0}. Language = {1}", userLang, defaultLanguage);

			defaultLanguage = defaultLanguage.ToUpper();
			Logger.LogFormat("Default Language = {0}", defaultLanguage);
			return defaultLanguage;
		}

		public void AcquireUserName()
		{
			// Replaces the default "Player 1" with the Steamworks persona name.
			playerName = Steamworks.SteamFriends.GetPersonaName();
		}

		public virtual void Serialize(IBasicSerializer serializer, string attribName)
		{
			// Only the options and stats are written; the player name and input type are not part
			// of the file.
			serializer.StartObject(attribName);
			serializer.Serialize("optionsInfo", optionsInfo);
			serializer.Serialize("userStats", userStats);
			serializer.EndObject(attribName);
		}

		public virtual bool Deserialize(IBasicDeserializer deserializer)
		{
			bool ok = true;
			// Both parts are attempted even if the first fails; the result is true only when both
			// succeed.
			ok = deserializer.Deserialize("optionsInfo", optionsInfo) && ok;
			ok = deserializer.Deserialize("userStats", userStats) && ok;
			return ok;
		}

		public static string GetPath()
		{
			// Builds ApplicationData/GameName/userinfo.bin and creates the folder if needed; a
			// failure to create it is only logged and the path is still returned.
			string path = "";
			path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			path = System.IO.Path.Combine(path, GameConstants.GameName);
			try
			{
				if(!System.IO.Directory.Exists(path))
					System.IO.Directory.CreateDirectory(path);
			}
			catch(Exception e)
			{
				Logger.LogWarning(LogChannels.IO, "Error creating directory: " + path + ": " + e.ToString());

			}
			path = System.IO.Path.Combine(path, "userinfo.bin");
			return path;
		}

		protected UserIOOperationDelegate loadCallback;
		protected UserIOOperationDelegate saveCallback;

		public static void Load(BaseUserInfo user, UserIOOperationDelegate callback)
		{
			// The callback lives on the user object, so a second Load before the first finishes
			// replaces the earlier callback.
			user.loadCallback = callback;
			string path = GetPath();
			Logger.LogFormat("Loading user info from file: {0}", path);

			SaveSystem.Instance.LoadFromFile(path, ioBuffer, -1, false, user.OnLoadFinished);
		}

		public static void Save(BaseUserInfo user, UserIOOperationDelegate callback)
		{
			Save(user, false, callback);
		}

		public static void Save(BaseUserInfo user, bool useDialogs, UserIOOperationDelegate callback)
		{
			user.saveCallback = callback;
			BinarySerializer binSerializer = new BinarySerializer();
			byte[] content;

			// On a serialization failure the method returns without writing or calling the
			// callback.
			if (!binSerializer.SaveToMemory(user, out content))
			{
				Logger.LogError(LogChannels.IO, "Error serializing user info!");
				return;
			}

			string path = GetPath();
			SaveSystem saveSystem = SaveSystem.Instance;
			// Without a SaveSystem nothing is written and the callback is not called.
			if (saveSystem != null)
			{
				saveSystem.SaveToFile(path, content, true, -1, false, useDialogs, user.OnSaveFinished);
			}
		}
		
		public virtual void OnLoadFinished(SaveSystem.LoadJob job, SaveResult result)
		{
			bool success = false;

			// success stays false unless both the read and the deserialization succeed; an Ok read
			// with unreadable contents is reported as ErrorUnknown.
			if (result == SaveResult.Ok)
			{
				success = BinaryDeserializer.LoadFromMemory(this, job.contents);
				if(!success)
				{
					Logger.LogWarning("Error deserializing user info!");
					result = SaveResult.ErrorUnknown;
				}
			}

			if (!success)
			{
				Logger.LogWarning(LogChannels.IO, "Error loading user info from file: " + job.filename);
			}

			// Runs whether or not loading succeeded, so after a failed load the achievements start
			// from the existing stats.
			if(achievementsManager != null)
			{
				achievementsManager.InitAchievements(userStats);
			}


			if(loadCallback != null)
			{
				// Gets the file result, or ErrorUnknown when the file was read but not deserialized.
				loadCallback(this, result);
			}


			// Cleared after use so a later completion cannot call a stale callback.
			loadCallback = null;
		}

		public virtual void OnSaveFinished(SaveSystem.SaveJob job, SaveResult result)
		{
			if (result != SaveResult.Ok)
			{
				Logger.LogWarning(LogChannels.IO, "Error saving user info to file: " + job.filename);
			}

			if(saveCallback != null)
			{
				saveCallback(this, result);
			}

			saveCallback = null;
		}
	}
}
