// Stand-in of the game's server: the general api: login, init data, remote settings, server time, notices and the profile.
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class General
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
