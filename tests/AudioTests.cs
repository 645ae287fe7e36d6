using System;
using System.IO;
using System.Linq;
using Shared;
using Shared.Audio;
using UnityEngine;
using Xunit;

public class AudioTests
{
    /// <summary>
    /// Frame step in seconds for the sound tests; the music tests step by 0.1 s, so their fade
    /// checks land on whole tenths.
    /// </summary>
    private const float Dt = 0.02f;

    private static AudioClip Clip(string name, float seconds)
    {
        // One channel at 1000 samples per second makes the sample count the length in
        // milliseconds: 0.5 s gives 500 samples.
        return AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);
    }

    private static SFXEvent Event(string name, AudioClip clip, float volume = 1f, float pitch = 1f)
    {
        // The event holds a single clip. Its soundVol is later multiplied by the SFX volume 0.5,
        // and its pitch by the manager's PitchFactor.
        return new SFXEvent { name = name, sounds = { clip }, soundVol = volume, pitch = pitch };
    }

    /// <summary>An empty scene and the game start's setup info: SFX volume 0.5, music 0.8.</summary>
    private static void NewGame()
    {
        // Clears the scene and clock left by the previous test.
        PlayerLoop.Reset();
        var setup = new BaseGameSetupInfo();
        setup.userInfo = new BaseUserInfo();
        setup.userInfo.optionsInfo.SFXVolume = 0.5f;
        setup.userInfo.optionsInfo.MusicVolume = 0.8f;
    }

    /// <summary>A scene's SFXManager with its events, after its Start.</summary>
    private static SFXManager StartSfx(int poolSize, params SFXEvent[] events)
    {
        NewGame();
        var manager = new GameObject("SFX Manager").AddComponent<SFXManager>();
        // Pool size and events have to be set before the first frame, since that frame runs the
        // manager's Start; after it the pooled SFXItems are found among the manager's children.
        manager.poolSize = poolSize;
        manager.sfxEvents.AddRange(events);
        PlayerLoop.Frame(Dt);
        return manager;
    }

    private static AudioSource[] Playing(SFXManager manager)
    {
        // Includes inactive children, because freed pool items are deactivated, and keeps only
        // sources still playing.
        return manager.GetComponentsInChildren<AudioSource>(true).Where(s => s.isPlaying).ToArray();
    }

    [Fact]
    public void TriggeredEventPlaysFollowsItsObjectAndIsFreedWithOneCallback()
    {
        AudioClip boom = Clip("boom", 0.5f);
        SFXManager manager = StartSfx(4, Event("Boom", boom, 0.8f, 1.5f));
        var car = new GameObject("Car");
        car.transform.position = new Vector3(1, 2, 3);

        int calls = 0;
        SFXItem item = manager.TriggerSFXEvent("Boom", car.transform, car);
        // The callback is set after the trigger, and the count of 1 below shows it still fires
        // when the sound ends.
        item.SoundFinishedCallback = i => calls++;
        Assert.True(item.Source.isPlaying);
        Assert.Same(boom, item.Source.clip);
        // Event volume 0.8 times SFX volume 0.5 gives 0.4, while the pitch keeps the event's 1.5.
        Assert.Equal(0.4f, item.Source.volume, 4);
        Assert.Equal(1.5f, item.Source.pitch, 4);

        car.transform.position = new Vector3(5, 0, 0);
        // One frame is enough for the item to move to the followed transform's new position.
        PlayerLoop.Frame(Dt);
        Assert.Equal(new Vector3(5, 0, 0), item.transform.position);

        // 0.5 s of clip at pitch 1.5 lasts a third of a second.
        PlayerLoop.Run(0.4f, Dt);
        Assert.False(item.gameObject.activeSelf);
        // The extra 0.2 s shows the callback does not fire again once the item is freed.
        PlayerLoop.Run(0.2f, Dt);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void UnknownEventWarnsAndRateLimitCountsPerClipInItsWindow()
    {
        AudioClip boom = Clip("boom", 1f), beep = Clip("beep", 1f);
        SFXManager manager = StartSfx(10, Event("Boom", boom), Event("Beep", beep));
        manager.customRestrictions = new[] { new SFXManager.SoundTimeRestrictions { sound = beep, maxInstances = 1, time = 0.5f } };

        // The warning goes to the console, so it is captured, and the original writer is restored
        // in finally even if the assertion fails.
        TextWriter console = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try
        {
            Assert.Null(manager.TriggerSFXEvent("Nope", Vector3.zero));
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("[Sound] Unable to find an SFX event with name [Nope]", captured.ToString());
        Assert.Empty(Playing(manager));

        // Boom falls under the default restriction: two pass and a third in the same window gives
        // null. Beep's own restriction allows one per 0.5 s, so three sources play: two Booms and
        // one Beep.
        Assert.NotNull(manager.TriggerSFXEvent("Boom", Vector3.zero));
        Assert.NotNull(manager.TriggerSFXEvent("Boom", Vector3.zero));
        Assert.Null(manager.TriggerSFXEvent("Boom", Vector3.zero));
        Assert.NotNull(manager.TriggerSFXEvent("Beep", Vector3.zero));
        Assert.Null(manager.TriggerSFXEvent("Beep", Vector3.zero));
        Assert.Equal(3, Playing(manager).Length);

        // Past the default 0.25 s window, inside the 0.5 s one of the clip's own restriction.
        PlayerLoop.Run(0.3f, Dt);
        Assert.NotNull(manager.TriggerSFXEvent("Boom", Vector3.zero));
        Assert.Null(manager.TriggerSFXEvent("Beep", Vector3.zero));
    }

    [Fact]
    public void FreedItemIsReusedFromTheClipStartWithoutItsOldCallback()
    {
        SFXManager manager = StartSfx(2, Event("Long", Clip("long", 1f)), Event("Other", Clip("other", 0.5f)));
        var car = new GameObject("Car");
        int calls = 0;
        SFXItem first = manager.TriggerSFXEvent("Long", Vector3.zero, car);
        first.SoundFinishedCallback = i => calls++;
        Assert.NotNull(manager.TriggerSFXEvent("Long", Vector3.zero));
        // Both pool items now play Long, so Other gets null from an exhausted pool, not from a
        // rate limit, since its clip differs.
        Assert.Null(manager.TriggerSFXEvent("Other", Vector3.zero));

        // The followed object going away ends its sound early and frees the item.
        PlayerLoop.Run(0.2f, Dt);
        // The second Long item still has most of its 1 s clip left, so the first item is the only
        // free one and must be the one reused below.
        car.SetActive(false);
        PlayerLoop.Frame(Dt);
        Assert.False(first.gameObject.activeSelf);
        Assert.Equal(1, calls);

        SFXItem reused = manager.TriggerSFXEvent("Other", Vector3.zero);
        Assert.Same(first, reused);
        // Reuse starts the new clip from 0 rather than from the old item's position.
        Assert.Equal(0f, reused.Source.time);
        PlayerLoop.Run(0.6f, Dt);
        Assert.False(reused.gameObject.activeSelf);
        // Other's 0.5 s clip has ended, yet calls stays 1, so the callback from the first use was
        // cleared when the item was freed.
        Assert.Equal(1, calls);
    }

    [Fact]
    public void PitchFactorScalesPlayingAndLaterItemsFromTheirEventPitch()
    {
        SFXManager manager = StartSfx(4, Event("Boom", Clip("boom", 1f), pitch: 1.5f), Event("Beep", Clip("beep", 1f), pitch: 0.8f));
        SFXItem boom = manager.TriggerSFXEvent("Boom", Vector3.zero);
        manager.PitchFactor = 0.5f;
        // The factor multiplies the event's pitch, 1.5 × 0.5 = 0.75, and an item triggered
        // afterwards gets it too: 0.8 × 0.5 = 0.4.
        Assert.Equal(0.75f, boom.Source.pitch, 4);
        SFXItem beep = manager.TriggerSFXEvent("Beep", Vector3.zero);
        Assert.Equal(0.4f, beep.Source.pitch, 4);

        manager.PitchFactor = 2f;
        // The new factor is applied to each event's own pitch, not to the current one: 1.5 × 2 =
        // 3, not 0.75 × 2 = 1.5.
        Assert.Equal(3f, boom.Source.pitch, 4);
        Assert.Equal(1.6f, beep.Source.pitch, 4);
    }

    [Fact]
    public void ShorterPlaySoundKeepsTheMixerGroupSetOnTheItems()
    {
        SFXManager manager = StartSfx(2);
        var group = new UnityEngine.Audio.AudioMixerGroup();
        // Includes inactive items, so every pooled item, free or not, gets the group.
        foreach (SFXItem pooled in manager.GetComponentsInChildren<SFXItem>(true))
            pooled.OutputMixerGroup = group;

        // This PlaySound overload takes no mixer group, and the group already set on the item has
        // to survive it.
        SFXItem item = manager.PlaySound("door", Clip("door", 0.5f), 1f, Vector3.zero);
        Assert.Same(group, item.Source.outputAudioMixerGroup);
    }

    [Fact]
    public void SFXPlaySoundPlaysOnceUntilReset()
    {
        AudioClip door = Clip("door", 0.1f);
        SFXManager manager = StartSfx(4);
        var player = new GameObject("Door").AddComponent<SFXPlaySound>();
        player.clip = door;
        player.volume = 0.6f;

        // The player is added after the manager's Start and plays on its own first frame, at
        // volume 0.6 × 0.5 = 0.3.
        PlayerLoop.Frame(Dt);
        AudioSource source = Assert.Single(Playing(manager));
        Assert.Same(door, source.clip);
        Assert.Equal(0.3f, source.volume, 4);
        // A second frame starts no second copy.
        PlayerLoop.Frame(Dt);
        Assert.Single(Playing(manager));
        // The 0.1 s clip has long ended after 0.5 s.
        PlayerLoop.Run(0.5f, Dt);
        Assert.Empty(Playing(manager));

        // Reset re-arms the player, so the next frame plays the clip again.
        player.Reset();
        PlayerLoop.Frame(Dt);
        Assert.Single(Playing(manager));
    }

    [Fact]
    public void LoopedSoundsAttachPauseWithTheGameAndResume()
    {
        // A pool of one item is enough here, since the Engine sound ends up on the car's own
        // AudioSource rather than a pooled one.
        SFXManager manager = StartSfx(1);
        manager.loopedSounds.Add(new SFXLoopedSoundInfo { name = "Engine", sounds = { Clip("engine", 1f) }, soundVol = 0.6f, pitch = 0.9f });
        manager.loopedSounds.Add(new SFXLoopedSoundInfo { name = "Wind", sounds = { Clip("wind", 1f) }, pauseWithGame = false });
        var car = new GameObject("Car");
        var player = car.AddComponent<SFXLoopedSoundPlayer>();
        player.loopedSoundName = "Engine";
        SFXLoopedSound wind = manager.CreateLoopedSound("Wind", new GameObject("Sky"));
        SFXLoopedSound horn = manager.CreateLoopedSound("Engine", new GameObject("Horn"));
        // Horn is stopped, not paused, so the resume below must leave it silent.
        horn.Stop();

        // After these frames the player has disabled itself and attached Engine to the car.
        PlayerLoop.Run(1.5f, Dt);
        SFXLoopedSound engine = manager.FindAttachedLoopedSound(car);
        Assert.False(player.enabled);
        Assert.Same(car.GetComponent<AudioSource>(), engine.Source);
        Assert.True(engine.IsPlaying);
        Assert.True(engine.Source.loop);
        // Volume 0.6 × 0.5 SFX volume = 0.3, and the pitch of 0.9 passes through unchanged.
        Assert.Equal(0.3f, engine.Source.volume, 4);
        Assert.Equal(0.9f, engine.Source.pitch, 4);

        manager.PauseLoopedSounds();
        float pausedAt = engine.Source.time;
        PlayerLoop.Run(0.5f, Dt);
        Assert.False(engine.IsPlaying);
        Assert.Equal(pausedAt, engine.Source.time);
        // Wind has pauseWithGame off, so pausing leaves it playing.
        Assert.True(wind.IsPlaying);

        manager.ResumeLoopedSounds();
        Assert.True(engine.IsPlaying);
        // Resume continues from the paused time instead of restarting the clip.
        Assert.Equal(pausedAt, engine.Source.time);
        Assert.False(horn.IsPlaying);
    }

    [Fact]
    public void LoopedSoundDestroyedWhilePausedLeavesTheOthersToResume()
    {
        SFXManager manager = StartSfx(1);
        manager.loopedSounds.Add(new SFXLoopedSoundInfo { name = "Engine", sounds = { Clip("engine", 1f) } });
        SFXLoopedSound kept = manager.CreateLoopedSound("Engine", new GameObject("Car"));
        SFXLoopedSound gone = manager.CreateLoopedSound("Engine", new GameObject("Rival"));

        manager.PauseLoopedSounds();
        // Destroying one paused sound between pause and resume must not stop the resume from
        // reaching the rest.
        manager.DestroySFXLoopedSound(gone);
        manager.ResumeLoopedSounds();
        Assert.True(kept.IsPlaying);
    }

    private static MusicManager.MusicThemeInfo Theme(string name, float volume)
    {
        // Clips of 30 s outlast every test, so no theme ends on its own.
        return new MusicManager.MusicThemeInfo { clip = Clip(name, 30f), volume = volume };
    }

    /// <summary>The manager the game start creates (music volume 0.8), with the scene's themes; fades back over 4 s.</summary>
    private static MusicManager StartMusic(out AudioSource main, out AudioSource cinematic)
    {
        NewGame();
        MusicManager music = MusicManager.Create();
        music.menuMusic = Theme("menu", 0.5f);
        music.gameMusic = new[] { Theme("chapter0", 0.5f), Theme("chapter1", 0.25f) };
        music.cinematicsMusic = new[] { Theme("cutscene", 1f) };
        music.cinematicFadeTime = 4f;
        PlayerLoop.Frame(Dt);
        // Relies on the main source being the first AudioSource child and the cinematic one the
        // second.
        AudioSource[] sources = music.GetComponentsInChildren<AudioSource>();
        main = sources[0];
        cinematic = sources[1];
        return music;
    }

    [Fact]
    public void GameThemePlaysAndCutsceneCrossFadesThereAndBack()
    {
        MusicManager music = StartMusic(out AudioSource main, out AudioSource cinematic);
        music.PlayGameTheme(1);
        Assert.Equal("chapter1", main.clip.name);
        Assert.True(main.isPlaying);
        // Theme volume 0.25 × music volume 0.8 = 0.2.
        Assert.Equal(0.2f, main.volume, 4);

        music.StartCutscene(2f);
        PlayerLoop.Run(1f, 0.1f);
        // Halfway through the 2 s cross-fade: main is at half of 0.2, and cinematic at half of 1 ×
        // 0.8.
        Assert.Equal(0.1f, main.volume, 3);
        Assert.Equal(0.4f, cinematic.volume, 3);
        PlayerLoop.Run(1.1f, 0.1f);
        // Main is paused, not stopped, so its time stays past the 1 s mark after playing for 2 s.
        Assert.False(main.isPlaying);
        Assert.True(main.time > 1f);
        Assert.True(cinematic.isPlaying);
        Assert.Equal(0.8f, cinematic.volume, 4);

        // The way back takes cinematicFadeTime (4 s) and resumes the theme where it was paused.
        float pausedAt = main.time;
        music.StopCutscene();
        Assert.True(main.isPlaying);
        // main.time is read just before StopCutscene and no frame runs in between, so the two
        // match exactly.
        Assert.Equal(pausedAt, main.time);
        PlayerLoop.Run(2f, 0.1f);
        // Halfway through the 4 s fade back gives the same midpoints as halfway through the 2 s
        // fade out.
        Assert.Equal(0.1f, main.volume, 3);
        Assert.Equal(0.4f, cinematic.volume, 3);
        PlayerLoop.Run(2.1f, 0.1f);
        Assert.Equal(0.2f, main.volume, 4);
        Assert.True(main.isPlaying);
        Assert.False(cinematic.isPlaying);
        // Cinematic is stopped rather than paused, so its time resets to 0.
        Assert.Equal(0f, cinematic.time);
    }

    [Fact]
    public void CutsceneFromMenuThemeFadesFromAndBackToItsVolume()
    {
        MusicManager music = StartMusic(out AudioSource main, out AudioSource cinematic);
        music.PlayMenuTheme();
        Assert.Equal("menu", main.clip.name);
        // Menu volume 0.5 × 0.8 = 0.4.
        Assert.Equal(0.4f, main.volume, 4);

        // No fade time given: cinematicFadeTime.
        music.StartCutscene(0f);
        PlayerLoop.Run(1f, 0.1f);
        // One second into a 4 s fade: main is at 0.4 × 3/4 = 0.3, and cinematic at 0.8 × 1/4 =
        // 0.2.
        Assert.Equal(0.3f, main.volume, 3);
        Assert.Equal(0.2f, cinematic.volume, 3);
        PlayerLoop.Run(3.1f, 0.1f);
        Assert.False(main.isPlaying);

        music.StopCutscene();
        PlayerLoop.Run(4.1f, 0.1f);
        // The fade returns to the menu theme's 0.4, the volume the cutscene started from.
        Assert.Equal(0.4f, main.volume, 4);
        Assert.False(cinematic.isPlaying);
    }

    [Fact]
    public void PauseResumeVolumeAndUnknownChapter()
    {
        MusicManager music = StartMusic(out AudioSource main, out AudioSource cinematic);
        music.PlayGameTheme(0);
        // Only chapters 0 and 1 exist, and asking for 5 leaves chapter0 playing.
        music.PlayGameTheme(5);
        Assert.Equal("chapter0", main.clip.name);
        Assert.True(main.isPlaying);

        PlayerLoop.Run(0.5f, 0.1f);
        music.PauseMusic();
        float pausedAt = main.time;
        PlayerLoop.Run(0.5f, 0.1f);
        Assert.True(music.Paused);
        Assert.False(main.isPlaying);
        // The paused source's time does not move while the clock runs.
        Assert.Equal(pausedAt, main.time);
        music.ResumeMusic();
        PlayerLoop.Run(0.5f, 0.1f);
        Assert.False(music.Paused);
        // After resume, the source advances with the clock again, 0.5 s further than where it
        // paused.
        Assert.Equal(pausedAt + 0.5f, main.time, 3);

        music.Volume = 0.3f;
        // Both sources take the value as it is, without chapter0's 0.5 theme volume.
        Assert.Equal(0.3f, main.volume);
        Assert.Equal(0.3f, cinematic.volume);
    }

    [Fact]
    public void ResumeAfterAVolumeChangeRestartsOnlyTheThemeThatWasPlaying()
    {
        MusicManager music = StartMusic(out AudioSource main, out AudioSource cinematic);
        music.PlayGameTheme(0);
        music.StartCutscene(1f);
        // 1.5 s outlasts the 1 s fade, so the cutscene theme plays alone and main is paused.
        PlayerLoop.Run(1.5f, 0.1f);

        // In the cutscene the game theme stays paused; after it the cutscene theme stays stopped.
        music.PauseMusic();
        music.Volume = 0.5f;
        music.ResumeMusic();
        Assert.True(cinematic.isPlaying);
        Assert.False(main.isPlaying);

        music.StopCutscene();
        // 4.5 s outlasts the 4 s fade back, so main plays again and cinematic is stopped.
        PlayerLoop.Run(4.5f, 0.1f);
        music.PauseMusic();
        music.Volume = 0.5f;
        music.ResumeMusic();
        Assert.True(main.isPlaying);
        Assert.False(cinematic.isPlaying);
    }
}
