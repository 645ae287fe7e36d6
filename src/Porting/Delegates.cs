namespace Porting
{
    //--------------------------------
    //Leaderboards
    //--------------------------------
    public delegate void LeaderboardRequestDelegate(LeaderboardInfo info);
}
