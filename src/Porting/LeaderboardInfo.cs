namespace Porting
{
    /// <summary>
    /// What a leaderboard request gives back.
    /// </summary>
    public class LeaderboardInfo
    {
    }
}
