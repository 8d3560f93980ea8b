/*
 * Wraps the game server's clan endpoints behind one shared instance and turns each awaited request
 * into a callback that receives either the ApiException or the decoded result. Most methods are
 * async void, so callers learn the outcome only through onResult, while BuyClanItem returns a
 * Task. Some calls also update the locally held profile: GetClanFull stores the fetched clan,
 * LeaveClan resets the clan id, and BuyClanItem reads the stored clan. Matchmaking
 * calls share one tracker id, which cancelling relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvvodexUnity;
using EvvodexUnity.Models;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine;

class ClanManager
{
    
    /// <summary>
    /// Id of the active matchmaking tracker. RequestClanMatch, RequestSoloMatch and SetTrackerId
    /// set it, and CancelClanMatch reads it to build its request path.
    /// </summary>
    private string currentTrackerId;

    /// <summary>
    /// Online-status snapshot plus the time it was fetched, so GetOnlineMembers can skip requests
    /// made within ten seconds of the last fetch.
    /// </summary>
    private struct SCachedOnlineMembers
    {
        public Dictionary<string, bool> OnlineMembers;
        public DateTime LastUpdate;
    }
    
    /// <summary>
    /// Starts as the struct default, a null dictionary with DateTime.MinValue, so the first call to
    /// GetOnlineMembers always treats the cache as stale.
    /// </summary>
    private SCachedOnlineMembers cachedOnlineMembers;

    #region singleton
    private static ClanManager _instance;
    /// <summary>
    /// Created on first read; apart from that, only the private setter can replace it.
    /// </summary>
    public static ClanManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new ClanManager();
            }

            return _instance;
        }
        private set
        {
            _instance = value;
        }
    }
    #endregion

    #region PROPERTIES
    /// <summary>
    /// Resolved on every access rather than stored, so it always reflects the client's current
    /// shared instance.
    /// </summary>
    private EvvodexClient Client => EvvodexClient.Instance;
    #endregion

    /// <summary>
    /// Creates a new clan.
    /// </summary>
    /// <param name="clan">The object to represent the sent clan</param>
    /// <param name="onResult">The callback on request completion</param>
    public async void CreateClan(Clan clan, Action<ApiException, Clan> onResult)
    {
        try
        {
            // The whole clan object is serialized as the request body, and the server's reply is
            // handed back as the created clan.
            var result = await Client.ApiPostAsync<Clan>("/clan/make-clan", JToken.FromObject(clan));
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, null);
        }
    }

    /// <summary>
    /// Finds the list of clans and their details.
    /// </summary>
    /// <param name="name">The search query</param>
    /// <param name="onResult">The callback on request completion</param>
    public async void SearchClan(string name, Action<ApiException, List<Clan>> onResult)
    {
        try
        {
            var request = new Dictionary<object, object>
            {
                {"name", name},
            };

            var result = await Client.ApiPostAsync<List<Clan>>("/clan/find", JToken.FromObject(request));
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, null);
        }
    }

    /// <summary>
    /// Sends a predefined signal from a chosen clan.
    /// </summary>
    /// <param name="message">The message containing all the necessary details</param>
    /// <param name="onResult">The callback on request completion</param>
    public async void SendClanMessage(Clan.ClanMessage message, Action<ApiException, bool> onResult)
    {
        try
        {
            var messageToSend = JToken.FromObject(message);
            // Overwrites the serialized MessageType with its integer value, so the server receives
            // a number however the serializer would otherwise write the enum.
            messageToSend["MessageType"] = (int)message.MessageType;
            
            var result = await Client.ApiPostAsync<bool>("/clan/send-message", messageToSend);
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }

    /// <summary>
    /// Makes a user leave his clan.
    /// </summary>
    /// <param name="onResult">The callback on request completion</param>
    public async void LeaveClan(Action<ApiException, bool> onResult)
    {
        try
        {
            var result = await Client.ApiPostAsync<bool>("/clan/leave-clan", null);
            // Runs only after the request succeeds. An ApiException skips this line, so a failed
            // leave keeps the profile's clan id.
            APIConnector.UserProfile.instance.clan_id = "0";
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }

    /// <summary>
    /// Gets the smaller list of clans along with their details needed to show a list.
    /// </summary>
    /// <param name="onResult">The callback on request completion</param>
    public async void GetClanList(Action<ApiException, List<Clan>> onResult)
    {
        try
        {
            var result = await Client.ApiGetAsync<List<Clan>>("/clan/list");
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, null);
        }
    }

    /// <summary>
    /// Gets the smaller set of a clan's details.
    /// </summary>
    /// <param name="clanId">The clans id</param>
    /// <param name="onResult">The callback on request completion</param>
    public async void GetClanLight(string clanId, Action<ApiException, Clan> onResult)
    {
        try
        {
            // The id string itself is the JSON body, not wrapped in an object; GetClanFull sends
            // it the same way.
            var result = await Client.ApiPostAsync<Clan>("/clan/get-clan", JToken.FromObject(clanId));
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, null);
        }
    }
    /// <summary>
    /// Gets the full Clan details along with its members.
    /// </summary>
    /// <param name="clanId">The clans id</param>
    /// <param name="onResult">The callback on request completion</param>
    public async void GetClanFull(string clanId, Action<ApiException, Clan> onResult)
    {
        try
        {
            var result = await Client.ApiPostAsync<Clan>("/clan/get-full-clan", JToken.FromObject(clanId));
            // Stores the full clan on the shared profile, where BuyClanItem records purchases.
            APIConnector.UserProfile.instance.clan = result;
            
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, null);
        }
    }

    /// <summary>
    /// Get a list of user ids and their corresponding Online/Offline statuses.
    /// </summary>
    /// <param name="onResult">The callback on request completion. The dictionary will hold a set of UserIds with their corresponding Online/Offline status.</param>
    public async void GetOnlineMembers(Action<ApiException, Dictionary<string, bool>> onResult)
    {
        // Example: a call 4 s after the last fetch takes the else branch and gets the cached
        // dictionary with no request, and a call 12 s after re-fetches. LastUpdate is set only
        // when a reply arrives, so calls made while a fetch is pending each start their own
        // request.
        if (DateTime.Now.Subtract(cachedOnlineMembers.LastUpdate).TotalSeconds > 10)
        {
            try
            {
                //return the previous result instantly before continuing with the request
                onResult(null, cachedOnlineMembers.OnlineMembers);

                // On a stale cache onResult runs twice: first with the old dictionary, which is
                // null until a fetch has succeeded, then with the fresh one. Callers must
                // therefore accept repeated calls and a null first value.
                var result = await Client.ApiPostAsync<Dictionary<string, bool>>("/clan/members-online", null);
                cachedOnlineMembers.LastUpdate = DateTime.Now;
                cachedOnlineMembers.OnlineMembers = result;
                onResult(null, cachedOnlineMembers.OnlineMembers);
            }
            catch (ApiException e)
            {
                // The caller has already received the cached data before this error arrives. The
                // cache and its timestamp stay unchanged, so the next call retries at once.
                onResult(e, null);
            }
        }
        else
        {
            onResult(null, cachedOnlineMembers.OnlineMembers);
        }
    }
    
    /// <summary>
    /// Accept/Decline a join request. Only for clan owners.
    /// </summary>
    /// <param name="userId">Id of the player that requested to join the clan</param>
    /// <param name="clanId">Id of the clan</param>
    /// <param name="accept">If true, the player will be added to the clan. Otherwise, it will be ignored.</param>
    /// <param name="onResult">The callback on request completion.</param>
    public async void RespondToJoinRequest(string userId, long clanId, bool accept, Action<ApiException, bool> onResult)
    {
        try
        {
            var request = new Dictionary<object, object>
            {
                {"userId", userId},
                {"clanId", clanId},
                {"accept", accept},
            };
            
            var result = await Client.ApiPostAsync<bool>("/clan/response-join", JToken.FromObject(request));
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }

    /// <summary>
    /// Promote a user to the specified role (if the user is eligibile)
    /// </summary>
    /// <param name="userId">The users id to promote</param>
    /// <param name="role">The role to promote the user to</param>
    /// <param name="onResult">The callback on request completion</param>
    public async void PromoteUser(string userId, Clan.ClanRoleEnum role, Action<ApiException, bool> onResult)
    {
        try
        {
            var request = new Dictionary<object, object>
            {
                {"userId", userId},
                {"role", (int)role},
            };
            
            // The server's boolean reply is discarded, and success is reported whenever no
            // ApiException is thrown.
            await Client.ApiPostAsync<bool>("/clan/assign-role", JToken.FromObject(request));
            onResult(null, true);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }

    /// <summary>
    /// Updates a clans details.
    /// </summary>
    /// <param name="editedClan">The clan with its new details</param>
    /// <param name="onResult">The callback on request completion</param>
    public async void UpdateClan(Clan editedClan, Action<ApiException, bool> onResult)
    {
        try
        {
            // As in PromoteUser, the reply is discarded, and reaching the next line counts as
            // success.
            await Client.ApiPostAsync<bool>("/clan/update-clan", editedClan);
            onResult(null, true);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }
    
    /// <summary>
    /// Removes the current user's clan.
    /// </summary>
    /// <param name="onResult">The callback on request completion</param>
    public async void RemoveClan(long clanId, Action<ApiException, bool> onResult)
    {
        try
        {
            var request = new Dictionary<string, long>
            {
                {"clanId", clanId},
            };
            var result = await Client.ApiPostAsync<bool>("/clan/remove-clan", JToken.FromObject(request));
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }

    /// <summary>
    /// Kicks a user from the clan.
    /// </summary>
    /// <param name="onResult">The callback on request completion</param>
    public async void KickUser(string userId, Action<ApiException, bool> onResult)
    {
        try
        {
            var request = new Dictionary<string, string>
            {
                {"kikUserId", userId},
            };
            var result = await Client.ApiPostAsync<bool>("/clan/members-kik", JToken.FromObject(request));
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }
    
    /// <summary>
    /// Gets all join requests from users.
    /// Does not return already accepted/declined requests, only receives the pending ones.
    /// </summary>
    /// <param name="onResult">The callback on request completion</param>
    public async void GetJoinRequests( Action<ApiException, List<Clan.SentJoinRequest>> onResult)
    {
        try
        {
            var result = await Client.ApiGetAsync<List<Clan.SentJoinRequest>>("/clan/get-joinrequests");
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, null);
        }
    }

    /// <summary>
    /// Buys a clan cosmetic and, once the server accepts, records its id in the stored clan's
    /// matching owned list. Failures are only logged, so the returned Task completes normally
    /// either way.
    /// </summary>
    public async Task BuyClanItem(APIConnector.PiecePartType type, int id, long clanId)
    {
        try
        {
            var itemType = APIConnector.BuyableItem.BuyableItemType.ClanShape;

            // Maps the part type to the item type. Any part type other than the three clan ones
            // keeps the ClanShape default assigned above.
            switch (type)
            {
                case APIConnector.PiecePartType.ClanGem:
                    itemType = APIConnector.BuyableItem.BuyableItemType.ClanGem;
                    break;

                case APIConnector.PiecePartType.ClanShape:
                    itemType = APIConnector.BuyableItem.BuyableItemType.ClanShape;
                    break;
                
                case APIConnector.PiecePartType.ClanSigil:
                    itemType = APIConnector.BuyableItem.BuyableItemType.ClanSigil;
                    break;
            }

            // The cast to int runs in an unchecked context, so a clan id outside the int range
            // arrives with its high bits dropped.
            var request = new Clan.ClanBuyableItemRequest
            {
                id = id,
                clanId = (int) clanId,
                type = itemType,
            };

            // The reply body is ignored. Reaching the next line means the server accepted the
            // purchase, so the local owned list changes only after success.
            await Client.ApiPostAsync<JToken>("/general/buyClanItem", JToken.FromObject(request));

            // Each owned list must already exist on the stored clan, since Add is called on it
            // directly.
            switch (itemType)
            {
                case APIConnector.BuyableItem.BuyableItemType.ClanGem:
                    APIConnector.UserProfile.instance.clan.ownedClanGems.Add(id);
                    break;
                    
                case APIConnector.BuyableItem.BuyableItemType.ClanShape:
                    APIConnector.UserProfile.instance.clan.ownedClanShapes.Add(id);
                    break;
                    
                case APIConnector.BuyableItem.BuyableItemType.ClanSigil:
                    APIConnector.UserProfile.instance.clan.ownedClanSigils.Add(id);
                    break;
            }
        }
        catch (ApiException e)
        {
            Debug.LogError(e);
        }
    }
    
    /// <summary>
    /// Same purchase flow as the overload above, but it reports to an optional callback instead of
    /// logging, so null may be passed for onResult.
    /// </summary>
    public async Task BuyClanItem(APIConnector.PiecePartType type, int id, long clanId, Action<ApiException, bool> onResult)
    {
        try
        {
            var itemType = APIConnector.BuyableItem.BuyableItemType.ClanShape;

            switch (type)
            {
                case APIConnector.PiecePartType.ClanGem:
                    itemType = APIConnector.BuyableItem.BuyableItemType.ClanGem;
                    break;

                case APIConnector.PiecePartType.ClanShape:
                    itemType = APIConnector.BuyableItem.BuyableItemType.ClanShape;
                    break;
                
                case APIConnector.PiecePartType.ClanSigil:
                    itemType = APIConnector.BuyableItem.BuyableItemType.ClanSigil;
                    break;
            }

            var request = new Clan.ClanBuyableItemRequest
            {
                id = id,
                clanId = (int)clanId,
                type = itemType,
            };

            await Client.ApiPostAsync<JToken>("/general/buyClanItem", JToken.FromObject(request));

            switch (itemType)
            {
                case APIConnector.BuyableItem.BuyableItemType.ClanGem:
                    APIConnector.UserProfile.instance.clan.ownedClanGems.Add(id);
                    break;
                    
                case APIConnector.BuyableItem.BuyableItemType.ClanShape:
                    APIConnector.UserProfile.instance.clan.ownedClanShapes.Add(id);
                    break;
                    
                case APIConnector.BuyableItem.BuyableItemType.ClanSigil:
                    APIConnector.UserProfile.instance.clan.ownedClanSigils.Add(id);
                    break;
            }
            
            // Also called without awaiting, this overload still lets the caller learn success
            // through the callback once the local list is updated.
            onResult?.Invoke(null, true);
        }
        catch (ApiException e)
        {
            onResult?.Invoke(e, false);
        }
    }

    #region MATCHMAKING
    /// <summary>
    /// Call request match to find real players. If not found, its a solo match.
    /// </summary>
    /// <param name="onResult">The callback on request completion</param>
    /// <param name="Handler">The additional match makign handler</param>
    public async void RequestClanMatch(Action<ApiException> onResult, Action<string> Handler)
    {
        try
        {
            // Subscribes the handler only when no existing subscriber has the same method name, so
            // repeated requests don't deliver each event twice. Matching is by name alone, so two
            // different methods that share a name count as one.
            if (!Client.EventPush.OnEventReceived.GetInvocationList().Any(x => x.Method.Name == Handler.Method.Name))
            {
                Client.EventPush.OnEventReceived += Handler;
            }

            var result = await EvvodexClient.Instance.ApiPostAsync<MencherzMatchMakingTracker>("/clan/requestMatch", null);
            // The returned tracker's id becomes the one CancelClanMatch later targets.
            currentTrackerId = result.id;
            onResult(null);
        }
        catch (ApiException e)
        {
            // Unsubscribes on failure so the handler is not left listening for a match that was
            // never requested. This also removes a subscription kept from an earlier successful
            // request.
            Client.EventPush.OnEventReceived -= Handler;
            onResult(e);
        }
    }

    public async void CancelClanMatch(Action<ApiException, bool> onResult)
    {
        try
        {
            // The tracker id is appended as the last path segment.
            var result = await Client.ApiPostAsync<bool>("/clan/cancelMatchmaking/" + currentTrackerId, null);
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }
    public async void ClaimTicket(Action<ApiException, bool> onResult)
    {
        try
        {
            var result = await Client.ApiPostAsync<bool>("/general/getTickets/", null);
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, false);
        }
    }

    /// <summary>
    /// Lets callers point cancellation at a tracker obtained some other way, such as from a pushed
    /// event.
    /// </summary>
    public void SetTrackerId(string id)
    {
        currentTrackerId = id;
    }

    /// <summary>
    /// Cancels the current tracker first and requests a solo match only when that cancel both
    /// succeeds and returns true.
    /// </summary>
    public void RequestSoloMatch(Action<ApiException, MencherzMatchMakingTracker> onResult)
    {
        //make sure the request is cleared before
        CancelClanMatch(async (exception, result) =>
        {
            if (exception != null)
            {
                onResult(exception, null);
                return;
            }

            // A false cancel reply throws nothing, so it is turned into ApiException.UnknownError
            // here to give the caller an error to handle.
            if (!result)
            {
                onResult(ApiException.UnknownError, null);
                return;
            }

            try
            {
                var apiCallResult = await Client.ApiPostAsync<MencherzMatchMakingTracker>("/clan/requestMatchSolo", null);
                currentTrackerId = apiCallResult.id;
                // Flags the scene setup as a solo clan match only after the server has returned
                // the new tracker.
                GameController.sceneSetup.isSoloClanMatch = true;
                onResult(null, apiCallResult);
            }
            catch (ApiException e)
            {
                onResult(e, null);
            }
        });
    }

    public async void GetClanLeaderboard(Action<ApiException, APIConnector.MencherzClanLeaderboard> onResult)
    {
        try
        {
            // The leaderboard is passed through unchanged, and on failure the callback receives
            // null.
            var result = await Client.ApiGetAsync<APIConnector.MencherzClanLeaderboard>("/leaderboard/getClansLeaderboard");
            onResult(null, result);
        }
        catch (ApiException e)
        {
            onResult(e, null);
        }
    }
    #endregion
}
