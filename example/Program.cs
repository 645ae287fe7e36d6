// The host's part that Unity plays for the game: it creates the first scene (one GameObject with
// GameStarter), runs the engine stand-in's player loop, then quits.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public const float FrameTime = 1f / 60f;

    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "level")
            return Level.Run(args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 10f);

        float seconds = args.Length > 0 ? float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 3f;

        GameObject first = new GameObject("Game Starter");
        GameStarter starter = first.AddComponent<GameStarter>();
        starter.localizationFile = new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization.csv")));

        PlayerLoop.Run(seconds, FrameTime);
        Console.WriteLine("Active scene after " + seconds + " s: " + SceneManager.GetActiveScene().name);

        PlayerLoop.Quit();

        string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GameConstants.GameName, "logs.txt");
        Console.WriteLine("--- " + logFile);
        foreach (string line in File.ReadAllLines(logFile))
            Console.WriteLine(line);
        return 0;
    }
}
