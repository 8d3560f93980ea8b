// Stand-in of the game's server: clans, their chat, roles, tickets and the clan match.
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Clans
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
