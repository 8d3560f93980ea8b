// Stand-in of the game's server: the match rooms, which run the game's own GameLogic.
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Rooms
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
