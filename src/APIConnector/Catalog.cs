/*
 * Holds the game's shop and match configuration: coin packages, prize tables, ad and clan limits,
 * match definitions, and priced tables for shapes, sigils, gems, their clan variants, chat
 * packages and dice. One shared copy is reached through the static instance property. That
 * property loads the catalog from Config on first read and writes it back through Config whenever
 * it is replaced. The nested PiecePart, ChatPackage and Die lookups read through that shared copy,
 * so they see whichever catalog was last assigned. The id-listing helpers return keys sorted by
 * each item's order field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GCS.Common;
using Newtonsoft.Json;

namespace APIConnector
{
    public class Catalog
    {
        public int version;
        public int referralPrize;
        
        public Dictionary<string, CoinPackage> coinPackages = null;

        /// <summary>
        /// Indexed by the integer value of FreePackage, so position 0 holds Instagram's prize and
        /// position 3 holds BecomePro's; see GetFreePackagePrize.
        /// </summary>
        public List<int> freePackages = null;
        
        public int videoAdPrize;
        public int videoAdDailyLimit;
        public int clanCreateCoins;
        public int clanTicketGenInMinutes;
        public int maxclanTicket;

        public Dictionary<MatchId, Match> matches = null;

        /// <summary>
        /// Maps a leaderboard rank to its prize; GetLeaderboardPrize gives 0 for a rank with no
        /// entry.
        /// </summary>
        public Dictionary<int, int> leaderboardPrizes = null;

        public WheelOfFortune wheelOfFortune;

        public PremiumWheelOfFortune premiumWheelOfFortune;
        
        public Dictionary<int, PiecePart> shapes = null;

        public Dictionary<int, PiecePart> sigils = null;

        public Dictionary<int, PiecePart> gems = null;

        public Dictionary<int, PiecePart> clanShapes = null;

        public Dictionary<int, PiecePart> clanSigils = null;
        
        public Dictionary<int, PiecePart> clanGems = null;
        
        public Dictionary<int, ChatPackage> chatPackages = null;

        public Dictionary<int,Die> dice = null;


        /// <summary>
        /// Casts the id to MatchId for the lookup. With no matches table at all, it returns an
        /// inactive placeholder (id -1, no entry fee or prize, 60-second pre-match, normal mode,
        /// map 0), whatever id was asked for. Otherwise it first adds that same placeholder under
        /// MatchId.offline if that key is missing, writing into the shared dictionary, so
        /// getMatch(-1) then succeeds. Any other id missing from the table throws
        /// KeyNotFoundException.
        /// </summary>
        public Match getMatch(int id)
        {
            if (matches == null)
            {
                return new Match
                {
                    id = -1,
                    active = false,
                    entry = 0,
                    prize = 0,
                    preMatchSeconds = 60,
                    gameMode = Match.GameMode.normal,
                    mapId = 0
                };
            }
            
            if (!matches.ContainsKey(MatchId.offline))
            {
                var m = new Match
                {
                    id = -1,
                    active = false,
                    entry = 0,
                    prize = 0,
                    preMatchSeconds = 60,
                    gameMode = Match.GameMode.normal,
                    mapId = 0
                };
                matches[MatchId.offline] = m;
            }
            
            return matches[(MatchId) id];
        }

        /// <summary>
        /// Picks the table for the given type, with unknown types falling back to shapes, and
        /// returns its ids by ascending PiecePart.order. List.Sort is not stable, so ids that share
        /// an order value may come out in either relative order. A null table for the chosen type
        /// throws.
        /// </summary>
        public List<int> GetPiecePartIds(PiecePartType type)
        {
            Dictionary<int, PiecePart> dct = shapes;
            
            switch (type)
            {
                case PiecePartType.ClanGem:
                    dct = clanGems;
                    break;
                case PiecePartType.ClanShape:
                    dct = clanShapes;
                    break;
                case PiecePartType.ClanSigil:
                    dct = clanSigils;
                    break;
                case PiecePartType.Sigil:
                    dct = sigils;
                    break;
                case PiecePartType.Gem:
                    dct = gems;
                    break;
                case PiecePartType.Shape:
                default:
                    dct = shapes;
                    break;
            }
            var res = new List<int>(dct.Keys);

            res.Sort((x, y) =>
            {
                if(dct[x].order > dct[y].order) return 1;
                if(dct[x].order < dct[y].order) return -1;
                return 0;
            });
            return res;
        }

        /// <summary>
        /// Same ordering over the dice table: orders {7:2, 3:1} give [3, 7].
        /// </summary>
        public List<int> GetDiceIds()
        {
            var res = new List<int>(dice.Keys);

            res.Sort((x, y) =>
            {
                if(dice[x].order > dice[y].order) return 1;
                if(dice[x].order < dice[y].order) return -1;
                return 0;
            });
            return res;
        }
        
        /// <summary>
        /// Chat packages have no order field, so their ids are sorted numerically.
        /// </summary>
        public List<int> GetChatPackIds()
        {
            var res = new List<int>(chatPackages.Keys);
            res.Sort();
            return res;
        }

        public int GetLeaderboardPrize(int rank)
        {
            if (leaderboardPrizes.ContainsKey(rank))
                return leaderboardPrizes[rank];
            else
                return 0;
        }

        /// <summary>
        /// The enum value is the list index. Telegram is 2, so with three entries it returns
        /// freePackages[2]. BecomePro is 3, so with the same list it returns 0.
        /// </summary>
        public int GetFreePackagePrize(FreePackage pack)
        {
            if ((int)pack < freePackages.Count)
                return freePackages[(int) pack];
            else
                return 0;
        }

         private static Catalog _instance;

        /// <summary>
        /// Fetched once on first read, passing a fresh empty Catalog to Config.GetPref as its
        /// second argument. The setter stores under nameof(Catalog), which is the same "Catalog"
        /// key the getter reads.
        /// </summary>
        public static Catalog instance
        {
            get
            {
                if (_instance == null)
                    _instance = Config.GetPref<Catalog>("Catalog", new Catalog());
                return _instance;
            }
            set
            {
                _instance = value;

                Config.SetPref(nameof(Catalog), _instance);
            }
        }
        
        /// <summary>
        /// Unlike the table fields, this list starts empty rather than null.
        /// </summary>
        public List<VideoAdProvider> videoAdProviders = new List<VideoAdProvider>();
        
        public class WheelOfFortune
        {
            public List<int> items;
            public int durationHours;

            /// <summary>
            /// Adds durationHours to the current ApiConnector.CurrentUtc, so 24 gives the same
            /// moment one day later. The result does not depend on when the wheel was last used.
            /// </summary>
            public DateTime getNextAvailableDate()
            {
                return ApiConnector.CurrentUtc.AddHours(durationHours);
            }
        }

        public class PremiumWheelOfFortune
        {
            public List<int> items;
            public string sku;
            public int toman;
            public int cents;
        }

        public enum FreePackage
        {
            Instagram,
            Twitter,
            Telegram,
            BecomePro
        }
        public class CoinPackage
        {
            public int amount;
            public int extra;
            public int toman;
            public int cents;
            public bool active;
            public string targetSKU;
            public DateTime? offerExpiration;
        }
        
        public class PiecePart
        {

            public int price;
            public int order;
            /// <summary>
            /// Resolves through the shared Catalog.instance rather than any particular Catalog
            /// object. It uses the same type-to-table mapping and shape fallback as
            /// GetPiecePartIds, and an id missing from that table throws KeyNotFoundException.
            /// </summary>
            public static PiecePart GetById(PiecePartType type, int id)
            {
                Dictionary<int, PiecePart> dct = null;
                switch (type)
                {
                    case PiecePartType.ClanGem:
                        dct = instance.clanGems;
                        break;
                    case PiecePartType.ClanShape:
                        dct = instance.clanShapes;
                        break;
                    case PiecePartType.ClanSigil:
                        dct = instance.clanSigils;
                        break;
                    case PiecePartType.Sigil:
                        dct = instance.sigils;
                        break;
                    case PiecePartType.Gem:
                        dct = instance.gems;
                        break;
                    case PiecePartType.Shape:
                    default:
                        dct = instance.shapes;
                        break;
                }
                return dct[id];
            }
        }

        public class ChatPackage
        {
            public int price;
            /// <summary>
            /// Reads Catalog.instance; a missing id throws KeyNotFoundException.
            /// </summary>
            public static ChatPackage GetById(int id)
            {
                return instance.chatPackages[id];
            }
        }

        public class Die
        {
            public int price;
            public int order;
            /// <summary>
            /// Reads the dice table of Catalog.instance; a missing id throws KeyNotFoundException.
            /// </summary>
            public static Die GetById(int id)
            {
                return instance.dice[id];
            }
        }

        /// <summary>
        /// Serializes every public field as indented JSON, for logging the loaded catalog.
        /// </summary>
        public override string ToString()
        {
            return "[Catalog]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
