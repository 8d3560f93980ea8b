// Stand-in of the game's server: the game center (/v1/*): sign-up, login tokens, recovery, e-mail and Telegram links, payments.
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class GameCenter
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
