// Stand-in of the game's server: matchmaking, event games and friendly matches.
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Matches
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
