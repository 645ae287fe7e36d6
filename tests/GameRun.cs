using System;
using System.IO;
using System.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Runs the game as example/Program.cs does (the first scene's GameObject with GameStarter, then
/// the player loop), with the profile folder (XDG_CONFIG_HOME) and the Steam cloud folder
/// (STEAM_CLOUD_DIR) in a fresh temp folder that Dispose deletes.
/// </summary>
internal sealed class GameRun : IDisposable
{
    public readonly string Root;
    private readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string oldCloud = Environment.GetEnvironmentVariable("STEAM_CLOUD_DIR");

    public GameRun()
    {
        Root = Path.Combine(Path.GetTempPath(), "gamerun-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("STEAM_CLOUD_DIR", Path.Combine(Root, "cloud"));
        Start();
    }

    public string CloudFile(string name) { return Path.Combine(Root, "cloud", name); }

    /// <summary>A new run of the game: empty scene, Steam as in a new process, until the profile is loaded and the initial screen asked for.</summary>
    public void Start()
    {
        PlayerLoop.Reset();
        SteamHost.Reset();
        new GameObject("Game Starter").AddComponent<GameStarter>().localizationFile =
            new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization.csv")));
        Until(() => SceneManager.GetActiveScene().name == "loading");
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            PlayerLoop.Frame(1f / 60f);
    }

    /// <summary>Frames until done (disk reads and writes finish on worker threads); fails after 5 s.</summary>
    public static void Until(Func<bool> done)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(5);
        while (!done())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The game never got there.");
            PlayerLoop.Frame(1f / 60f);
            Thread.Sleep(1);
        }
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        SteamHost.Reset();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        Environment.SetEnvironmentVariable("STEAM_CLOUD_DIR", oldCloud);
        Directory.Delete(Root, true);
    }
}
