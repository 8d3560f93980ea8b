/*
 * Builds the game's NetworkMatch either from a backend match or from an existing NetworkMatch. It
 * fills participants, marks the local player and, for backend matches, finds bot teams. Connect
 * then creates a BRTNetworkHandler for this match and initializes it.
 */
using System;
using System.Collections.Generic;

using GCS.Common;
using Backtory.Core.Public;
using APIConnector;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SimpleJSON;
using UnityEngine;

namespace BacktoryAPIConnector
{
	public class BacktoryNetworkMatch : NetworkMatch
	{
		public BacktoryMatch _backtoryMatch;

		public string brtAccessToken = string.Empty;
		public bool brtMode;
		public List<int> botTeams;

		/// <summary>
		/// ExtraMessage is either an object with brtMode and participants, or a bare participant
		/// array; SimpleJSON is used only to tell the two apart. If parsing throws, the error is
		/// logged and participants stays an empty list.
		/// </summary>
		public void Init(BacktoryMatch backtoryMatch, APIConnector.MatchId matchId)
		{
			match = Catalog.Match.GetById(matchId);
			_backtoryMatch = backtoryMatch;
			
			botTeams = new List<int>();
			participants = new List<GamePlayUserProfile>();
			try
			{
				var serverMessage = JSON.Parse(backtoryMatch.ExtraMessage);
				if (serverMessage["brtMode"] != null)
				{
					var extraMessage =
						JsonConvert.DeserializeObject<Dictionary<string, object>>(backtoryMatch.ExtraMessage);
					brtMode = (bool) extraMessage["brtMode"];
					brtAccessToken = BacktoryUser.CurrentLoginData.AccessToken;
					participants = JsonConvert.DeserializeObject<List<GamePlayUserProfile>>(
						extraMessage["participants"].ToString()
					);
				}
				else
					participants = JsonConvert.DeserializeObject<List<GamePlayUserProfile>>(
						backtoryMatch.ExtraMessage
					);
			}
			catch (Exception e)
			{
				Debug.LogError(e);
			}

			// Participants named in the message but absent from the match's own participant list
			// are counted as bots. For example, if four are listed and three are in the match, the
			// missing one's teamIndex goes into botTeams. The check runs only when the counts
			// differ.
			if (participants.Count != backtoryMatch.MatchParticipants.Count)
			{
				var userids = new List<string>();
				foreach (var par in backtoryMatch.MatchParticipants)
					userids.Add(par.UserId);
				foreach (var userp in participants)
				{
					if (!userids.Contains(userp.userId))
						botTeams.Add(userp.teamIndex);
				}
			}

			// Only the first profile that matches the current user is marked local.
			foreach (var profile in participants)
			{
				if (profile.isCurrentProfile())
				{
					profile.local = true;
					break;
				}
			}
		}

		public void Connect(Action<Error, bool> onResult)
		{
			// The handler must be created with this match before Init is called on the instance.
			NetworkHandler.Create<BRTNetworkHandler>(this);
			NetworkHandler.instance.Init(onResult);
		}

		/// <summary>
		/// A JSON round trip copies the public state into the new type. It then forces BRT mode,
		/// clears bot teams and builds the access token from the user id and room id instead of the
		/// login data.
		/// </summary>
		public static BacktoryNetworkMatch FromGcsNetworkMatch(NetworkMatch nm)
		{
			var json = JToken.FromObject(nm);
			var bm = json.ToObject<BacktoryNetworkMatch>();
			bm.connectionMode = ConnectionMode.BRT;
			bm.botTeams = new List<int>();
			bm.brtMode = true;
			bm.brtAccessToken = UserProfile.instance.userId + ";" + nm.roomId;
			foreach (var profile in bm.participants)
			{
				if (profile.isCurrentProfile())
				{
					profile.local = true;
					break;
				}
			}

			return bm;
		}
	}
}
