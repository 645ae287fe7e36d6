/*
 * Exercises the save and load pipeline end to end inside a SteamGameRun. A profile saved in one
 * run is read by the next run, and a missing profile leaves the defaults. Loads take the cloud
 * copy before the disk file. Queued jobs finish one at a time with their results, and a failed
 * serializer write leaves the old file in place. SaveSystem reports results only through
 * callbacks, so each test keeps the player loop framing with SteamGameRun.Until until the callback
 * has set its variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared;
using Shared.Audio;
using Shared.IO;
using Shared.Menus;
using Shared.Serialization;
using Xunit;

public class SaveTests
{
    [Fact]
    public void ProfileSavedInRunningGameIsLoadedByTheNextRun()
    {
        // The constructor has already started a first run, so the user info read below belongs to
        // that run.
        using (SteamGameRun game = new SteamGameRun())
        {
            BaseUserInfo user = BaseGameSetupInfo.BaseInst.userInfo;
            user.optionsInfo.MusicVolume = 0.25f;
            user.optionsInfo.SFXVolume = 0.5f;
            user.optionsInfo.Language = "FRENCH";
            // The nullable result stays null until the save callback fires, which gives Until a
            // condition to wait on.
            SaveResult? saved = null;
            BaseUserInfo.Save(user, (u, r) => saved = r);
            SteamGameRun.Until(() => saved != null);
            Assert.Equal(SaveResult.Ok, saved);
            byte[] written = File.ReadAllBytes(BaseUserInfo.GetPath());
            // The profile file and its cloud copy must match byte for byte after one Save.
            Assert.Equal(written, File.ReadAllBytes(game.CloudFile("userinfo.bin")));
            BaseUserInfo copy = new BaseUserInfo();
            // The written bytes must parse back into a BaseUserInfo before the next run depends on
            // them.
            Assert.True(BinaryDeserializer.LoadFromMemory(copy, written));

            // Start begins a fresh run from an empty scene. Every value checked after this line
            // must therefore come from the saved file, not from the objects changed above.
            game.Start();
            user = BaseGameSetupInfo.BaseInst.userInfo;
            Assert.Equal(0.25f, user.optionsInfo.MusicVolume);
            Assert.Equal(0.5f, user.optionsInfo.SFXVolume);
            // The saved "FRENCH" reaches the localization manager, and the music volume reaches
            // the music manager during startup.
            Assert.Equal("FRENCH", LocalizationManager.Instance.Language);
            Assert.Equal(0.25f, MusicManager.Instance.Volume);
            SaveResult? loaded = null;
            BaseUserInfo.Load(user, (u, r) => loaded = r);
            SteamGameRun.Until(() => loaded != null);
            Assert.Equal(SaveResult.Ok, loaded);
            // The SFX manager's volume is checked only after a second, explicit Load has reported
            // Ok.
            Assert.Equal(0.5f, ObjectTracker.GetObject<SFXManager>().volume);
        }
    }

    [Fact]
    public void MissingProfileKeepsDefaults()
    {
        // The run's config folder is new and empty, so no profile file exists to load.
        using (SteamGameRun game = new SteamGameRun())
        {
            BaseUserInfo user = BaseGameSetupInfo.BaseInst.userInfo;
            SaveResult? loaded = null;
            BaseUserInfo.Load(user, (u, r) => loaded = r);
            SteamGameRun.Until(() => loaded != null);
            // The failed load leaves every option at its default: 1, 1 and "ENGLISH".
            Assert.Equal(SaveResult.ErrorFileDoesNotExist, loaded);
            Assert.Equal(1f, user.optionsInfo.MusicVolume);
            Assert.Equal(1f, user.optionsInfo.SFXVolume);
            Assert.Equal("ENGLISH", user.optionsInfo.Language);
        }
    }

    [Fact]
    public void LoadPrefersTheCloudCopyThenTheDisk()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            string path = Path.Combine(game.Root, "slot.bin");
            SaveSystem saves = SaveSystem.Instance;
            bool saved = false;
            // This first save is not awaited. Jobs run in queue order, so waiting for the second
            // save's callback also covers it. Its bytes { 1 } are the ones later read back from
            // the cloud file.
            saves.SaveToFile(path, new byte[] { 1 }, true, 0, false);
            saves.SaveToFile(path, new byte[] { 2, 2 }, false, 0, false, false, (job, r) => saved = true);
            SteamGameRun.Until(() => saved);
            Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(path));

            var results = new List<string>();
            // A job with null contents is shown as an empty list, so a failed load still produces
            // one entry.
            LoadSystemDelegate collect = (job, r) => results.Add(r + " " + string.Join(",", job.contents ?? new byte[0]));
            saves.LoadFromFile(path, null, 0, false, collect);
            SteamGameRun.Until(() => results.Count == 1);
            // Removing the cloud copy between the two loads makes the second load fall back to the
            // disk file. The two loads therefore return "Ok 1" and then "Ok 2,2".
            File.Delete(game.CloudFile("slot.bin"));
            saves.LoadFromFile(path, null, 0, false, collect);
            SteamGameRun.Until(() => results.Count == 2);
            Assert.Equal(new[] { "Ok 1", "Ok 2,2" }, results);
        }
    }

    [Fact]
    public void SavesAndLoadsRunOneAtATimeInOrderWithTheirResults()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            SaveSystem saves = SaveSystem.Instance;
            var log = new List<string>();
            // A repeated icon state is dropped only when it immediately follows the same entry.
            // That is why "icon True" appears again after "saved a.bin Ok".
            saves.ShowHideSaveIconEvent += show => { if (log.Count == 0 || log[log.Count - 1] != "icon " + show) log.Add("icon " + show); };
            string good = Path.Combine(game.Root, "a.bin"), empty = Path.Combine(game.Root, "empty.bin");
            // A zero-byte file is reported as ErrorFileDoesNotExist, the same result as a file
            // that is absent.
            File.WriteAllBytes(empty, new byte[0]);
            saves.SaveToFile(good, new byte[] { 5 }, false, 0, false, false, (job, r) => log.Add("saved " + Path.GetFileName(job.filename) + " " + r));
            // The "no" folder is never created, so this save fails with ErrorUnknown.
            saves.SaveToFile(Path.Combine(game.Root, "no", "b.bin"), new byte[] { 6 }, false, 0, false, false, (job, r) => log.Add("saved b.bin " + r));
            SteamGameRun.Frames(1);
            Assert.Equal(SaveSystem.State.ShowingIcon, saves.SaveState);
            // One frame later the icon is showing and nothing has been written yet: saves wait
            // while the icon state is active.
            Assert.False(File.Exists(good));
            SteamGameRun.Until(() => log.Count == 5);
            // Each save turns the icon on before its result, and the icon goes off only after the
            // last job, giving five entries in total.
            Assert.Equal(new[] { "icon True", "saved a.bin Ok", "icon True", "saved b.bin ErrorUnknown", "icon False" }, log);

            var loads = new List<string>();
            foreach (string file in new[] { good, empty, Path.Combine(game.Root, "none.bin") })
                saves.LoadFromFile(file, null, 0, false, (job, r) => loads.Add(Path.GetFileName(job.filename) + " " + r));
            SteamGameRun.Frames(1);
            // Loads are not completed in the frame they are queued either.
            Assert.Empty(loads);
            SteamGameRun.Until(() => loads.Count == 3);
            // The results come back in queue order, one per file.
            Assert.Equal(new[] { "a.bin Ok", "empty.bin ErrorFileDoesNotExist", "none.bin ErrorFileDoesNotExist" }, loads);
        }
    }

    [Fact]
    public void FailedSaveKeepsTheOldFileWhichAStreamReadInChunksLoadsWhole()
    {
        using (SteamGameRun game = new SteamGameRun())
        {
            string path = Path.Combine(game.Root, "profile.bin");
            BaseUserInfo user = new BaseUserInfo();
            user.optionsInfo.MusicVolume = 0.25f;
            // The default serializer writes the first good copy, with a music volume of 0.25.
            Assert.True(new BinarySerializer().SaveToFile(user, path));
            byte[] good = File.ReadAllBytes(path);
            user.optionsInfo.MusicVolume = 0.75f;
            // The serializer built with 16 reports failure, and the file on disk still holds the
            // earlier bytes.
            Assert.False(new BinarySerializer(16).SaveToFile(user, path));
            Assert.Equal(good, File.ReadAllBytes(path));

            BaseUserInfo copy = new BaseUserInfo();
            // Reads return at most 8 bytes each, so LoadFromStream must keep reading until it has
            // the whole profile. A single Read would leave it with a fragment.
            Assert.True(BinaryDeserializer.LoadFromStream(copy, new ChunkedStream(good)));
            Assert.Equal(0.25f, copy.optionsInfo.MusicVolume);
        }
    }

    /// <summary>Hands out at most 8 bytes per Read, as a pipe or socket may.</summary>
    private sealed class ChunkedStream : MemoryStream
    {
        public ChunkedStream(byte[] bytes) : base(bytes) { }
        /// <summary>
        /// The count is clamped before the base read; for example, a request for 100 bytes gets 8.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 8)); }
    }
}
