/*
 * Stores the music volume, sound-effect volume and language, and writes and reads them through the
 * shared serializer interfaces. The Language setter also pushes the value to
 * LocalizationManager.Instance, so a change takes effect at once.
 */
using UnityEngine;
using Shared.Serialization;
using Shared.IO;

namespace Shared
{
	public class BaseOptionsInfo : Shared.Serialization.ISerializable
	{
		public virtual float MusicVolume
		{
			get { return musicVolume; }
			set { musicVolume = value; }
		}
		
		public virtual float SFXVolume 
		{
			get { return sfxVolume; }
			set { sfxVolume = value; }
		}

		public virtual string Language
		{
			get { return language; }
			set
			{
				language = value;
				Menus.LocalizationManager.Instance.Language = value;
			}
		}

		public virtual void Serialize(IBasicSerializer serializer, string attribName)
		{
			serializer.StartObject(attribName);
			serializer.Serialize("musicVolume", musicVolume);
			serializer.Serialize("sfxVolume", sfxVolume);
			serializer.Serialize("language", language);
			serializer.EndObject(attribName);
		}

		public virtual bool Deserialize(IBasicDeserializer deserializer)
		{
			bool ok = true;
			// The current value is passed by ref as the starting point, and the call comes before
			// "&& ok" so every field is still read after an earlier failure, while any single
			// failure makes the result false.
			float volume = musicVolume;
			ok = deserializer.Deserialize("musicVolume", ref volume) && ok;
			MusicVolume = volume;

			volume = sfxVolume;
			ok = deserializer.Deserialize("sfxVolume", ref volume) && ok;
			SFXVolume = volume;

			string language = this.language;
			ok = deserializer.Deserialize("language", ref language) && ok;
			// Goes through the property setter so the localization manager picks up the loaded
			// language.
			Language = language;

			return ok;
		}

		protected float musicVolume = 1f;
		protected float sfxVolume = 1f;
		protected string language = "ENGLISH";
	}
}
