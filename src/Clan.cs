/*
 * Holds a clan's state as public fields, with nested types for members, chat messages, roles and
 * pending join or ticket requests. Two static windows set how long requests stay valid, and the
 * nested request classes compare their stored times against them. Types with an int per badge item
 * type link the clan to buyable items.
 */
using System;
using System.Collections.Generic;
using APIConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class Clan
{
	public long id;
	public string name;
	public int level;
	public int minlevel;
	public int wins;
	public int loses;
	public string owner;
	public int MaxClanSize;
	public string description;
	public List<int> ownedClanShapes;
	public List<int> ownedClanGems;
	public List<int> ownedClanSigils;
	public Dictionary<BuyableItem.BuyableItemType, int> badge_items;
	public ClanAccessTypeEnum clantype;
	public List<ClanMember> membersVm;
	public List<ClanMessage> chats;
	public List<ClanMemberTicketRequest> ticketRequests;
	public List<ClanMemberJoinRequest> joinRequests;
	
	// after 3 hours it should expire
	public static TimeSpan TicketJoinRequestExpiryTime => new TimeSpan(3, 0, 0);
	
	/// <summary>
	/// One hour, a third of the ticket window; join requests lapse sooner.
	/// </summary>
	public static TimeSpan JoinRequestExpiryTime => new TimeSpan(1, 0, 0);

	public enum ClanAccessTypeEnum
	{
		Public,
		Private
	}
	public class ClanMemberTicketRequest
	{
		public string Token { get; set; }
		public string OwnerUserId { get; set; }
		public Dictionary<string, DateTime> Tickets { get; set; }
		public DateTime RequestDateTime { get; set; }

		public bool HasExpireRequest()
		{
			// True only strictly after the window ends: a request at 10:00 counts as expired at
			// 13:00:01 but not at exactly 13:00. DateTime.Now is local time, so RequestDateTime
			// must be local as well for this to hold.
			return DateTime.Now > RequestDateTime.Add(TicketJoinRequestExpiryTime);
		}
	}
	public class ClanMemberJoinRequest
	{
		public string UserId { get; set; }
		public DateTime RequestTime { get; set; }
		public string Username { get; set; }
		public UserProfile UserProfile { get; set; }
		
		public bool NotExpireRequest()
		{
			// This check has the opposite sense to HasExpireRequest: it is true while the request
			// is still live. At exactly one hour it is already false.
			return DateTime.Now < RequestTime.Add(JoinRequestExpiryTime);
		}
	}
	public class ClanMember
	{
		public string UserId { get; set; }
		public ClanRoleEnum UserRole { get; set; }
		public UserProfile UserProfile { get; set; }
		public int WeeklyWins { get; set; }
	}
	public class ClanMessage
	{
		public string OwnerUserId { get; set; }
		public ClanMessageTypeEnum MessageType { get; set; }
		public DateTime CreateTime { get; set; }
		public JToken Data { get; set; }
		public long ClanId { get; set; }
	}
	public enum ClanMessageTypeEnum
	{
		Text,
		JoinRequest,
		TicketRequest,
		/// <summary>
		/// The explicit 4 and 5 leave 3 unnamed. Text, JoinRequest and TicketRequest take 0 to 2.
		/// </summary>
		Server = 4,
		RevokeJoinRequest = 5,
	}
	public enum ClanRoleEnum
	{
		Member,
		CoLeadere,
		Leader,
	}
	public class ClanRole
	{
		public ClanRoleEnum RoleType { get; set; }
		public string Name { get; set; }
	}

	public class ServerMessage
	{
		public string lang;
		public string message;
	}

	public class SentJoinRequest
	{
		public string UserId { get; set; }
		public DateTime RequestTime { get; set; }
		public string ClanName { get; set; }
		public long ClanId { get; set; }
		public Dictionary<BuyableItem.BuyableItemType, int> badge_items { get; set; }
		public int MemberCount { get; set; }
		public int MaxClanSize { get; set; }
		
		public Clan.ClanAccessTypeEnum ClanAccessType { get; set; }
	}

	public class ClanBuyableItemRequest
	{
		public BuyableItem.BuyableItemType type;
		public int id;
		public int clanId;
	}
}
