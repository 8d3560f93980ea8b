// Stand-in of the game's server: the shop: items, coin packages and special offers, free coins, video ads, the wheel of fortune, the pro prize.
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Shop
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
