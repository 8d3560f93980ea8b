/*
 * A Unity test panel that drives the API connector from UI buttons and reports every outcome in
 * the status label. Menus are child objects of menuRoot kept on a stack, and the top one is the
 * one shown. Start hides all menus, then either loads init data and pushes "main" or pushes
 * "signUp". Most actions set a pending status, call an ApiConnector method with a callback, and
 * then overwrite the status with success text or the error. Match actions forward to
 * NetworkHandler.instance, lastInvitation is shared by the challenge methods, and syncBoard copies
 * a GameSync snapshot onto the TestFieldController.
 */
using System.Collections.Generic;
using GCS.Common;
using GCS.Connectivity;
using GCS.Market;
using GCS.Match;
using GCS.Store;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Backtory.Core.Public;
using FullSerializer;
using DefaultNamespace;
using DefaultNamespace.MatchGame;
using DefaultNamespace.MatchGame.Logic;
using GCS.Connectivity.NetworkClient;
using GCS.MatchMaking;

namespace APIConnector
{
    public class APITester : MonoBehaviour
    {
        /// <summary>
        /// Direct children of this transform are the menus; getMenu looks them up by name and Start
        /// deactivates all of them.
        /// </summary>
        public Transform menuRoot;

        public Text displayName, status;

        public InputField username, passwordField;

        public InputField usernameEdit, emailEdit, referralField;

        public TestFieldController fieldController;

        public Text wheelOfFortuneText;

        public InputField challengedUserId;
        public Text challengerText;
        /// <summary>
        /// Set by ChallengeUser when an invitation is sent, read by AcceptChallenge,
        /// RejectChallenge and CancelChallenge, and cleared only by a successful cancel.
        /// </summary>
        private MatchInvitation lastInvitation = null;

        //menu management


        //change the current menu being shown
        public void PushMenu(string menuName)
        {
            // The current top is hidden before the push, so only the newest menu is visible; with
            // [signUp] on the stack, pushing "main" hides signUp and shows main.
            var menu = getMenu(menuName);
            if (menuStack.Count > 0)

                menuStack.Peek().SetActive(false);
            menuStack.Push(menu);
            menu.SetActive(true);
        }

        public void PushMenu(GameObject menu)
        {
            if (menuStack.Count > 0)
                menuStack.Peek().SetActive(false);
            menuStack.Push(menu);
            menu.SetActive(true);
        }

        public void PopMenu()
        {
            // Popping an empty stack does nothing, so repeated Escape presses stop once every menu
            // is gone; popping the last menu leaves no menu visible.
            if (menuStack.Count == 0)
                return;
            var menu = menuStack.Pop();
            menu.SetActive(false);
            if (menuStack.Count > 0)
                menuStack.Peek().SetActive(true);
        }

        private GameObject getMenu(string menuName)
        {
            // Transform.Find returns null for an unknown name, and reading gameObject from that
            // null throws.
            return menuRoot.Find(menuName).gameObject;
        }

        /// <summary>
        /// Only the top entry is active; entries below it stay inactive until they become the top
        /// again.
        /// </summary>
        private Stack<GameObject> menuStack = new Stack<GameObject>();

        //Unity Functions

        void Start()
        {
            
            print(Backtory.Core.Public.BacktoryClient.Conf.StorageAddress);
            // Start runs from Unity and again from SignUp, and each run first deactivates every
            // menu under menuRoot.
            foreach (Transform menu in menuRoot.transform)
            {
                menu.gameObject.SetActive(false);
            }

            if (ApiConnector.Instance.isLoggedIn)
            {
                status.text = "getting init data...";
                // On error the message is shown and no menu is pushed; on success each notice is
                // logged, the profile name and id are shown, and "main" is pushed.
                ApiConnector.Instance.GetInitData((err, notices) =>
                {
                    if (err != null)
                    {
                        print(err);
                        status.text = err + "";
                        return;
                    }

                    foreach (var notice in notices)
                    {
                        print("Notice > " + notice);
                    }

                    status.text = "ready";
                    UserProfile profile = UserProfile.instance;
                    displayName.text = profile.displayName + " - " + profile.userId;

                    PushMenu("main");
                    
                    Debug.LogWarning("Challenge listeners have not been set");
                });
            }
            else
                PushMenu("signUp");
        }

        public void SignUp()
        {
            status.text = "signing up...";
            ApiConnector.Instance.SignUp((error, success) =>
            {
                if (success)
                {
                    status.text = "signed up";
                    // Runs the startup path again so the newly signed-up user gets init data and
                    // the main menu.
                    Start();
                }
                else
                {
                    status.text = error + "";
                }
            });
        }

        public void SendRecovery(bool useTelegram)
        {
            status.text = "not implemented";
        }


        public void LoginWithPassword()
        {
        }

        public void LoginWithTempPassword()
        {
        }

        public void Logout()
        {
            status.text = "logging out...";
            BacktoryUser.LogoutInBackground();
            // The cleanup is handed to Utils.DoAfterCondition together with the condition that
            // BacktoryUser.CurrentUser is null, tying it to the background logout.
            // PlayerPrefs.DeleteAll clears every stored preference, not only login data.
            StartCoroutine(Utils.DoAfterCondition(() =>
            {
                PlayerPrefs.DeleteAll();
                status.text = "ready";
                displayName.text = "[not logged in]";
                PushMenu("signUp");
            }, () => BacktoryUser.CurrentUser == null));
        }

        void Update()
        {
            // Escape works as a back button by popping the top menu.
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                PopMenu();
            }

            // Refreshed every frame while the label is visible: the profile's wheel item is used
            // as an index into the catalog's wheel items, followed by the remaining-time text.
            if (wheelOfFortuneText.gameObject.activeInHierarchy)
                wheelOfFortuneText.text = "currentPrize: " +
                                          Catalog.instance.wheelOfFortune.items[
                                              UserProfile.instance.wheelOfFortune.item] +
                                          ", next in: " + UserWheelOfFortune.GetRemainingTimeString();
        }

        public void StartMatchMaking(int index)
        {
        }

        public void CancelMatchMaking()
        {
            status.text = "cancelling";
            // The boolean result alone decides between the cancelled text and the error.
            ApiConnector.Instance.CancelMatchMaking((err, result) =>
            {
                if (result)
                    status.text = "cancelled";
                else
                    status.text = err + "";
            });
        }

        public void JoinMatch(NetworkMatch match)
        {
        }

        public void OpenEditProfile()
        {
        }

        public void EditProfile()
        {
        }

        public void WatchVideo()
        {
            status.text = "playing video";
            ApiConnector.Instance.WatchVideo((error, success) =>
            {
                if (success)
                    status.text = "success";
                else
                {
                    Debug.Log(error);
                    status.text = error + "";
                }
            });
        }

        public void BuyCoinPackage(string sku)
        {
            status.text = "buying coin pack";
            // Success is judged only by a null error; the added amount is not shown.
            ApiConnector.Instance.BuyCoinPackage(sku, (error, addedAmount) =>
            {
                if (error == null)
                    status.text = "success";
                else
                {
                    Debug.Log(error);
                    status.text = error + "";
                }
            });
        }

        public void ClaimWOF()
        {
            status.text = "claimed wheel of fortune";
            // No callback is passed, so the status reports the claim as soon as the request is
            // made.
            ApiConnector.Instance.ClaimWheelOfFortune();
        }

        public void ClaimFreePackage(int pack)
        {
            // The int from the UI is cast to Catalog.FreePackage; an already used pack is reported
            // locally and no request is sent.
            if (UserProfile.instance.IsFreePackageUsed((Catalog.FreePackage) pack))
            {
                status.text = "this pack is already claimed: " + (Catalog.FreePackage) pack;
                return;
            }

            status.text = "claimed free pack: " + (Catalog.FreePackage) pack;
            ApiConnector.Instance.ClaimFreePackage((Catalog.FreePackage) pack);
        }

        public void LinkTelegram()
        {
            status.text = "linking...";
            ApiConnector.Instance.LinkTelegram((err, success) =>
            {
                if (success)
                    status.text = "telegram linked";
                else
                    status.text = err + "";
            });
        }

        public void SearchUser(InputField keyword)
        {
            status.text = "searching...";
            // Searches with the fixed arguments 0 and 20; the count goes to the status and the
            // full list is logged as JSON.
            ApiConnector.Instance.SearchUsers(keyword.text, 0, 20, (err, users) =>
            {
                if (err != null)
                    status.text = err + "";
                else
                {
                    status.text = "results found: " + users.Count;
                    print("users found: \n" + JsonConvert.SerializeObject(users));
                }
            });
        }

        public void AddFriend(InputField userId)
        {
            status.text = "adding friend";
            // The friend profile carries only the typed user id.
            var friend = new BasicUserProfile {userId = userId.text};
            ApiConnector.Instance.AddFriend(friend, (err, users) =>
            {
                if (err != null)
                    status.text = err + "";
                else
                    status.text = "friend added";
            });
        }

        public void RemoveFriend(InputField userId)
        {
            status.text = "removing friend";
            ApiConnector.Instance.RemoveFriend(userId.text, (err, users) =>
            {
                if (err != null)
                    status.text = err + "";
                else
                    status.text = "friend removed";
            });
        }

        public void ChallengeUser(InputField userIdField)
        {
            status.text = "challenging friend";
            // Invites a single player built from the typed id; on success the returned invitation
            // becomes lastInvitation.
            ApiConnector.Instance.RequestFriendlyMatch(new List<GamePlayUserProfile>() {new GamePlayUserProfile {userId = userIdField.text}}, (err, inv) =>
            {
                if (err == null)
                {
                    lastInvitation = inv;
                    status.text = "invitation sent";
                }
                else
                    status.text = err + "";
            });
        }

        public void AcceptChallenge()
        {
            // Acts on lastInvitation, which stays set after an accept or a reject.
            if (lastInvitation != null)
            {
                status.text = "accepting challenge";
                lastInvitation.Accept((err, success) =>
                {
                    if (success)
                    {
                        status.text = "accepted successfully";
                    }
                    else
                        status.text = err + "";
                });
            }
            else
                status.text = "no invitation";
        }

        public void RejectChallenge()
        {
            if (lastInvitation != null)
            {
                status.text = "rejecting challenge";
                lastInvitation.Reject((err, success) =>
                {
                    if (success)
                        status.text = "rejected successfully";
                    else
                        status.text = err + "";
                });
            }
            else
                status.text = "no invitation";
        }
        
        public void CancelChallenge()
        {
            // Cancelling requires the current profile to be the invitation's sender; otherwise "no
            // invitation" is shown even when an invitation is stored.
            if (lastInvitation != null && lastInvitation.sender.isCurrentProfile())
            {
                status.text = "cancelling invitation";
                lastInvitation.Cancel((err, success) =>
                {
                    if (success)
                    {
                        status.text = "cancelled successfully";
                        lastInvitation = null;
                    }
                    else
                        status.text = err + "";
                });
            }
            else
                status.text = "no invitation";
        }

        public void GetInvitations()
        {
            status.text = "getting invitations";
            // Only the count is shown; the fetched invitations are not stored in lastInvitation.
            ApiConnector.Instance.GetInvitations((err, invs) =>
            {
                if (err == null)
                    status.text = "got " + invs.Count + " invitations";
                else
                    status.text = err + "";
            });
        }

        /// <summary>
        /// The first index of pieces is the team and the second is the piece, with each value a
        /// cell passed to MovePiece; warnings are indexed by team. The die, turn and timer are
        /// applied after the pieces and warnings.
        /// </summary>
        void syncBoard(NetworkHandler.GameSync sync)
        {
            for (int i = 0; i < sync.pieces.Count; i++)
            {
                for (int j = 0; j < sync.pieces[i].Count; j++)
                {
                    fieldController.MovePiece(i, j, sync.pieces[i][j]);
                }
            }

            for (int i = 0; i < sync.warnings.Count; i++)
            {
                fieldController.SetWarnings(i, sync.warnings[i]);
            }

            fieldController.SetDieNumber(sync.die);
            fieldController.SetTurn(sync.turn);
            fieldController.SetTimer(sync.timeout);
        }

        public void SendChat(string msg)
        {
            print("sending chat: " + msg);
            status.text = "sending chat";
            // This and the other Send methods call NetworkHandler.instance without a null check,
            // so they need an active match handler.
            NetworkHandler.instance.HandleChat(msg);
        }

        public void SendMove(int index)
        {
            print("sending move: " + index);
            status.text = "sending move " + index;
            NetworkHandler.instance.HandleMove(index);
        }
        
        public void SendMoveFinished()
        {
            print("sending move finished");
            status.text = "sending move finished";
            NetworkHandler.instance.HandleMoveFinished();
        }

        public void SendRollDie()
        {
            status.text = "sending roll die";
            print("sending roll die");
            NetworkHandler.instance.HandleDieRoll();
        }

        public void LeaveMatch()
        {
            // The handler is disposed if one exists, and the menu is popped whether or not one
            // existed.
            if (NetworkHandler.instance != null)
            {
                NetworkHandler.instance.Dispose();
            }
            PopMenu();
        }

        public void SendTimeout()
        {
            NetworkHandler.instance.HandleTimeout();
        }
        
        public void SendSyncRequest()
        {
            NetworkHandler.instance.RequestSync();
        }
    }
}
