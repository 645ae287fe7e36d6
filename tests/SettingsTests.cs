/*
 * Checks that the PlayerPrefs serializer and deserializer round-trip data. A profile's values are
 * stored under keys that join the object name and the field name with a dot, and loading them back
 * restores the fields and applies the language. A small ISerializable shows that a negative long
 * and a ulong come back exactly.
 */
using System;
using System.IO;
using Shared;
using Shared.Menus;
using Shared.Serialization;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void ProfileValuesGoThroughPlayerPrefsUnderDottedKeys()
    {
        PlayerLoop.Reset();
        // The localization manager is created from the csv first, so the loaded language has a
        // manager to be applied to.
        LocalizationManager.Create(new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization.csv"))));
        var saved = new BaseUserInfo();
        saved.optionsInfo.MusicVolume = 0.25f;
        saved.optionsInfo.SFXVolume = 0.75f;
        saved.optionsInfo.Language = "French";

        Assert.True(new PlayerPrefsSerializer().SaveToDisk(saved));
        // The key is the object name "optionsInfo" joined by a dot to "musicVolume". The -1 and
        // empty defaults would show up if a key were missing.
        Assert.Equal(0.25f, PlayerPrefs.GetFloat("optionsInfo.musicVolume", -1f));
        Assert.Equal("French", PlayerPrefs.GetString("optionsInfo.language", ""));

        var loaded = new BaseUserInfo();
        Assert.True(PlayerPrefsDeserializer.LoadFromDisk(loaded));
        Assert.Equal(0.25f, loaded.optionsInfo.MusicVolume);
        Assert.Equal(0.75f, loaded.optionsInfo.SFXVolume);
        Assert.Equal("French", loaded.optionsInfo.Language);
        // PlayerPrefs keeps "French" as written, while the localization manager reports "FRENCH"
        // after the load.
        Assert.Equal("FRENCH", LocalizationManager.Instance.Language);
    }

    [Fact]
    public void NegativeLongAndLargeULongComeBackFromPlayerPrefs()
    {
        var saved = new Totals { moneyChange = -1500, steamId = 76561197960287930UL };
        Assert.True(new PlayerPrefsSerializer().SaveToDisk(saved));

        var loaded = new Totals();
        Assert.True(PlayerPrefsDeserializer.LoadFromDisk(loaded));
        Assert.Equal(-1500L, loaded.moneyChange);
        Assert.Equal(76561197960287930UL, loaded.steamId);
    }

    /// <summary>
    /// A minimal serializable type with one long and one ulong. The ulong goes through
    /// SerializerHelper and DeserializerHelper rather than the serializer's own Serialize call.
    /// </summary>
    private sealed class Totals : ISerializable
    {
        public long moneyChange;
        public ulong steamId;

        public void Serialize(IBasicSerializer serializer, string attribName)
        {
            // StartObject and EndObject bracket the fields under attribName, and each field is
            // written by its name.
            serializer.StartObject(attribName);
            serializer.Serialize("moneyChange", moneyChange);
            SerializerHelper.Serialize(serializer, "steamId", steamId);
            serializer.EndObject(attribName);
        }

        public bool Deserialize(IBasicDeserializer deserializer)
        {
            bool ok = deserializer.Deserialize("moneyChange", ref moneyChange);
            // ok is computed first and the helper call sits on the left of &&. Both fields are
            // therefore always read, and the result is true only if both reads succeeded.
            return DeserializerHelper.Deserialize(deserializer, "steamId", ref steamId) && ok;
        }
    }
}
