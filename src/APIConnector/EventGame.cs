/*
 * Describes one timed event: its show, start and finish dates, an optional leaderboard with prizes
 * and best entries, and the match it is played on. All event records are kept in the shared static
 * Manager.data list.
 */
using System;
using System.Collections.Generic;
using APIConnector;
using GCS.Common;
using Newtonsoft.Json.Linq;

namespace APIConnector
{
    public class EventGame : SegmentedEntity
    {
        /// <summary>
        /// Hides the base table_name with this class's own value.
        /// </summary>
        internal new static string table_name = "event_games";

        [DbName(true)] public int id;

        [DbName] public DateTime showDate;

        [DbName] public DateTime startDate;

        [DbName] public DateTime finishDate;

        [DbName] public bool haveleaderBoard;

        [DbName] public MyList<int> prizes;

        [DbName] public MyList<string> bests;

        [DbName] public bool leaderboardClosed;
        public JToken parms;

        [DbName] public string description;
        
        [DbName] public int matchId;

        [DbName] public string leaderBoardName;

        public Match match;


        public class Manager
        {
            public static List<EventGame> data;
        }
    }
}
