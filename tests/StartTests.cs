/*
 * Checks game startup and level flow. StartGame builds the first scene's GameStarter with the
 * localization csv and runs frames at 60 per second. One test checks which managers exist after
 * one frame and which after half a second more, when the loading scene is active with the menus
 * queued. The other calls BaseGameSetupInfo's flow methods directly and captures the command-line
 * log line.
 */
using System;
using System.IO;
using Shared;
using Shared.Audio;
using Shared.IO;
using Shared.Menus;
using Shared.MultiThread;
using Shared.Networking;
using Shared.Render;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class StartTests
{
    /// <summary>The first scene as the host makes it: one GameObject holding GameStarter.</summary>
    internal static void StartGame(float seconds)
    {
        PlayerLoop.Reset();
        GameStarter starter = new GameObject("Game Starter").AddComponent<GameStarter>();
        // The localization text is assigned before any frame runs, so it is in place for the
        // starter's first update.
        starter.localizationFile = new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization.csv")));
        PlayerLoop.Run(seconds, 1f / 60f);
    }

    [Fact]
    public void StartCreatesTheGameAndAsksForTheInitialScreen()
    {
        // A single 1/60 s frame is enough for the setup info and the core managers below.
        StartGame(1f / 60f);

        BaseGameSetupInfo setup = BaseGameSetupInfo.BaseInst;
        Assert.NotNull(setup);
        Assert.NotNull(setup.userInfo);
        Assert.NotNull(setup.userInfo.optionsInfo);
        Assert.NotNull(setup.userInfo.BaseUserStats);
        Assert.True(SteamAppManager.Instance);
        Assert.True(GenericUserManager.Instance);
        Assert.Equal(setup.DefaultInputType, GenericUserManager.Instance.DefaultInputType);
        Assert.True(NetworkManager.Instance);
        Assert.True(LocalizationManager.Instance);
        Assert.Equal(setup.userInfo.optionsInfo.Language, LocalizationManager.Instance.Language);
        Assert.True(FadeEffect.Instance);
        Assert.True(MultithreadTaskManager.Instance);

        // After another half second the save system and audio managers exist. The active scene is
        // "loading", with the menus as the level to load and the initial screen requested.
        PlayerLoop.Run(0.5f, 1f / 60f);
        Assert.True(SaveSystem.Instance);
        Assert.Equal("loading", SceneManager.GetActiveScene().name);
        Assert.True(MusicManager.Instance);
        Assert.True(ObjectTracker.GetObject<SFXManager>());
        Assert.Equal(GameConstants.MenusScene, setup.levelToLoad);
        Assert.True(setup.goToInitialScreen);
        PlayerLoop.Quit();
    }

    [Fact]
    public void GameFlowAsksForTheLoadingSceneWithTheLevelToLoad()
    {
        PlayerLoop.Reset();
        var setup = new BaseGameSetupInfo();
        // The setup is built and filled with defaults directly, with no GameStarter.
        setup.GenerateDefaultInfo();

        setup.LoadNextLevel();
        PlayerLoop.Frame(0.02f);
        Assert.Equal("loading", SceneManager.GetActiveScene().name);
        Assert.Equal("test", setup.levelToLoad);
        Assert.False(setup.goToInitialScreen);

        // The flag is set just before LoadMenus, which must clear it while leaving
        // goToInitialScreen false.
        setup.wantsToGoToControllerDisconnectedScreen = true;
        setup.LoadMenus();
        Assert.Equal(GameConstants.MenusScene, setup.levelToLoad);
        Assert.False(setup.goToInitialScreen);
        Assert.False(setup.wantsToGoToControllerDisconnectedScreen);

        setup.GoToInitialScreen();
        Assert.True(setup.goToInitialScreen);
        // GoToInitialScreen also puts the menus scene into the active scene names.
        Assert.Contains(GameConstants.MenusScene, AutogenListActiveScenes.sceneNames);

        var console = new StringWriter();
        TextWriter saved = Console.Out;
        // Console output is captured to check the log line. The finally block restores the old
        // writer even if the call throws.
        Console.SetOut(console);
        try
        {
            setup.ConsumeCommandLineArguments();
        }
        finally
        {
            Console.SetOut(saved);
        }
        Assert.Contains("[Steam] The command line is: " + Environment.CommandLine, console.ToString());
    }
}
