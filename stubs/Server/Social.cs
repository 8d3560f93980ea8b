// Stand-in of the game's server: friends, the inbox and news, the league and the leaderboards.
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Social
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
