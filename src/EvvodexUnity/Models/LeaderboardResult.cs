using System.Collections.Generic;

namespace EvvodexUnity.Models
{
    /// <summary>
    /// A page of a leaderboard
    /// </summary>
    public class LeaderboardResult
    {
        public List<LeaderboardItem> items;
    }
}
