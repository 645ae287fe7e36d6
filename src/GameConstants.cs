/// <summary>
/// Names the game uses in more than one place: the folder of the log file and the profile, part
/// of the lobby name, and the menu scene from AutogenListActiveScenes.
/// </summary>
public static class GameConstants
{
    public const string GameName = "RacingGame";
    public const string MenusScene = "menu";
}
