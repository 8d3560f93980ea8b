/*
 * Builds a match profile from a basic one by a JSON copy, then adds seat, local and computer
 * flags. Seats run 0 to 3, and teammates sit two apart.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace APIConnector
{
    public class GamePlayUserProfile : BasicUserProfile
    {
        public int teamIndex;
        public bool local;
        public bool cpu;
        public Dictionary<BuyableItem.BuyableItemType, int> clanBadgeItems;

        public override string ToString()
        {
            return "[GamePlayUserProfile]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public int GetTeamMateIndex()
        {
            // Opposite seat at a table of four: seat 1 gives 3, and seat 3 wraps to 1.
            return (teamIndex + 2) % 4;
        }

        public static GamePlayUserProfile CreateFromProfile(BasicUserProfile profile, int teamIndex, bool isCpu = false, bool isLocalTeam = false)
        {
            // Serializing and then deserializing creates a new object, so the caller's profile is
            // left unchanged.
            GamePlayUserProfile newProfile = JsonConvert.DeserializeObject<GamePlayUserProfile>(JsonConvert.SerializeObject(profile));

            newProfile.teamIndex = teamIndex;
            newProfile.cpu = isCpu;
            newProfile.local = isLocalTeam;

            return newProfile;
        }
    }
}
