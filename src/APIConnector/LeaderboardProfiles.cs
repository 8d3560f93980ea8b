namespace APIConnector
{
    /// <summary>
    /// A player's row of a leaderboard
    /// </summary>
    public class LeaderboardUserProfile : BasicUserProfile
    {
        public long rank;
        public long score;
    }

    /// <summary>
    /// A clan's row of the clans leaderboard
    /// </summary>
    public class LeaderboardClanProfile
    {
        public Clan clan;
        public long rank;
        public long score;
    }
}
