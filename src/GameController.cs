/*
 * Runs the game scene from matchmaking to leaving. The static Start* methods fill the shared
 * sceneSetup, load the scene and, once loading ends, call the matching Init* methods on the
 * scene's instance. Online, friendly and clan games wait for a network match; ConnectToMatch then
 * opens a room client and sends its events to OnGameEvent and OnNetworkEvent. Offline play makes
 * the same OnGameEvent calls locally. OnGameEvent keeps a GameLogic model in step and replays
 * moves, rolls, timeouts and the game's end on the board, while Update drives pre-game countdowns
 * and turn timeouts. GoToMainMenu and OnDestroy tear the scene down and clear sceneSetup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using APIConnector;
using DG.Tweening;
using DradaFen;
using Legacy;
using Config = Legacy.Config;
using Newtonsoft.Json;
using NextGcsCore.Common;
using EvvodexUnity;
using EvvodexUnity.Internal;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GameController : MonoBehaviour
{
    [Header("References")]
    public CellManager cellManager;
    public BoardManager boardManager;
    public SpriteRenderer boardCenter;
    public Die die;
    public GamePlayChats gamePlayChats;
    public ScoreGameController ScoreGameController;
    
	[Header("UI References")]
	public GameObject statusBox;
	public PersianText statusBar;
	public MessageBox topTipBox;
	public Button chatButton;
	public GameObject preWrittenChatMessages;
	public FinalDialog winDialogue;
	public GameObject leaveDialog;
	public GameObject latecyTip;
	public Canvas canvas;
	public DialogueBox dialogueBox;
	public CurrencyItem startCurrency;
	public Text matchEntryText;
	public Button earlyStartButton;
	
	public GameObject startGamePiece;
	public GameObject startGamePieceShadow;
	public PieceStyler startGamePieceStyler;
	public ParticleSystem startGamePieceParticle;
	public AnimationCurve startGamePieceCurve;
	public GameObject[] startPieceLocationTargets;
	public PersianText countDownText;
	public Button leaveButton;
	public TeamFinderPopupController teamFinderPopupController;
	public ParticleSystem dieScoreParticle;
	public ScoreFadeObject starFadeObject;
	
	[Header("Co-Op")] 
	public GameObject coOpContainer;
	public PieceStyler[] coOpPlayers;
	public Text[] coOpDisplayNames;
	public Text[] coOpPlayerHints;
	public Image[] coOpFlags;
	public Text[] flagTexts;
	public PlayerCard playerCard;
	public GameObject touchBlocker;
	public Text coOpStatusText;

	private int currentTestBoardIndex = 0;
	/// <summary>
	/// Static so the Start* methods can fill it before the scene, and this instance, exist.
	/// OnDestroy sets it back to null, and InitGeneral builds a test setup when it is still null.
	/// </summary>
	public static SceneSetup sceneSetup;
    /// <summary>
    /// Set when the StartGame event arrives. gameStarted only turns true once the local start
    /// countdown ends, so for a while the server has started the game but the board is still
    /// blocked.
    /// </summary>
    bool gameStartReceived = false;
	bool gameStarted = false;
	bool gameEnded = false;
	bool preGameTimerRunning = false;
	/// <summary>
	/// Latch so one expired turn is handled once. Update clears it when checkTimeout reports no
	/// timeout.
	/// </summary>
	bool clientSideTimedOut;
	/// <summary>
	/// Compared with ApiConnector.CurrentUtc in Update to show the pre-game countdown; set from the
	/// server's remaining seconds or from the friendly invitation's expiry.
	/// </summary>
	DateTime preGameTargetTime;
	GameLogic gameLogic;
	DateTime gameStartTime;
	/// <summary>
	/// The pending delayed board sync. Each TurnChanged stops it before it schedules a new one, so
	/// only the latest delayed sync ever runs.
	/// </summary>
	Coroutine currentDelayedSync;
	/// <summary>
	/// Team color names wrapped in rich-text color tags, built in Awake and indexed by team index 0
	/// to 3.
	/// </summary>
	string[] teamColorNamesFormatted;
	
	/// <summary>
	/// Set when the room does not exist. GoToMainMenu then skips leaving matchmaking and goes
	/// straight to the exit step.
	/// </summary>
	bool roomNotFound = false;

	[HideInInspector]
	public int LockBack;
	
	[HideInInspector]
	Vector3[] originalDoorPos = {new Vector3(), new Vector3()};
	[Header("Juice")] 
	public LayoutElement[] doors;
	public Image whiteGlow;
	public GameObject doorCanvas;
	/// <summary>
	/// Set at the end of open(). GoToMainMenu uses it to choose between the closing-door animation
	/// and a direct scene load.
	/// </summary>
	bool doorOpen = false;
	public CellHighlighter cellHighlighterPrefab;
	/// <summary>
	/// Highlighters are reused: getFromPool hands back any inactive one and only creates a new one
	/// when all are busy.
	/// </summary>
	List<CellHighlighter> cellHighlighterPool = new List<CellHighlighter>();
	public GameObject doorParticle;
	/// <summary>
	/// Kept so GoToMainMenu can stop the opening animation before it starts the closing one.
	/// </summary>
	Coroutine openningDoorsRoutine;
	int lastTurn = -1;
	
	public SpriteRenderer[] pieceCoOpFlags;

	public Material teamSignBloomMaterial;
	public ParticleSystem doorDust;

	public GameObject quickModeOverPaints;
	/// <summary>
	/// Handshake between movePiece and ScoreModuleMessage: a score message sets WaitingForMove,
	/// then waits until movePiece sets Moved before it shows its effect.
	/// </summary>
	PieceMoveState pieceMoveState;

	/// <summary>
	/// Falls back to a scene search when Awake has not run yet. The Start* completion handlers read
	/// _instance directly, so they do nothing if no controller has woken up.
	/// </summary>
	public static GameController Instance
	{
		get
		{
			if(_instance == null)
				_instance = FindObjectOfType<GameController>();
			return _instance;
		}
	}
	private static GameController _instance;
	
	bool pauseStatus;

	/// <summary>
	/// Objects whose jollyEffect is running; a second call on the same object returns at once
	/// instead of stacking scale changes.
	/// </summary>
	List<GameObject> jollies = new List<GameObject>();

	GameObject currentLeaveDialog;

	/// <summary>
	/// networkMatch stays null so that InitOnlineGame asks the server for a match. teams has four
	/// slots, one per team index, filled later from participant lists.
	/// </summary>
	public static void StartOnlineGame(Match match, EventGame ev)
	{
		sceneSetup = new SceneSetup()
		{
			match = match,
			eventGame = ev,
			teams = new GamePlayUserProfile[4],
			networkMatch = null
		};

		SceneManager.LoadSceneAsync("gameScene").completed += operation =>
		{
			// The init only runs if the new scene's controller has already set _instance in Awake;
			// otherwise the scene loads without being set up.
			if ((operation.isDone) && (_instance != null))
			{
				_instance.InitGeneral();
				_instance.InitOnlineGame();
			}
		};
	}

	public static void StartFriendlyGame(MatchInvitation invitation)
	{
		// Stays -1 if no participant is the current profile. When more than one matches, the last
		// one's team index wins.
		int localTeamIndex = -1;
		foreach (var gp in invitation.participants)
			if (gp.isCurrentProfile())
			{
				localTeamIndex = gp.teamIndex;
				gp.local = true;
			}
			else gp.local = false;
		
		sceneSetup = new SceneSetup()
		{
			match = Catalog.instance.matches[MatchId.friendly],
			teams = new GamePlayUserProfile[4],
			localTeamIndex = localTeamIndex,
			networkMatch = null,
			friendlyInvitation = GCSMatchInvitation.CreateFromBase(invitation)
		};

		// Same load-then-init order as the online path, but InitFriendlyGame drives the lobby from
		// the invitation's callbacks instead of a match request.
		SceneManager.LoadSceneAsync("gameScene").completed += operation =>
		{
			if ((operation.isDone) && (_instance != null))
			{
				_instance.InitGeneral();
				_instance.InitFriendlyGame();
			}
		};
	}

	public static void StartClanGame()
	{
		// Unlike the other entry points, the completion handler only calls InitClanGame, which
		// calls InitGeneral itself.
		sceneSetup = new SceneSetup()
		{
			match = Catalog.instance.matches[MatchId.coOp],
			teams = new GamePlayUserProfile[4],
			networkMatch = null,
			isClanMatch = true,
		};

		SceneManager.LoadSceneAsync("gameScene").completed +=
			operation =>
			{
				if ((operation.isDone) && (_instance != null))
				{
					_instance.InitClanGame();
				}
			};
	}

	public static void StartOfflineGame(List<GamePlayUserProfile> teamList)
	{
		sceneSetup = new SceneSetup()
		{
			teams = new GamePlayUserProfile[4],
			match = Catalog.instance.getMatch((int)MatchId.offline)
		};
		// Each profile goes to the slot of its own team index. A repeated index overwrites the
		// earlier profile, and an index outside 0 to 3 throws.
		foreach (var team in teamList)
			sceneSetup.teams[team.teamIndex] = team;

		SceneManager.LoadSceneAsync("gameScene").completed += operation =>
		{
			if ((operation.isDone) && (_instance != null))
			{
				_instance.InitGeneral();
				_instance.InitOfflineGame();
			}
		};
	}

	void Awake()
	{
		// Set here so Instance and the Start* completion handlers find this controller. The sleep
		// timeout is set back to the system setting in OnDestroy.
		_instance = this;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

		var colorNames = new string[]
		{
			Localize.Get("Blue"),
			Localize.Get("Green"),
			Localize.Get("Purple"),
			Localize.Get("Red"),
		};
		teamColorNamesFormatted = new string[colorNames.Length];
		// Each name gets its own team's color as a hex code; for example, index 0 gives the
		// localized "Blue" wrapped in team 0's color tag. The order of colorNames must match the
		// team indices.
		for (var i = 0; i < colorNames.Length; i++)
		{
			var color = ColorSetter.ColorToCode(ColorSetter.getTeamColor(i));
			var colorCode = "#" + color;
			teamColorNamesFormatted[i] = Localize.Get("<color=\"{0}\">{1}</color>", colorCode, colorNames[i]);
		}
	}

	/// <summary>
	/// Recorded so OnDisconnect can ignore drops while the app is paused. On resume during a
	/// started online game, a sync is requested because events may have been missed while paused.
	/// </summary>
	void OnApplicationPause(bool paused)
	{
		pauseStatus = paused;
		if (!paused && sceneSetup != null && !sceneSetup.isOffline && gameStarted)
			NetworkHandler.instance.RequestSync();
	}

	/// <summary>
	/// The scene's default pieces are destroyed and each team is rebuilt with pieceCount pieces at
	/// its base points; each team's BasePoints must have at least pieceCount entries.
	/// </summary>
	void setQuickModePieces()
	{
		foreach (var t in boardManager.teams)
			foreach (var piece in t.pieces)
				Destroy(piece.gameObject);

		foreach (var t in boardManager.teams)
		{
			t.pieces = new Piece[sceneSetup.match.pieceCount];
			for (var j = 0; j < sceneSetup.match.pieceCount; j++)
			{
				var piece = Instantiate(boardManager.PiecePrefab, boardManager.containers[t.teamIndex], false).GetComponent<Piece>();
				piece.name = "Piece" + j + "-t" + t.teamIndex;
				piece.transform.position = cellManager.teamPoints[t.teamIndex].BasePoints[j].position;
				piece.Init(t.teamIndex, j);
				t.pieces[j] = piece;
			}
		}
		
		// Only the two-piece layout gets the extra overpaint.
		if(sceneSetup.match.pieceCount==2)
			setQuickModeOverPaint();
	}

	private void setQuickModeOverPaint()
	{
		quickModeOverPaints.SetActive(true);
	}

	/// <summary>
	/// Initialize the game
	/// </summary>
	public void InitGeneral()
	{
		// Clears the loading overlay that the previous screen left on while the scene loaded.
		if (OverlayCanvas.instance != null)
		{
			OverlayCanvas.instance.touchBlocker.SetActive(false);
			OverlayCanvas.setLoading(false);	
		}

		// A failure in chat setup is logged and swallowed so that the rest of the init still runs.
		try
		{
			if (sceneSetup.match.gameMode == Match.GameMode.coop)
				gamePlayChats.InitCoopTab();
			gamePlayChats.Init();
		}
		catch
		{
			Debug.LogError("unable to init chats");
		}

		leavingGameScene = false;

		// Per-game flags and the static score are reset because a controller may be set up for a
		// new game.
		gameStarted = false;
		gameEnded = false;
		GameScoreController.Reset();
		
		// A null setup means the scene was opened without any Start* call. A four-player offline
		// test game is built so the scene can run alone.
		if (sceneSetup == null)
		{
			var teamList = new List<GamePlayUserProfile> {
				new GamePlayUserProfile()
				{
					username = "Player0",
					teamIndex = 0,
					cpu = false,
					referralCode = "",
					local = true,
					shape = UnityEngine.Random.Range(0, 10) * 5,
					sigil = UnityEngine.Random.Range(0, 10) * 5,
					die = 0
				},

				new GamePlayUserProfile()
				{
					username = "Player1",
					teamIndex = 1,
					cpu = false,
					referralCode = "",
					local = true,
					shape = UnityEngine.Random.Range(0, 10) * 5,
					sigil = UnityEngine.Random.Range(0, 10) * 5,
					die = 0
				},
				new GamePlayUserProfile()
				{
					username = "Player2",
					teamIndex = 2,
					cpu = false,
					referralCode = "",
					local = true,
					shape = UnityEngine.Random.Range(0, 10) * 5,
					sigil = UnityEngine.Random.Range(0, 10) * 5,
					die = 0
				},
				new GamePlayUserProfile()
				{
					username = "Player3",
					teamIndex = 3,
					cpu = false,
					referralCode = "",
					local = true,
					shape = UnityEngine.Random.Range(0, 10) * 5,
					sigil = UnityEngine.Random.Range(0, 10) * 5,
					die = 0
				}
			};

			sceneSetup = new SceneSetup()
			{
				teams = new GamePlayUserProfile[4],
				match = Catalog.instance.getMatch((int)MatchId.offline)
			};

			Debug.LogError("offline test");
			// just for testing

			StartCoroutine(Utils.DoDelayed(2, die.change));
			sceneSetup.match.mapId = 4;
			sceneSetup.networkMatch = new NetworkMatch();
			sceneSetup.networkMatch.match = new Match();
			sceneSetup.networkMatch.match.gameMode = Match.GameMode.normal;

			// With a logged-in profile, slot 0 becomes the user's own profile and slot 1 becomes a
			// CPU player.
			if (UserProfile.instance != null)
			{
				teamList[0] = UserProfile.instance.GetGamePlayClone();
				teamList[0].local = true;
				teamList[1].cpu = true;
			}

			foreach (var team in teamList)
				sceneSetup.teams[team.teamIndex] = team;
			// Arguments follow the order used at the StartGame event: team list, turn time, co-op
			// flag and piece count.
			gameLogic = new GameLogic(new[] {0, 1, 2, 3}, 5, false, 4);
			gameLogic.currentTurn = 0;
		}

		// Chat stays disabled until ConnectToMatch's join succeeds, and it is hidden for offline
		// games.
		chatButton.interactable = false;
		if (sceneSetup.isOffline)
			chatButton.gameObject.SetActive(false);

		// Each of the four board slots is shown only if its team is filled, and it is styled from
		// that team's profile.
		for (var i = 0; i < sceneSetup.teams.Length; i++)
		{
			boardManager.SetTeamActive(i, sceneSetup.teams[i] != null);
			if (sceneSetup.teams[i] != null)
				boardManager.SetTeamStyle(sceneSetup.teams[i]);
		}

		// Counts 4 and 0 keep the pieces already in the scene; any other count rebuilds them, for
		// example 2 for the quick layout with its overpaint.
		if(sceneSetup.match.pieceCount!=4 && sceneSetup.match.pieceCount!=0)
			setQuickModePieces();
			
		if (sceneSetup.match.id == (int)MatchId.scoreEvent)
		{
			ScoreGameController.Init();
		}
	}

	/// <summary>
	/// Initialize game scene for online game
	/// </summary>
	public void InitOnlineGame()
	{
		// Shows the co-op lobby panel; StartGame hides it partway through the start delay.
		if (sceneSetup.match.gameMode == Match.GameMode.coop)
			coOpContainer.SetActive(true);

		// A null network match means one must be requested. The first callback gets the final
		// match or an error; the second reports progress with the remaining seconds and the
		// current participants.
		if (sceneSetup.networkMatch == null)
		{
			setStatus(Localize.Get("Connecting to server"));
			// Until the server reports participants, only the local player is shown, in slot 0.
			OnUsersInfoChanged(new List<GamePlayUserProfile>() {
				GamePlayUserProfile.CreateFromProfile(UserProfile.instance, 0) 
			});
			preGameTimerRunning = false;

			ApiConnector.Instance.RequestMatch(sceneSetup.eventGame, sceneSetup.match, (err, nmatch) =>
			{
				// Callbacks can arrive after the scene has been destroyed; cancelCallbacks, set in
				// OnDestroy, turns them into no-ops.
				if (cancelCallbacks) return;

				preGameTimerRunning = false;
				if (err != null)
				{
					Dialog.OpenDefault(err.Message,
						Localize.Get("OK"),
						() => { GoToMainMenu(true); });
				}
				else
				{
					// The participant with the user's id is marked local, so turn handling treats
					// that team as this device's player.
					for (int i = 0; i < nmatch.participants.Count; i++)
						if (nmatch.participants[i].userId == UserProfile.instance.userId)
						{
							nmatch.participants[i].local = true;
						}

					sceneSetup.networkMatch = nmatch;
					var txt = Localize.Get("Your color is ");
					// Uses the team index set by the progress callback. If no progress arrived,
					// the index keeps its default of 0.
					txt += teamColorNamesFormatted[sceneSetup.localTeamIndex];
					txt += "\n" + Localize.Get("Waiting for players to join and start the game...");
					setStatus(txt);
					leaveButton.interactable = true;

					ConnectToMatch();
				}
			}, (remainingSeconds, participants) =>
			{
				if (cancelCallbacks) return;

				var localUser = participants.Find(x => x.userId == UserProfile.instance.userId);
				// Falls back to team 0 when the user is missing from the list.
				sceneSetup.localTeamIndex = (localUser != null) ? localUser.teamIndex : 0;

				OnUsersInfoChanged(participants);

				// The countdown target is set only on the first progress report, so later reports
				// do not move it; Update then rewrites the status text every frame.
				if (!preGameTimerRunning)
				{
					var txt = Localize.Get("Your color is ");
					txt += teamColorNamesFormatted[sceneSetup.localTeamIndex];
					txt += "\n" + Localize.Get("Finding opponents...");

					setStatus(txt);

					preGameTimerRunning = true;
					// For example, 30 remaining seconds puts the target 30 seconds after the
					// server-aligned current UTC.
					preGameTargetTime = ApiConnector.CurrentUtc.AddSeconds(remainingSeconds);
				}
			});
		}

		// Runs right away, whether or not the match request has returned, so the doors open and
		// the board art loads while matchmaking continues.
		FinalizeInit();
	}

	public void InitFriendlyGame()
	{
		// Draws the invited lineup. Then each slot gets a status: empty for the sender and the
		// current user, and otherwise waiting, accepted (empty) or rejected, from
		// participantsStatus.
		OnUsersInfoChanged(sceneSetup.friendlyInvitation.participants);
		foreach (var gp in sceneSetup.teams)
		{
			if (gp != null)
			{
				var t = boardManager.teams[gp.teamIndex];
				var statusText = Localize.Get("Waiting for response");
				if (gp.isCurrentProfile() || sceneSetup.friendlyInvitation.sender.userId == gp.userId)
				{
					statusText = "";
				}
				else if (sceneSetup.friendlyInvitation.participantsStatus.ContainsKey(gp.userId))
				{
					var status = sceneSetup.friendlyInvitation.participantsStatus[gp.userId];
					if (status == MatchInvitation.Status.Accepted)
						statusText = "";
					else if (status == MatchInvitation.Status.Rejected)
						statusText = Localize.Get("Rejected");
				}

				t.SetStatus(statusText);
			}
		}

		// A single response updates that user's slot and re-evaluates whether the sender may start
		// early.
		sceneSetup.friendlyInvitation.OnUserResponse = (isAccept, relatedUser) =>
		{
			if (cancelCallbacks) return;

			var statusText = "";
			if (!isAccept)
				statusText = Localize.Get("Rejected");

			boardManager.teams[relatedUser.teamIndex].SetStatus(statusText);

			updateEarlyStartButton();
		};

		// Here a participant missing from participantsStatus counts as Rejected. The initial pass
		// above shows such a participant as still waiting.
		sceneSetup.friendlyInvitation.OnParticipantsStatusChanged = () =>
		{
			if (cancelCallbacks) return;

			foreach (var gp in sceneSetup.friendlyInvitation.participants)
			{
				var status = MatchInvitation.Status.Rejected;
				if (sceneSetup.friendlyInvitation.participantsStatus.ContainsKey(gp.userId))
					status = sceneSetup.friendlyInvitation.participantsStatus[gp.userId];

				var statusText = Localize.Get("Waiting for response");
				if (status == MatchInvitation.Status.Accepted)
					statusText = "";
				else if (status == MatchInvitation.Status.Rejected)
					statusText = Localize.Get("Rejected");

				boardManager.teams[gp.teamIndex].SetStatus(statusText);
			}

			updateEarlyStartButton();
		};

		// The server match replaces the invited lineup, and all status labels are cleared before
		// connecting.
		sceneSetup.friendlyInvitation.OnReadyToStart = nmatch =>
		{
			if (cancelCallbacks) return;

			earlyStartButton.gameObject.SetActive(false);

			foreach (var gp in sceneSetup.teams)
				if (gp != null)
					boardManager.teams[gp.teamIndex].SetStatus("");

			OnUsersInfoChanged(nmatch.participants);
			sceneSetup.networkMatch = nmatch;
			ConnectToMatch();
		};

		// The error is shown for 2 seconds before returning to the menu.
		sceneSetup.friendlyInvitation.OnFailed = (err) =>
		{
			if (cancelCallbacks) return;

			preGameTimerRunning = false;
			setStatus(err + "");
			StartCoroutine(Utils.DoDelayed(2, () => GoToMainMenu()));
		};

		// An invitee must accept first; the pre-game timer only starts once the accept succeeds.
		// The sender starts the timer at once and gets the early-start button.
		if (!sceneSetup.friendlyInvitation.sender.isCurrentProfile())
		{
			if (cancelCallbacks) return;
			setStatus(Localize.Get("Please wait"));

			sceneSetup.friendlyInvitation.Accept((error, success) =>
			{
				if (cancelCallbacks) return;

				if (error != null)
				{
					setStatus(error + "");
					StartCoroutine(Utils.DoDelayed(2, () => GoToMainMenu()));
				}
				else
				{
					preGameTimerRunning = true;
					// The pre-game countdown runs until the invitation expires.
					preGameTargetTime = sceneSetup.friendlyInvitation.expirationTime;
				}
			});
		}
		else
		{
			preGameTimerRunning = true;
			preGameTargetTime = sceneSetup.friendlyInvitation.expirationTime;
			earlyStartButton.onClick.AddListener(() =>
			{
				// Disabled for the length of the request so it cannot be sent twice; it is enabled
				// again only if the request fails.
				earlyStartButton.interactable = false;

				sceneSetup.friendlyInvitation.EarlyStart((error, success) =>
				{
					if (cancelCallbacks) return;

					if (error == null)
						earlyStartButton.gameObject.SetActive(false);
					else
					{
						Dialog.OpenDefault(error + "");
						earlyStartButton.interactable = true;
					}
				});
			});

			updateEarlyStartButton();
		}

		FinalizeInit();
	}

	public void InitOfflineGame()
	{
		// Offline play has no server, so the start event is raised locally with the filled team
		// indices.
		var teams = new List<int>();
		foreach (var gp in sceneSetup.teams)
			if (gp != null)
				teams.Add(gp.teamIndex);
		// turnTimeMs of 1500000 is 1500 seconds per turn, and a zero start delay makes the start
		// countdown run with no wait. Because this call is synchronous, gameLogic exists before
		// FinalizeInit runs.
		OnGameEvent(NetworkHandler.GameEvent.StartGame, new NetworkHandler.StartGameParams()
		{
			turnTimeMs = 1500000,
			startDelayMs = 0,
			teams = teams
		});

		FinalizeInit();
	}

	public void InitClanGame()
	{
		InitGeneral();


		// Door positions are captured here because FinalizeInit, which also records them, only
		// runs once a clan match result arrives.
		for (int i = 0; i < 2; i++)
		{
			originalDoorPos[i] = doors[i].transform.position;
		}

		if (!doorCanvas.activeSelf)
		{
			doorCanvas.SetActive(true);
		}

		// An error at request time returns to the menu. Later progress arrives as push messages
		// handled by ClanGameEventHandler, which unsubscribes itself once the match is found or
		// aborted.
		ClanManager.Instance.RequestClanMatch((backError) =>
		{
			if (backError != null)
			{
				Dialog.OpenDefault(backError.Message,
					Localize.Get("Ok"),
					() => { GoToMainMenu(true); });
			}
		}, ClanGameEventHandler);
		teamFinderPopupController.Init(UserProfile.instance.GetGamePlayClone(),
			UserProfile.instance.clan.badge_items, UserProfile.instance.clan.name);
		teamFinderPopupController.Player2Name.text = Localize.Get("Looking for Teammate...");
		// Listeners are cleared before new ones are added, so a repeated init does not stack click
		// handlers.
		teamFinderPopupController.CancelButton.onClick.RemoveAllListeners();
		teamFinderPopupController.CancelButton.onClick.AddListener(() =>
		{
			OverlayCanvas.setLoading(true);
			ClanManager.Instance.CancelClanMatch((err, result) =>
			{
				OverlayCanvas.setLoading(false);
				if (err != null)
				{
					Dialog.OpenDefault(err.Message);
					return;
				}

				// A false result without an error keeps the player in the finder and shows a
				// generic error.
				if (result)
				{
					teamFinderPopupController.Close();
					EvvodexClient.Instance.EventPush.OnEventReceived -= ClanGameEventHandler;
					GoToMainMenu(true);
				}
				else
				{
					Dialog.OpenDefault(Localize.Get(ApiException.UnknownError.Message));
				}
			});
		});

		teamFinderPopupController.SoloButton.onClick.RemoveAllListeners();
		teamFinderPopupController.SoloButton.onClick.AddListener(() =>
		{
			OverlayCanvas.setLoading(true);
			ClanManager.Instance.RequestSoloMatch((err, tracker) =>
			{
				OverlayCanvas.setLoading(false);
				if (err != null)
				{
					Dialog.OpenDefault(err.Message);
				}
				else
				{
					// Switching to the solo matchmaking match and showing only the local player
					// resets the lobby. The game itself starts when ClanGameEventHandler receives
					// the solo result.
					sceneSetup.match = Catalog.instance.matches[MatchId.matchMaking0];
					// Back to original state
					var myData = GamePlayUserProfile.CreateFromProfile(UserProfile.instance, 0);
					myData.clanBadgeItems = UserProfile.instance.clan.badge_items;
					OnUsersInfoChanged(new List<GamePlayUserProfile>() { myData });
					sceneSetup.match = Catalog.instance.matches[MatchId.matchMaking0];

					// Wait for timer to end...
					teamFinderPopupController.SoloMode(tracker.expiry);

					// When time ends ClanGameEventHandler must start the game...
				}
			});
		});
	}

	public void ConnectToMatch()
	{
		// Two things start in parallel: a join request whose callback stores the room URL and
		// updates the status, and the room client and network handler, created right away from the
		// address that networkMatch holds at this moment.
		if (cancelCallbacks) return;

		setStatus(Localize.Get("Connecting to match..."));
		ApiConnector.Instance.JoinMatch(sceneSetup.networkMatch, (error, url) =>
		{
			if (cancelCallbacks) return;

			if (error == null)
			{
				sceneSetup.networkMatch.address = url;
				chatButton.interactable = true;
				preGameTimerRunning = false;
			}
			else
			{
				// A join error before the game has started shows the error and returns to the menu
				// after 2 seconds; after the start it is ignored.
				if (!gameStarted)
				{
					setStatus(error + "");
					StartCoroutine(Utils.DoDelayed(2, () => GoToMainMenu()));
				}

				return;
			}

			// If StartGame has already arrived, the status is just cleared. Otherwise leaving is
			// locked until the start countdown's coin animation unlocks it.
			if (gameStartReceived)
				setStatus("");
			else
			{
				leaveButton.interactable = false;
				leaveDialog.SetActive(false);
				LockBack += 1;
				setStatus(Localize.Get("Waiting for game to start"));
			}
		});

		var client = EvvodexClient.Instance.CreateRoomClient(sceneSetup.networkMatch.address);
		// Incoming room messages go through HandleMessage into the network handler, which raises
		// the game events registered below.
		client.OnMessage = HandleMessage;
		client.OnDisconnect += OnDisconnect;
		client.OnConnect += OnConnect;
		client.OnAuthorizationFailed += OnAuthFailed;
		client.OnRoomNotFound += OnRoomNotFound;
		client.OnRoomJoinReject += OnRoomJoinReject;
		client.Init();

		NetworkHandler.Create<GCSNetworkHandler>(sceneSetup.networkMatch);
		((GCSNetworkHandler) NetworkHandler.instance).Client = client;
		// Game-state events (moves, turns, start, end, cancel) go to OnGameEvent; connection,
		// chat, sync, idle and module messages go to OnNetworkEvent.
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.Move, OnGameEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.TurnChanged, OnGameEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.StartGame, OnGameEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.EndOfGame, OnGameEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.GameCancelled, OnGameEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.TeamJoined, OnNetworkEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.TeamLeft, OnNetworkEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.Chat, OnNetworkEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.Sync, OnNetworkEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.IdleTimeout, OnNetworkEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.Connected, OnNetworkEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.Disconnected, OnNetworkEvent);
		NetworkHandler.instance.AddListener(NetworkHandler.GameEvent.ModuleMessage, OnNetworkEvent);
	}

	public void FinalizeInit()
	{
		// Captures the door resting positions before open() shakes them around these values.
		for (int i = 0; i < 2; i++)
		{
			originalDoorPos[i] = doors[i].transform.position;
		}

		if (!doorCanvas.activeSelf)
		{
			doorCanvas.SetActive(true);
		}

		openningDoorsRoutine = StartCoroutine(open());

		// Clan matches lock leaving. A solo clan match uses board 5 and hides teams 1 and 3; a
		// team clan match uses board 6. Other matches use the art for their map id.
		if (sceneSetup.isClanMatch)
		{
			leaveButton.interactable = false;
			leaveDialog.SetActive(false);
			LockBack += 1;
			if (sceneSetup.isSoloClanMatch)
			{
				boardCenter.sprite = ResourceManager.LoadBoardCenter(sceneSetup.match.mapId);
				boardManager.board.sprite = ResourceManager.LoadBoard(5);
				boardManager.SetTeamActive(1, false);
				boardManager.SetTeamActive(3, false);
			}
			else
			{
				boardCenter.sprite = ResourceManager.LoadBoardCenter(sceneSetup.match.mapId);
				boardManager.board.sprite = ResourceManager.LoadBoard(6);
			}
		}
		else
		{
			boardCenter.sprite = ResourceManager.LoadBoardCenter(sceneSetup.match.mapId);
			boardManager.board.sprite = ResourceManager.LoadBoard(sceneSetup.match.mapId);
		}

		// The die starts untouchable; turn handling enables it only for a local player's roll.
		die.SetTouchable(false, 0);

		Resources.UnloadUnusedAssets();
	}

	private void ClanGameEventHandler(string m)
	{
		try
		{
			// Push messages are JSON with a type and a body. Unknown types are ignored, and any
			// parse or handling exception is logged so the finder stays open.
			var msg = JsonConvert.DeserializeObject<DirectMessage>(m);
			switch (msg.type)
			{
				case "ClanMatchTeammateFound":
					var foundParticipant = JsonConvert.DeserializeObject<MatchParticipant<GamePlayUserProfile>>(msg.body
						.ToString());
					Debug.Log("Found Teammate : \n" + msg.body?.ToString());
					teamFinderPopupController.TeammateFound(foundParticipant.metaData);
					// The teammate is placed at team index 2 and the local user at 0, so both sit
					// on the even side of the board.
					foundParticipant.metaData.teamIndex = 2;

					var myData = GamePlayUserProfile.CreateFromProfile(UserProfile.instance, 0);
					myData.clanBadgeItems = UserProfile.instance.clan.badge_items;
					OnUsersInfoChanged(new List<GamePlayUserProfile>() {myData, foundParticipant.metaData});
					break;
				case "RequestMatchAbort":
					Debug.Log("Request Match Abort");
					teamFinderPopupController.Close();
					EvvodexClient.Instance.EventPush.OnEventReceived -= ClanGameEventHandler;
					GoToMainMenu(true);
					break;
				case "ClanMatchTeamResult":
					Debug.Log("Found Opponent : \n" + msg.body?.ToString());
					var nmatch = JsonConvert.DeserializeObject<NetworkMatch>(msg.body.ToString());
					sceneSetup.networkMatch = nmatch;

					// The participant with the user's id is marked local, and its team index
					// becomes the local index used by every later turn check.
					for (int i = 0; i < nmatch.participants.Count; i++)
						if (nmatch.participants[i].userId == UserProfile.instance.userId)
						{
							nmatch.participants[i].local = true;
							sceneSetup.localTeamIndex = nmatch.participants[i].teamIndex;
						}

					// The order matters: the lineup is drawn, the board art and doors are set by
					// FinalizeInit, the finder closes, the room is joined, and only then does the
					// handler unsubscribe.
					OnUsersInfoChanged(nmatch.participants);
					FinalizeInit();
					teamFinderPopupController.Close();
					ConnectToMatch();
					EvvodexClient.Instance.EventPush.OnEventReceived -= ClanGameEventHandler;
					break;
				case "ClanMatchSoloResult":
					Debug.Log("Found Solo Opponent : \n" + msg.body?.ToString());
					var soloNMatch = JsonConvert.DeserializeObject<NetworkMatch>(msg.body.ToString());
					sceneSetup.networkMatch = soloNMatch;

					for (int i = 0; i < soloNMatch.participants.Count; i++)
						if (soloNMatch.participants[i].userId == UserProfile.instance.userId)
						{
							soloNMatch.participants[i].local = true;
							sceneSetup.localTeamIndex = soloNMatch.participants[i].teamIndex;
						}

					OnUsersInfoChanged(soloNMatch.participants);
					FinalizeInit();
					teamFinderPopupController.Close();
					ConnectToMatch();
					EvvodexClient.Instance.EventPush.OnEventReceived -= ClanGameEventHandler;
					break;
				case "ClanMatchFinalTracker":
					// Only the tracker's expiry is used, to drive the finder's countdown.
					var tracker = JsonConvert.DeserializeObject<MencherzMatchMakingTracker>(msg.body.ToString());
					teamFinderPopupController.GotTrackerTimer(tracker.expiry);
					break;
			}
		}
		catch (Exception e)
		{
			Debug.Log("Handled Exception in ClanGameEventHandler : " + e.Message);
		}
	}

	private void updateEarlyStartButton()
	{
		// The button is shown only to the sender, when at least two have accepted but not all. For
		// example, with 4 participants and 2 accepted it is shown; with all 4 accepted it is
		// hidden.
		var invitation = sceneSetup.friendlyInvitation;
		var acceptedCount = invitation.participantsStatus.Values.Count(x => x == MatchInvitation.Status.Accepted);
		Debug.LogFormat("accepted count: {0}, is sender: {1}, participant count: {2}", acceptedCount, invitation.sender.isCurrentProfile(), invitation.participants.Count);
		earlyStartButton.gameObject.SetActive(invitation.sender.isCurrentProfile() && acceptedCount >= 2 && acceptedCount != invitation.participants.Count);
	}

	public void highlightCell(Vector2 loc, int forTeamIndex)
	{
		// Places a pooled highlighter at the cell's world position in the given team's color; 30
		// is passed through to the highlighter.
		var highlighter = getFromPool();
		highlighter.transform.position = loc;
		highlighter.highlight(forTeamIndex, 30);
	}

	private CellHighlighter getFromPool()
	{
		// Returns the first inactive highlighter. Highlighters are never removed, so the pool only
		// grows to the largest number shown at once.
		foreach (var item in cellHighlighterPool)
			if (!item.gameObject.activeSelf)
				return item;

		var m = Instantiate(cellHighlighterPrefab, boardManager.transform);
		cellHighlighterPool.Add(m);
		return m;
	}

	/// <summary>
	/// Shakes both doors vertically for 3 seconds while the white glow fades. The doors are then
	/// put back at their resting y, marked open, and the door canvas is hidden.
	/// </summary>
	IEnumerator open()
	{
		AudioManager.PlayDoorsOpenning();
		float duration = 3;
		float magnitude = 0.12f;
		float elapsed = 0f;
		doors[0].ignoreLayout = true;

		doors[0].GetComponent<TransformManager>().SetMovement(0);
		doors[1].GetComponent<TransformManager>().SetMovement(0);

		doorDust.Play();
		Color newColor = whiteGlow.color;

		while (elapsed < duration)
		{
			elapsed += Time.deltaTime;
			// Alpha drops by 0.02 per frame, not per second, so the glow fades from 1 to 0 in 50
			// frames whatever the frame rate.
			newColor.a = Mathf.Clamp(newColor.a -= 0.02f, 0f, 1f);
			whiteGlow.color = newColor;
			// A random offset in [-0.06, 0.06) from magnitude 0.12, applied equally to both doors
			// so they jitter together.
			float damper = UnityEngine.Random.value * magnitude - magnitude / 2;
			doors[0].transform.position = new Vector3(doors[0].transform.position.x,
				originalDoorPos[0].y + damper, doors[0].transform.position.z);
			doors[1].transform.position = new Vector3(doors[1].transform.position.x,
				originalDoorPos[1].y + damper, doors[1].transform.position.z);
			yield return new WaitForEndOfFrame();
		}

		doors[0].transform.position = new Vector3(doors[0].transform.position.x,
			originalDoorPos[0].y, doors[0].transform.position.z);
		doors[1].transform.position = new Vector3(doors[1].transform.position.x,
			originalDoorPos[1].y, doors[1].transform.position.z);
		yield return null;
		doorOpen = true;

		doorCanvas.SetActive(false);
	}

	/// <summary>
	/// Shows the door canvas again and moves both doors back to their resting positions over 0.5
	/// seconds. The menu scene is loaded only after the closing wait.
	/// </summary>
	IEnumerator close()
	{
		doorCanvas.SetActive(true);
		doorParticle.SetActive(false);
		whiteGlow.gameObject.SetActive(false);

		AudioManager.PlayDoorsClosing();
		float duration = 0.5f;
		float elapsed = 0f;

		doors[0].ignoreLayout = true;

		doors[0].GetComponent<TransformManager>()
			.SetMovementFromToPositionWithSpeed(0, originalDoorPos[0], duration);
		doors[1].GetComponent<TransformManager>()
			.SetMovementFromToPositionWithSpeed(0, originalDoorPos[1], duration);
		// The doors are also snapped to their resting y right away, before the timed wait.
		doors[0].transform.position = new Vector3(doors[0].transform.position.x,
			originalDoorPos[0].y, doors[0].transform.position.z);
		doors[1].transform.position = new Vector3(doors[1].transform.position.x,
			originalDoorPos[1].y, doors[1].transform.position.z);

		while (elapsed < duration)
		{
			elapsed += Time.deltaTime;
			yield return new WaitForEndOfFrame();
		}

		doors[0].transform.position = new Vector3(doors[0].transform.position.x,
			originalDoorPos[0].y, doors[0].transform.position.z);
		doors[1].transform.position = new Vector3(doors[1].transform.position.x,
			originalDoorPos[1].y, doors[1].transform.position.z);
		yield return null;
		doorOpen = false;
		SceneManager.LoadSceneAsync("menuScene");
	}

	void Update()
	{
		// Offline games do no per-frame work here; the pre-game timer, turn timeout checks and
		// reconnection labels below only run online.
		if (sceneSetup.isOffline) return;


		if (!gameStarted && !gameEnded)
		{
			if (preGameTimerRunning)
			{
				// Remaining seconds are clamped at zero and shown truncated; for example, 7.8
				// seconds shows 7.
				var totalSeconds = (preGameTargetTime - ApiConnector.CurrentUtc).TotalSeconds;
				if (totalSeconds < 0)
					totalSeconds = 0;
				var txt = Localize.Get("Your color is ");
				txt += teamColorNamesFormatted[sceneSetup.localTeamIndex];
				txt += "\n" + Localize.Get("Waiting for opponents {0}", (int) totalSeconds);

				// In the last 6 seconds leaving is locked and the leave dialog is closed. At
				// exactly 0 this no longer fires.
				if ((totalSeconds <= 6) && (totalSeconds > 0))
				{
					leaveButton.interactable = false;
					leaveDialog.SetActive(false);
				}

				setStatus(txt);
			}
		}
		else if (gameStarted && !gameEnded)
		{
			// The latency tip is shown while measured latency is 2000 ms or more.
			latecyTip.SetActive(!sceneSetup.isOffline && NetworkHandler.instance.latencyMs >= 2000);

			// Latency is passed as an allowance to the timeout check.
			if (gameLogic.checkTimeout(sceneSetup.isOffline ? 0 : NetworkHandler.instance.latencyMs))
			{
				if (!clientSideTimedOut)
				{
					Debug.Log("Client side timed out");
					clientSideTimedOut = true;
					boardManager.DisableAllPiecesTouch();
					die.SetTouchable(false, gameLogic.currentTurn);

					// Offline, the client applies the timeout to the model itself, raises the
					// TurnChanged event, and ends the game if the timeout left a winner.
					if (sceneSetup.isOffline)
					{
						// Turn timeout offline handling
						var timedOutTeamIndex = gameLogic.currentTurn;
						var result = gameLogic.timeOut();
						var winTeamIndex = -1;
						if (gameLogic.checkWin())
							winTeamIndex = gameLogic.currentTurn;
						OnGameEvent(NetworkHandler.GameEvent.TurnChanged,
							new NetworkHandler.TurnChangedParams()
							{
								timeoutTeamIndex = timedOutTeamIndex,
								dieNumber = -1,
								isDieRoll = result.nextIsDieRoll,
								teamIndex = result.nextTurn
							});
						if (winTeamIndex != -1)
							OnGameEvent(NetworkHandler.GameEvent.EndOfGame,
								new NetworkHandler.EndOfGameParams()
								{
									teamIndex = gameLogic.currentTurn
								});
					}
					else if (gameLogic.currentTurn == sceneSetup.localTeamIndex)
					{
						// Turn timeout online handling
						NetworkHandler.instance.HandleTimeout();
					}
				}
			}
			else
			{
				clientSideTimedOut = false;
			}

			// Remaining time as a fraction of the turn time; for example, 7500 ms left of 15000
			// fills the current team's timer to 0.5.
			var f = (float) gameLogic.getRemainingTimeMs() / gameLogic.turnTime;
			boardManager.teams[gameLogic.currentTurn].timerImage.fillAmount = f;
		}

		// Every team whose reconnection deadline is still in the future shows a whole-second
		// countdown.
		foreach (var t in sceneSetup.teams)
			if (t != null)
			{
				var team = boardManager.teams[t.teamIndex];
				if (team.reconnectionTimeStamp > ApiConnector.CurrentUtc)
				{
					var remainingSec = (team.reconnectionTimeStamp - ApiConnector.CurrentUtc).TotalSeconds;
					if (remainingSec < 0)
						remainingSec = 0;

					team.SetStatus(Localize.Get("Waiting for reconnection {0}", (int) remainingSec));
				}
			}
	}

	void sendTextMessage(string msg)
	{
		// Online, the censored text is sent. The message is then shown locally through the same
		// chat path as a received one, which censors it again before display.
		if (!sceneSetup.isOffline)
			NetworkHandler.instance.HandleChat(WordChecker.CensorText(msg));
		OnNetworkEvent(NetworkHandler.GameEvent.Chat,
			new NetworkHandler.ChatReceivedParams
			{
				teamIndex = sceneSetup.localTeamIndex,
				message = msg
			});
	}

	public void SendTextMessage(PersianText ptext)
	{
		// Preset message buttons pass their label; the preset panel closes after sending.
		sendTextMessage(ptext.RawText);
		preWrittenChatMessages.SetActive(false);
	}

	public void OpenChatBox()
	{
		// Free text entry is offered only when chat is open for this game; otherwise the preset
		// message panel is shown.
		if (sceneSetup.IsChatOpen)
		{
			StartCoroutine(
				TextInput.GetText(Localize.Get("Enter text"),
					txt =>
					{
						if (!string.IsNullOrEmpty(txt))
							sendTextMessage(WordChecker.CensorText(txt));
					}));
		}
		else
		{
			preWrittenChatMessages.SetActive(true);
		}
	}

	public void PieceTouched(Piece piece)
	{
		// Online, the move is sent and then applied locally at once through OnGameEvent, the same
		// path offline moves take.
		if (!sceneSetup.isOffline)
			NetworkHandler.instance.HandleMove(piece.PieceIndex);
		OnGameEvent(NetworkHandler.GameEvent.Move,
			new NetworkHandler.MoveParams
			{
				teamIndex = piece.TeamIndex,
				pieceIndex = piece.PieceIndex
			});
	}

	public void DieTouched()
	{
		// The roll animation starts and the die is locked right away. Online, the number comes
		// back in a TurnChanged event, which stops the animation on it.
		die.StartRoll();
		die.SetTouchable(false, gameLogic.currentTurn);

		if (!sceneSetup.isOffline)
		{
			Debug.Log("DIE ROLL");
			NetworkHandler.instance.HandleDieRoll();

			return;
		}

		// Offline, the roll is resolved locally and replayed as a TurnChanged event carrying the
		// die number, so both modes share one display path.
		gameLogic.getDieNumber();
		var result = gameLogic.rollDie(gameLogic.currentTurn);
		// OffLine handling
		OnGameEvent(NetworkHandler.GameEvent.TurnChanged, new NetworkHandler.TurnChangedParams
		{
			dieNumber = gameLogic.currentDieNumber,
			isDieRoll = result.nextIsDieRoll,
			teamIndex = result.nextTurn,
			sync = null,
			timeoutTeamIndex = -1
		});
	}

	public void OnGameEvent(NetworkHandler.GameEvent e, NetworkHandler.BaseEventParams p)
	{
		// Moves, turn changes, the start, the end and cancellation all pass through here, whether
		// they come from the network or are raised locally.
		if (e == NetworkHandler.GameEvent.Move)
		{
			var param = p as NetworkHandler.MoveParams;
			// The mover's pieces are locked first so no second touch can start while the animation
			// runs.
			foreach (var piece in boardManager.teams[param.teamIndex].pieces)
				piece.SetTouchable(false);

			List<GameLogic.Cell> movePath;
			GameLogic.Piece beatenPiece;
			// The model applies the move and reports the path and any beaten piece; a null path
			// means the model rejected the move.
			gameLogic.movePiece(param.teamIndex, param.pieceIndex, out movePath, out beatenPiece);

			if (movePath != null)
			{
				Piece beatenPieceVisual = null;
				if (beatenPiece != null)
				{
					beatenPieceVisual = boardManager.teams[beatenPiece.team.teamIndex].pieces[beatenPiece.pieceIndex];
					// A capture made by the local team adds 100 to the score.
					if (sceneSetup.localTeamIndex == param.teamIndex)
					{
						GameScoreController.AddScore(100);
						Debug.Log("Current score is : " + GameScoreController.GetScore());
					}
				}

				// Only the local team's moves report completion to the network, so exactly one
				// client sends the move-finished message.
				MovePiece(boardManager.teams[param.teamIndex].pieces[param.pieceIndex], movePath,
					beatenPieceVisual, false, (param.teamIndex == sceneSetup.localTeamIndex));
			}
			else
			{
				Debug.LogError("Illegal move, movePath is null!");
			}
		}
		else if (e == NetworkHandler.GameEvent.TurnChanged)
		{
			var param = p as NetworkHandler.TurnChangedParams;
			GameLogic.ActionResult dieRollResult = null;
			var waitBeforeSync = 0f;


			// Every team's timer restarts on each turn change, and any tip on screen is cleared.
			foreach (var t in gameLogic.teams)
				if (t != null) t.resetTimer();
			ShowTipBox("", -1);
			if (param.timeoutTeamIndex != -1)
			{
				// Timeout handling
				var timedOutTeamIndex = param.timeoutTeamIndex;

				// Online, the model applies the timeout here. Offline, Update has already applied
				// it, so the result is rebuilt from the model's current state.
				GameLogic.ActionResult result;
				if (!sceneSetup.isOffline)
					result = gameLogic.timeOut();
				else
				{
					result = new GameLogic.ActionResult
					{
						illegal = false,
						nextTurn = param.teamIndex,
						nextIsDieRoll = gameLogic.currentIsDieRoll,
						teamKicked = gameLogic.teams[timedOutTeamIndex].isKicked()
					};
				}

				boardManager.SyncTeamGems(timedOutTeamIndex, gameLogic.teams[timedOutTeamIndex].warnings);

				// The model has already kicked the team, so only the visual return of its pieces
				// to base is run.
				if (result.teamKicked)
					kickTeam(timedOutTeamIndex, true);

				if (sceneSetup.teams[timedOutTeamIndex].local)
					giveWarning(gameLogic.teams[timedOutTeamIndex].warnings);
			}

			if (param.teamIndex != -1)
			{
				// A CPU roll waits 0.5 seconds and then until the die has stopped flipping, so the
				// animations do not overlap.
				if ((param.isDieRoll) && (sceneSetup.teams[param.teamIndex].cpu))
				{
					StartCoroutine(Utils.DoDelayed(0.5f, () =>
					{
						StartCoroutine(Utils.DoAfterCondition(DieTouched, () => !die.IsFlipping()));
					}));
				}

				// A die number other than -1 means this event carries a roll result. Online, it is
				// applied to the model here; offline, DieTouched already applied it.
				if (param.dieNumber != -1)
				{
					gameLogic.currentDieNumber = param.dieNumber;
					var currentTurn = gameLogic.currentTurn;
					if (!sceneSetup.isOffline)
						dieRollResult = gameLogic.rollDie(gameLogic.currentTurn);
					// A roll already animating is stopped on the number within 0.2 seconds;
					// otherwise a quick 0.1 second roll is played. The board sync waits the same
					// time.
					if (die.isRolling)
					{
						die.StopRoll(param.dieNumber, 0.2f);
						waitBeforeSync = 0.2f;
					}
					else
					{
						die.Roll(param.dieNumber, 0.1f);
						waitBeforeSync = 0.1f;
					}

					// A changed turn after rolling means there was nothing to move; 0.7 seconds
					// are added so the die stays visible, for example 0.2 + 0.7 = 0.9 seconds.
					if (currentTurn != gameLogic.currentTurn)
					{
						Debug.Log("No available moves, waiting a little more");
						waitBeforeSync += 0.7f;
					}
				}

				if ((!param.isDieRoll) && (sceneSetup.teams[param.teamIndex].local))
				{
					// A local CPU team picks a random movable piece and plays it after 0.5
					// seconds.
					var movablePieces = gameLogic.teams[param.teamIndex].getMovablePieces(param.dieNumber);
					if (sceneSetup.teams[param.teamIndex].cpu)
					{
						var pieceIndex = movablePieces[UnityEngine.Random.Range(0, movablePieces.Length)].pieceIndex;

						StartCoroutine(Utils.DoDelayed(0.5f,
							() => { PieceTouched(boardManager.teams[param.teamIndex].pieces[pieceIndex]); }));
					}
				}
			}

			var isSyncRequired = false;
			if (param.sync != null)
			{
				// A server snapshot that differs from the model makes the sync required: running
				// animations are stopped and the board is snapped at once. Otherwise the board is
				// redrawn after waitBeforeSync.
				isSyncRequired = gameLogic.sync(param.sync);
			}

			if (currentDelayedSync != null)
				StopCoroutine(currentDelayedSync);

			if (isSyncRequired)
			{
				stopMoveRoutines();
				ShowTipBox(Localize.Get("Synchronizing"), 1, true);
				boardManager.Sync(gameLogic, isSyncRequired);
			}
			else
			{
				currentDelayedSync = StartCoroutine(Utils.DoDelayed(waitBeforeSync, () =>
				{
					boardManager.Sync(gameLogic, false);
					currentDelayedSync = null;
				}));
			}

			if (dieRollResult != null && sceneSetup.isOffline)
				OnGameEvent(NetworkHandler.GameEvent.TurnChanged,
					new NetworkHandler.TurnChangedParams
					{
						isDieRoll = dieRollResult.nextIsDieRoll,
						dieNumber = -1,
						timeoutTeamIndex = -1,
						sync = null,
						teamIndex = dieRollResult.nextTurn,
					});

			lastTurn = gameLogic.currentTurn;
		}
		else if (e == NetworkHandler.GameEvent.StartGame)
		{
			var param = p as NetworkHandler.StartGameParams;
			// Participants missing from the server's team list are marked as failed to connect and
			// removed from the board 5 seconds later.
			gameStartReceived = true;
			Resources.UnloadUnusedAssets();
			if (!sceneSetup.isOffline)
			{
				foreach (var team in sceneSetup.networkMatch.participants)
				{
					var ti = team.teamIndex;
					if (!param.teams.Contains(team.teamIndex))
					{
						boardManager.teams[ti].SetStatus(Localize.Get("Failed to connect"));
						StartCoroutine(Utils.DoDelayed(5, () =>
						{
							boardManager.teams[ti].SetStatus("");
							boardManager.SetTeamActive(ti, false);
						}));

					}
					else
						boardManager.teams[ti].SetStatus("");
				}
			}

			var dieTypes = new int[sceneSetup.teams.Length];

			for (int i = 0; i < dieTypes.Length; i++)
			{
				// Empty slots get die type 12; the others use their profile's die.
				dieTypes[i] = sceneSetup.teams[i] == null ? 12 : sceneSetup.teams[i].die;
			}

			die.initializeAllDice(dieTypes);
			setStatus("");

			// The co-op lobby is hidden halfway through the start delay; for example, 6000 ms
			// hides it after 3 seconds.
			StartCoroutine(Utils.DoDelayed(param.startDelayMs / 2000f, () => { coOpContainer.SetActive(false); }));

			gameLogic = new GameLogic(param.teams.ToArray(), param.turnTimeMs, sceneSetup.match.gameMode == Match.GameMode.coop, sceneSetup.match.pieceCount);
			gameLogic.getFirstTurn();
			// The start delay is added to the first team's deadline so the countdown does not
			// count against its turn.
			gameLogic.teams[gameLogic.currentTurn].timeoutTs += param.startDelayMs;
			preGameTimerRunning = false;
			touchBlocker.SetActive(true);

			// Clan games deduct one ticket from the local profile when the game starts.
			if (!sceneSetup.isOffline && sceneSetup.isClanMatch)
				UserProfile.instance.tickets -= 1;

			// Start ScoreModule if match is ScoreModule+
			if (sceneSetup.networkMatch != null && sceneSetup.networkMatch.match.id == (int)MatchId.scoreEvent)
				ScoreGameController.StartTimer(sceneSetup.networkMatch.match.timerSeconds);
			// The delay is converted to whole seconds by integer division; for example, 4500 ms
			// gives 4.
			startGameCountDown(sceneSetup.localTeamIndex, param.startDelayMs / 1000);
		}
		else if (e == NetworkHandler.GameEvent.EndOfGame)
		{
			// Guarded so that only the first end event is shown. In co-op, the local player also
			// wins when the winner is its teammate.
			if (!gameEnded)
			{
				gameEnded = true;
				var param = p as NetworkHandler.EndOfGameParams;
				var winnerTeam = sceneSetup.teams[param.teamIndex];
				var isWinner = winnerTeam.local;
				if (!isWinner)
					if (sceneSetup.match.gameMode == Match.GameMode.coop)
						if (winnerTeam.GetTeamMateIndex() == sceneSetup.localTeamIndex)
							isWinner = true;
				// Online winners get the prize dialog. Losers, and every offline result, get a
				// text dialog with the winner and the minutes since the local start, rounded up.
				if (isWinner && !sceneSetup.isOffline)
				{
					winDialogue.ShowDialog(sceneSetup.localTeamIndex, winnerTeam, sceneSetup.match, param.prize,
						Mathf.CeilToInt((float) param.duration.TotalMinutes), sceneSetup.isClanMatch);
				}
				else
				{
					var msgText = "\n" + Localize.Get("Winner is {0}\nGame time: {1} minutes",
						              sceneSetup.isClanMatch
							              ? Localize.Get("the opponent clan")
							              : winnerTeam.displayName,
						              Mathf.CeilToInt((float) (ApiConnector.CurrentUtc - gameStartTime).TotalMinutes)) +
					              "";
					AudioManager.PlayLoseGame();
					// If the player is already leaving, the button only closes the dialog instead
					// of navigating again.
					Dialog.OpenDefault(msgText, leavingGameScene ? Localize.Get("Ok") : Localize.Get("Main menu"),
						() =>
						{
							if (!leavingGameScene)
								GoToMainMenu();
						});
				}

				// The network handler is disposed so no further game events arrive after the
				// result.
				if (NetworkHandler.instance != null)
					NetworkHandler.instance.Dispose();
			}
		}
		else if (e == NetworkHandler.GameEvent.GameCancelled)
		{
			// A cancellation is shown only before the local start; after that it is ignored here.
			if (!gameStarted)
			{
				var param = p as NetworkHandler.GameCancelledParams;
				Dialog.OpenDefault(Localize.Get("Game canceled because of : {0}", param.message), Localize.Get("Main menu"),
					() => { GoToMainMenu(true); });
			}
		}
	}

	void OnDisconnect()
	{
		// Ignored before the start and while paused. Clearing shouldBeConnectedState keeps the
		// reconnect banner up until a Connected, Sync, TeamLeft or Chat event sets it again.
		if (gameStarted && !pauseStatus)
		{
			setStatus(Localize.Get("Trying to reconnect"), true);
			isInDisconnectedState = true;
			shouldBeConnectedState = false;
		}
	}

	void OnConnect()
	{
		// After a reconnect during the game, a full sync is requested to catch up on missed
		// events.
		if (gameStarted)
		{
			setStatus("", true);
			if (NetworkHandler.instance != null)
				NetworkHandler.instance.RequestSync();
			shouldBeConnectedState = true;
		}
	}

	void OnAuthFailed()
	{
		Debug.Log("[RoomClient] Auth Failed");
	}

	void OnRoomJoinReject()
	{
		Debug.Log("[RoomClient] Room Join Reject");
	}

	void OnRoomNotFound()
	{
		// The flag makes GoToMainMenu skip leaving matchmaking and its confirmation prompt.
		roomNotFound = true;
		setStatus(Localize.Get("Room Not Found!"), true);

		GoToMainMenu(true);

		Debug.Log("[RoomClient] Room Not Found!");
	}

	void HandleMessage(string message, bool reliable)
	{
		// Each room message is deserialized and passed to the network handler, which raises the
		// matching game event back into this controller. The reliable flag is not used.
		var handler = (GCSNetworkHandler) NetworkHandler.instance;
		var msg = JsonConvert.DeserializeObject<NetworkHandler.NetworkMessage>(message);
		handler.OnRoomMessage(msg.senderId, msg);
	}

	public void OnNetworkEvent(NetworkHandler.GameEvent e, NetworkHandler.BaseEventParams p)
	{
		Debug.Log("$$$$$ Network Event : " + e.ToString() + " $$$$$");
		if (e == NetworkHandler.GameEvent.Sync)
		{
			var param = p as NetworkHandler.SyncParams;
			ShowTipBox(Localize.Get("Synchronizing"), 1, true);
			// A differing snapshot stops running move animations before the board is redrawn from
			// the model.
			var isSyncRequired = gameLogic.sync(param.sync);
			if (isSyncRequired)
			{
				stopMoveRoutines();
			}

			// A die still rolling is stopped on the model's current number.
			if (die.isRolling)
				die.StopRoll(gameLogic.currentDieNumber);
			boardManager.Sync(gameLogic, isSyncRequired);
			shouldBeConnectedState = true;
		}
		else if (e == NetworkHandler.GameEvent.TeamLeft)
		{
			var param = p as NetworkHandler.TeamLeftParams;
			// The team's label reads "Left the game" for 20 seconds, and then the slot is hidden.
			boardManager.teams[param.teamIndex].SetStatus(Localize.Get("Left the game"));
			StartCoroutine(Utils.DoDelayed(20, () =>
			{
				boardManager.teams[param.teamIndex].SetStatus("");
				boardManager.SetTeamActive(param.teamIndex, false);
			}));
			
			// Unlike a timeout, leaving removes the team from the model as well as sending its
			// pieces home.
			kickTeam(param.teamIndex, false);

			// If the leaving team had the turn, the server's snapshot is replayed as a turn
			// change. Snapshot state 0 is treated as a die roll.
			if (param.sync != null)
				if (param.teamIndex == gameLogic.currentTurn)
					OnGameEvent(NetworkHandler.GameEvent.TurnChanged,
						new NetworkHandler.TurnChangedParams
						{
							isDieRoll = param.sync.state == 0,
							dieNumber = -1,
							timeoutTeamIndex = -1,
							sync = param.sync,
							teamIndex = param.sync.turn
						});

			shouldBeConnectedState = true;
		}
		else if (e == NetworkHandler.GameEvent.IdleTimeout)
		{
			Dialog.OpenDefault(Localize.Get("You've left the match"), Localize.Get("Main menu"),
				() => { GoToMainMenu(); });
			NetworkHandler.instance.Dispose();
		}
		else if (e == NetworkHandler.GameEvent.TeamJoined)
		{
			var param = p as NetworkHandler.TeamJoinedParams;
			boardManager.teams[param.teamIndex].SetStatus("");
		}
		else if (e == NetworkHandler.GameEvent.Connected)
		{
			if (gameStarted)
			{
				setStatus("", true);
				if (NetworkHandler.instance != null)
					NetworkHandler.instance.RequestSync();
				shouldBeConnectedState = true;
			}
		}
		else if (e == NetworkHandler.GameEvent.Disconnected)
		{
			Debug.Log("Disconnected event called");
			if (gameStarted)
			{
				setStatus(Localize.Get("Trying to reconnect"), true);
				isInDisconnectedState = true;
				shouldBeConnectedState = true;
			}
		}
		else if (e == NetworkHandler.GameEvent.Chat)
		{
			var param = p as NetworkHandler.ChatReceivedParams;

			// The sender is found by team index in the network match, and messages from muted
			// users are not shown.
			var participant = sceneSetup.networkMatch.participants.Find(x => x.teamIndex == param.teamIndex);
			param.message = WordChecker.CensorText(param.message);

			if (!UserProfile.instance.IsUserMuted(participant.userId))
				boardManager.teams[param.teamIndex].chatBaloon.ShowText(param.message, !sceneSetup.IsChatOpen);

			shouldBeConnectedState = true;
		}
		else if (e == NetworkHandler.GameEvent.ModuleMessage)
		{
			var message = (p as NetworkHandler.ModuleMessage);
			var type = message.Type;
			if (type == "ScoreModule")
			{
				ScoreModuleMessage(p as NetworkHandler.GameScoreModuleMessage);
				
			}
		}
		// A disconnected banner is cleared once a later event during the game marks the connection
		// as good.
		if (gameStarted && shouldBeConnectedState && isInDisconnectedState)
		{
			isInDisconnectedState = false;
			setStatus("", true);
		}
	}

	private void ScoreModuleMessage(NetworkHandler.GameScoreModuleMessage message)
	{
		// Roll rewards wait for the die to stop and play the die particle. Piece rewards wait for
		// the next move to finish and show a star at the last moved piece. Team-left and initial
		// values apply at once.
		switch (message.Reason)
		{
			case "Roll-1":
			case "Roll-6":
				StartCoroutine(Utils.DoAfterCondition(() =>
				{
					dieScoreParticle.Play();
					ScoreGameController.TeamScore(message.Team, message.Amount, message.Reason);
				}, () => !die.isRolling));
				break;
			case "Piece-In":
			case "Piece-End":
			case "Hit":
				// Setting WaitingForMove first means the condition only passes after movePiece
				// next sets Moved.
				pieceMoveState = PieceMoveState.WaitingForMove;
				StartCoroutine(Utils.DoAfterCondition(() =>
				{
					starFadeObject.Init(lastMovingPiece.transform, message.Amount);
					ScoreGameController.TeamScore(message.Team, message.Amount, message.Reason);
				}, () => pieceMoveState == PieceMoveState.Moved));
				break;
			case "Team-Left":
				ScoreGameController.TeamScore(message.Team, message.Amount, message.Reason);
				break;
			case "InitValues":
				ScoreGameController.InitValues(message.Meta.ToObject<Dictionary<string, int>>());
				break;
		}
	}
	
	/// <summary>
	/// Progress of the latest piece animation, written by movePiece and read by ScoreModuleMessage.
	/// </summary>
	public enum PieceMoveState
	{
		WaitingForMove,
		Moving,
		Moved
	}

	public void OnUsersInfoChanged(List<GamePlayUserProfile> profiles)
	{
		// All four slots are cleared first, so the given list fully replaces the lineup.
		for (var i = 0; i < sceneSetup.teams.Length; i++)
		{
			sceneSetup.teams[i] = null;
			boardManager.SetTeamActive(i, false);
		}

		foreach (var profile in profiles)
		{
			sceneSetup.teams[profile.teamIndex] = profile;
			boardManager.SetTeamActive(profile.teamIndex, sceneSetup.teams[profile.teamIndex] != null);
			boardManager.SetTeamStyle(profile);
		}

		// Clan games also show each player's clan badge on its board slot.
		if (sceneSetup.isClanMatch)
		{
			foreach (var profile in profiles)
			{
				boardManager.teams[profile.teamIndex].clanBadge.gameObject.SetActive(true);
				boardManager.teams[profile.teamIndex].clanBadge.SetStyle(profile.clanBadgeItems);
			}
		}

		// In co-op, even team indices (0 and 2) form one side and odd ones (1 and 3) the other.
		// Flags and hints are labeled relative to the local player's side and seat.
		if (sceneSetup.match.gameMode == Match.GameMode.coop)
		{
			foreach (var player in coOpPlayers)
				player.gameObject.SetActive(false);
			foreach (var displayName in coOpDisplayNames)
				displayName.text = (Localize.Get("Finding opponents..."));
			foreach (var user in profiles)
			{
				if (user.isCurrentProfile())
				{
					// For example, a local player at index 2 sees flag 0 as its team, hint 2 as
					// You, hint 0 as Teammate, and hints 1 and 3 as Opponent.
					if (user.teamIndex % 2 == 0)
					{
						flagTexts[0].text = Localize.Get("Your team");
						flagTexts[1].text = Localize.Get("Opponent's team");

						coOpPlayerHints[1].text = Localize.Get("Opponent");
						coOpPlayerHints[3].text = Localize.Get("Opponent");

						if (user.teamIndex == 0)
						{
							coOpPlayerHints[0].text = Localize.Get("You");
							coOpPlayerHints[2].text = Localize.Get("Teammate");
							coOpDisplayNames[2].text = (Localize.Get("Finding a teammate"));
						}
						else
						{
							coOpPlayerHints[2].text = Localize.Get("You");
							coOpPlayerHints[0].text = Localize.Get("Teammate");
							coOpDisplayNames[0].text = (Localize.Get("Finding a teammate"));
						}
					}
					else
					{
						flagTexts[1].text = Localize.Get("Your team");
						flagTexts[0].text = Localize.Get("Opponent's team");

						coOpPlayerHints[0].text = Localize.Get("Opponent");
						coOpPlayerHints[2].text = Localize.Get("Opponent");

						if (user.teamIndex == 1)
						{
							coOpPlayerHints[1].text = Localize.Get("You");
							coOpPlayerHints[3].text = Localize.Get("Teammate");
							coOpDisplayNames[3].text = (Localize.Get("Finding a teammate"));
						}
						else
						{
							coOpPlayerHints[3].text = Localize.Get("You");
							coOpPlayerHints[1].text = Localize.Get("Teammate");
							coOpDisplayNames[1].text = (Localize.Get("Finding a teammate"));
						}
					}
				}

				coOpPlayers[user.teamIndex].gameObject.SetActive(true);
				coOpPlayers[user.teamIndex].setStyle(user);
				coOpDisplayNames[user.teamIndex].text = user.displayName ?? "";

				// Each piece's co-op flag is recreated from the side's prefab (index parity),
				// offset by 0.25 right and 0.25 down, and parented to the piece. Any old flag is
				// destroyed first.
				foreach (var t in boardManager.teams)
				{
					t.coOpFlag.gameObject.SetActive(true);
					foreach (var p in t.pieces)
					{
						if (p.styler.coOpFlag != null) Destroy(p.styler.coOpFlag);
						p.styler.coOpFlag = Instantiate(pieceCoOpFlags[t.teamIndex % 2],
							new Vector3(p.transform.position.x + 0.25f, p.transform.position.y - 0.25f,
								p.transform.position.z), p.transform.rotation);
						p.styler.coOpFlag.transform.SetParent(p.transform, true);
						p.styler.coOpFlag.sortingOrder = 5;
					}
				}
			}
		}
		else
		{
			// Outside co-op, the local team's intro piece is prepared and its board sign is hidden
			// until the start animation lands.
			initStartGamePiece(sceneSetup.localTeamIndex);
			boardManager.teams[sceneSetup.localTeamIndex].sign.gameObject.SetActive(false);
		}
	}

	public void UpdateTouchables()
	{
		// Everything is locked first; only a local human on turn then gets the die, or the pieces
		// the model says can move with the current number.
		boardManager.DisableAllPiecesTouch();
		die.SetTouchable(false, gameLogic.currentTurn);
		chatButton.interactable = true;
		var currentTeam = sceneSetup.teams[gameLogic.currentTurn];

		if ((currentTeam.local) && (!currentTeam.cpu))
		{
			if (gameLogic.currentIsDieRoll)
			{
				ShowTipBox(Localize.Get("Roll"), -1);
				if (Config.inGameTipEnabled) AudioManager.PlayNotification();
				die.SetTouchable(true, gameLogic.currentTurn);
			}
			else
			{
				var movablePieces = gameLogic.teams[gameLogic.currentTurn].getMovablePieces(gameLogic.currentDieNumber);
				{
					foreach (var t in movablePieces)
					{
						boardManager.teams[gameLogic.currentTurn].pieces[t.pieceIndex].SetTouchable(true);
						ShowTipBox(Localize.Get("Move your token"), -1);
					}
				}
			}
		}
	}

	public void setStatus(string status, bool forceShowInGame = false)
	{
		// Once the game has started, status changes are ignored unless forced. The box is hidden
		// when the status is empty, and co-op games mirror the text in the lobby label.
		if (!forceShowInGame && gameStarted)
			return;
		statusBox.SetActive(false);
		statusBar.text = status;
		statusBox.SetActive(!string.IsNullOrEmpty(status));

		if (sceneSetup.match.gameMode == Match.GameMode.coop)
			coOpStatusText.text = status;
	}

	/// <summary>
	/// Navigates to main menu scene
	/// </summary>
	public void GoToMainMenu(bool skipConfirmation = false)
	{
		// Leaving has two phases. During a game, the client reports the leave with the elapsed
		// time and the number of pieces in end cells. Before the start, it leaves matchmaking and
		// may ask for confirmation. The final navigation runs once leaveResponse turns true.
		if (cancelCallbacks) return;

		leavingGameScene = true;
		leaveDialog.SetActive(false);
		bool leaveResponse = true;
		
		if (gameStarted && !gameEnded)
		{
			int touchedCount = 0;
			// Only counted when the model and a valid local team exist.
			if (gameLogic != null && sceneSetup.localTeamIndex >= 0 && gameLogic.teams[sceneSetup.localTeamIndex] != null)
				foreach (var piece in gameLogic.teams[sceneSetup.localTeamIndex].pieces)
					if (piece.currentCell != null && piece.currentCell.endCell)
						touchedCount++;
			var d = ApiConnector.CurrentUtc - gameStartTime;

			if (!sceneSetup.isOffline)
            {
				ApiConnector.Instance.LeaveMatchEconomy(sceneSetup.match.id, d, touchedCount, sceneSetup.isClanMatch);
				NetworkHandler.instance.RequestLeave();
			}
		}

		if (!gameStarted && !roomNotFound)
		{
			leaveResponse = false;

			ApiConnector.Instance.LeaveMatchMaking((exception, result) =>
			{
				// A false result before the local start triggers the coin-loss confirmation,
				// unless it is skipped by the caller or by the remote setting. Only "Yes" lets the
				// exit step run.
				if (!result)
				{
					if (!skipConfirmation &&
					    !(bool) ApiConnector.Instance.GetRemoteSettings("skipCoinLossConfirmation", false))
					{
						DialogText confirmationText =
							new DialogText(Localize.Get(
								"Game is already started and you will lose your coins if you leave now,are you sure you want to leave the game ?"));
						DialogButton yesToLeaveButton = new DialogButton(Localize.Get("Yes"),
							() => { leaveResponse = true; }, true);
						DialogButton noToLeaveButton = new DialogButton(Localize.Get("No"), () => { }, true);

						Dialog.Open(confirmationText, yesToLeaveButton, noToLeaveButton);
					}
					else
					{
						leaveResponse = true;
					}
				}
				else
				{
					leaveResponse = true;
				}
			});
		}

		// The menu's auto-navigation target is chosen in a fixed order: clan, event game,
		// friendly, online matchmaking, then offline.
		StartCoroutine(Utils.DoAfterCondition(() =>
		{
			touchBlocker.SetActive(true);
			leaveDialog.SetActive(false);

			if (Menu.offlineOnly)
			{
				Initializer.Reload();
				return;
			}

			if (sceneSetup.isClanMatch)
			{
				Menu.autoNavigate = "Clan";
			}
			else if (sceneSetup.eventGame != null)
			{
				Menu.autoNavigate = "EventGames";
			}
			else if (sceneSetup.isFriendly)
			{
				Menu.autoNavigate = "PlayWithFriends";
			}
			else if (!sceneSetup.isOffline)
			{
				Menu.autoNavigate = "MatchMaking";
			}
			else
			{
				Menu.autoNavigate = "Offline";
			}

			// If the doors finished opening, they close before the menu loads; otherwise the menu
			// loads directly.
			if (doorOpen)
			{
				if (openningDoorsRoutine != null)
					StopCoroutine(openningDoorsRoutine);
				StartCoroutine(close());
			}
			else
				SceneManager.LoadSceneAsync("menuScene");
		}, () => leaveResponse));
	}

	/// <summary>
	/// Set in OnDestroy; every network and invitation callback checks it first.
	/// </summary>
	bool cancelCallbacks = false;
	/// <summary>
	/// Together with shouldBeConnectedState, decides when the "Trying to reconnect" banner is
	/// cleared in OnNetworkEvent.
	/// </summary>
	bool isInDisconnectedState = false;
	bool shouldBeConnectedState = false;
	/// <summary>
	/// Set by GoToMainMenu; the end-of-game dialog uses it to avoid navigating twice.
	/// </summary>
	bool leavingGameScene = false;

	void OnDestroy()
	{
		cancelCallbacks = true;

		// A sender who leaves a friendly game before it starts cancels the invitation.
		if (!gameStarted && !sceneSetup.isOffline && sceneSetup.friendlyInvitation != null &&
		    sceneSetup.friendlyInvitation.sender.isCurrentProfile())
		{
			sceneSetup.friendlyInvitation.Cancel((error, success) =>
			{
				if (error == null)
					Debug.Log("Cancelled friendly match");
				else
					Debug.LogWarning(error + "");
			});
		}

		if (NetworkHandler.instance != null)
			NetworkHandler.instance.Dispose();
		// Online games that are not friendly also send a friendly-match cancel, with errors only
		// logged. Clearing sceneSetup afterwards means the next game needs a Start* call or
		// InitGeneral's test setup.
		if (sceneSetup.friendlyInvitation == null && !sceneSetup.isOffline)
			ApiConnector.Instance.CancelFriendlyMatch((error, success) =>
			{
				if (error != null)
					Debug.LogWarning(error + "");
			});
		sceneSetup = null;
		Screen.sleepTimeout = SleepTimeout.SystemSetting;
	}

	Coroutine shake;
	/// <summary>
	/// Every piece animation is tracked so a required sync can stop them all at once.
	/// </summary>
	List<Coroutine> moveRoutines = new List<Coroutine>();

	void stopMoveRoutines()
	{
		// Finished routines stay in the list until the next stop clears it.
		foreach (var routine in moveRoutines)
			StopCoroutine(routine);
		moveRoutines.Clear();
	}

	public void MovePiece(Piece piece, List<GameLogic.Cell> movePath, Piece hit, bool syncOnly, bool sendToNetwork)
	{
		// Remembered so piece-based score effects can appear at the piece that moved last.
		lastMovingPiece = piece;
		moveRoutines.Add(StartCoroutine(movePiece(piece, movePath, hit, syncOnly, sendToNetwork)));
	}

	Piece lastMovingPiece;

	IEnumerator movePiece(Piece piece, List<GameLogic.Cell> movePath, Piece hit, bool syncOnly, bool sendToNetwork)
	{
		// Moving and Moved frame the animation for ScoreModuleMessage. A sync-only move ends after
		// the animation, with no turn logic.
		pieceMoveState = PieceMoveState.Moving;
		yield return piece.Move(movePath, hit);
		pieceMoveState = PieceMoveState.Moved;
		
		if (syncOnly)
			yield break;

		// Offline, the client checks for a win; otherwise it finishes the move in the model and
		// raises the next turn locally. Online, only the local mover finishes the move and
		// notifies the server.
		if (sceneSetup.isOffline)
		{
			if (gameLogic.checkWin())
			{
				OnGameEvent(NetworkHandler.GameEvent.EndOfGame,
					new NetworkHandler.EndOfGameParams
					{
						teamIndex = gameLogic.currentTurn
					});
			}
			else
			{
				var result = gameLogic.finishMove(piece.TeamIndex);
				OnGameEvent(NetworkHandler.GameEvent.TurnChanged,
					new NetworkHandler.TurnChangedParams
					{
						dieNumber = -1,
						isDieRoll = result.nextIsDieRoll,
						timeoutTeamIndex = -1,
						teamIndex = result.nextTurn,
						sync = null
					});
			}
		}
		else if (sendToNetwork)
		{
			gameLogic.finishMove(piece.TeamIndex);
			NetworkHandler.instance.HandleMoveFinished();
		}
	}

	IEnumerator movePieceToBase(Piece piece)
	{
		yield return piece.MoveToBase();
	}

	public void ShowTipBox(string msg, float duration, bool showIfDisabled = false, bool up = true)
	{
		// Shown when in-game tips are enabled or when the caller forces it.
		if (Config.inGameTipEnabled | showIfDisabled)
			topTipBox.ShowMessageBox(msg, duration, true);
	}

	void giveWarning(int warningCount)
	{
		// Both tables are indexed directly by the warning count, so counts must be 0 to 4.
		string[] warningCountTextFa = {"", "اول", "دوم", "سوم", "چهارم"};
		string[] warningCountTextEn = {"first", "second", "third", "forth", ""};
		ShowTipBox(
			Localize.Get("You timed out, {0} warning",
				Localize.CurrentLanguage == Localize.Language.persian
					? warningCountTextFa[warningCount]
					: warningCountTextEn[warningCount]), 3);
	}

	void kickTeam(int teamIndex, bool visualOnly)
	{
		// With visualOnly the model is left alone; in both cases every piece of the team animates
		// back to base, tracked with the other move routines.
		if (!visualOnly)
			gameLogic.kickTeam(teamIndex);
		foreach (var piece in boardManager.teams[teamIndex].pieces)
			moveRoutines.Add(StartCoroutine(movePieceToBase(piece)));
	}

	public IEnumerator jollyEffect(GameObject go, float offset, Action action = null, int frames = 3)
	{
		// A second call for an object already animating returns at once.
		if (jollies.Contains(go))
		{
			yield return null;
			yield break;
		}

		jollies.Add(go);

		// Scale steps through +offset, -offset and +offset/2, and then back, each over the given
		// number of frames. For example, scale 1 with offset 0.2 goes 1.2, 0.8, 1.1, then 1.
		Vector2 startScale = go.transform.localScale;
		Vector2 target1Scale = new Vector2(startScale.x + offset, startScale.y + offset);
		Vector2 target2Scale = new Vector2(startScale.x - offset, startScale.y - offset);
		Vector2 target3Scale = new Vector2(startScale.x + offset / 2, startScale.y + offset / 2);

		for (int i = 0; i < frames; i++)
		{
			go.transform.localScale = Vector2.Lerp(startScale, target1Scale, (float) i / frames);
			yield return new WaitForEndOfFrame();
		}

		for (int i = 0; i < frames; i++)
		{
			go.transform.localScale = Vector2.Lerp(target1Scale, target2Scale, (float) i / frames);
			yield return new WaitForEndOfFrame();
		}

		for (int i = 0; i < frames; i++)
		{
			go.transform.localScale = Vector2.Lerp(target2Scale, target3Scale, (float) i / frames);
			yield return new WaitForEndOfFrame();
		}

		for (int i = 0; i < frames; i++)
		{
			go.transform.localScale = Vector2.Lerp(target3Scale, startScale, (float) i / frames);
			yield return new WaitForEndOfFrame();
		}

		go.transform.localScale = startScale;

		if (action != null) action();

		jollies.Remove(go);
	}

	public void shakeBoard()
	{
		// A running shake is stopped first so only one shake moves the board at a time.
		if (shake != null) StopCoroutine(shake);
		shake = StartCoroutine(shakeBoardHorizontally());
	}

	IEnumerator shakeBoardHorizontally()
	{
		float duration = 0.2f;
		float magnitude = 0.03f;
		float elapsed = 0f;
		var originalPos = boardManager.transform.position;
		while (elapsed < duration)
		{
			elapsed += Time.deltaTime;
			// Each frame adds a random x offset in [-0.015, 0.015); the saved position is restored
			// at the end.
			var damper = UnityEngine.Random.value * magnitude - magnitude / 2;
			boardManager.transform.position = new Vector3(boardManager.transform.position.x + damper,
				boardManager.transform.position.y, boardManager.transform.position.z);
			yield return new WaitForEndOfFrame();
		}
        
		boardManager.transform.position = originalPos;
	}

	public void openPlayerCard(int playerIndex)
	{
		// The card opens only during an online game, for another player who is still in the game.
		if (gameStarted && !gameEnded && !sceneSetup.isOffline && playerIndex != sceneSetup.localTeamIndex &&
			gameLogic.teams[playerIndex] != null && boardManager.teams[playerIndex].isInGame)
		{
			playerCard.init(sceneSetup.teams[playerIndex], sceneSetup.match.textChatOpen);
			playerCard.gameObject.SetActive(true);
		}
	}


	private void showStartGameCoinChange()
	{
		// The currency pops in from zero scale and shows the balance before the entry fee. It then
		// animates down to the current coins while the fee floats up. For example, 900 coins with
		// a 100 entry shows 1000, then 900.
		startCurrency.lockUpdate = true;
		startCurrency.gameObject.SetActive(true);

		var normalScale = startCurrency.transform.localScale;
		var zoomedScale = new Vector3(0, 0, 1);

		startCurrency.transform.localScale = zoomedScale;
		startCurrency.coinText.text = (UserProfile.instance.coins + sceneSetup.match.entry) + "";

		StartCoroutine(Utils.DoOverTime(0.2f, t =>
		{
			startCurrency.transform.localScale = Vector3.Lerp(zoomedScale, normalScale, t);
		}, () =>
		{
			startCurrency.transform.localScale = normalScale;

			matchEntryText.gameObject.SetActive(true);
			matchEntryText.text = (sceneSetup.match.entry + "");

			StartCoroutine(Utils.DoOverTime(1.5f, t =>
			{
				matchEntryText.transform.position += Vector3.up * 0.03f;
				// The entry text fades only in the last 20% of the float; at t 0.9 its color is
				// multiplied by 0.1.
				if (t > 0.8)
					matchEntryText.color = ColorSetter.GetColor(ColorPallete.UIText) * (1 - t);
			}, () => { matchEntryText.gameObject.SetActive(false); }));
			startCurrency.AnimateChange(UserProfile.instance.coins + sceneSetup.match.entry, UserProfile.instance.coins,
				() =>
				{
					StartCoroutine(Utils.DoOverTime(1f, t =>
					{
						// The currency shrinks in the last 40% of the second. Leaving is then
						// unlocked and LockBack is reset.
						if (t > 0.6f)
							startCurrency.transform.localScale = Vector3.Lerp(normalScale, zoomedScale, t);
					}, () =>
					{
						startCurrency.gameObject.SetActive(false);
						leaveButton.interactable = true;
						LockBack = 0;
					}));
				});
		}));
	}

	Vector3 startGamePieceInitPos;

	private void initStartGamePiece(int teamIndex)
	{
		startGamePiece.SetActive(true);
		// The intro piece uses the user's own style for the given team, with a white sigil and a
		// particle in the team color.
		startGamePieceStyler.setStyle(UserProfile.instance.GetGamePlayClone(teamIndex));
		startGamePieceStyler.sigil.color = Color.white;

		var m = startGamePieceParticle.main;
		m.startColor = ColorSetter.getTeamColor(teamIndex);
		startGamePieceInitPos = startGamePiece.transform.position;
	}

	/// <summary>
	/// Makes the intro piece's dispose sequence run once per controller; later calls return at
	/// once.
	/// </summary>
	private bool disposing = false;

	private void disposeStartGamePiece()
	{
		if (disposing)
			return;
		disposing = true;
		// The piece grows to 1.1 over 0.5 seconds, waits 0.2, shrinks back over 0.2, stops its
		// particles and hides the shadow and styler, and is hidden 1.2 seconds later.
		StartCoroutine(Utils.DoOverTime(0.5f,
			dt => { startGamePiece.transform.localScale = Vector2.Lerp(new Vector2(1, 1), new Vector2(1.1f, 1.1f), dt); },
			() =>
			{
				StartCoroutine(Utils.DoDelayed(0.2f, () =>
				{
					StartCoroutine(Utils.DoOverTime(0.2f,
						dt =>
						{
							startGamePiece.transform.localScale = Vector2.Lerp(new Vector2(1.1f, 1.1f), new Vector2(1, 1),
								dt);
						},
						() =>
						{
							var em = startGamePieceParticle.emission;
							em.enabled = false;
							startGamePieceShadow.SetActive(false);
							startGamePieceParticle.GetComponent<Renderer>().sortingLayerName = "UI";
							startGamePieceStyler.gameObject.SetActive(false);
							StartCoroutine(Utils.DoOverTime(1.2f, dt =>
							{
							}, () =>
							{
								startGamePieceStyler.gameObject.SetActive(false);
								startGamePiece.SetActive(false);
							}, false));
						}, false));
				}));
			}, false));
	}

	private bool[] countDownsDone = new bool[4];

	private void dramaticStartGameCountDown(int number)
	{
		// Each number from 0 to 3 is shown once, scaling from 3 down to 0.3 over 0.7 seconds.
		if (!countDownsDone[number])
		{
			countDownsDone[number] = true;
			countDownText.gameObject.SetActive(true);
			countDownText.text = number + "";
			StartCoroutine(Utils.DoOverTime(0.7f,
				dt =>
				{
					countDownText.transform.localScale = Vector2.Lerp(new Vector2(3, 3), new Vector2(0.3f, 0.3f), dt);
				},
				() => { countDownText.transform.localScale = new Vector2(0, 0); }, false));
		}
	}

	private void startGameCountDown(int teamIndex, int startDelay)
	{
		boardManager.teams[teamIndex].sign.gameObject.SetActive(false);

		// The intro piece flies to its team's target along the curve in 0.7 seconds. Then the
		// board sign returns with the bloom material, and online non-clan games show the entry-fee
		// animation.
		initStartGamePiece(teamIndex);
		StartCoroutine(Utils.DoOverTime(0.7f,
			dt =>
			{
				startGamePiece.transform.position = Vector3.Lerp(startGamePieceInitPos,
					startPieceLocationTargets[teamIndex].transform.position, startGamePieceCurve.Evaluate(dt));
			},
			() =>
			{
				boardManager.teams[teamIndex].sign.gameObject.SetActive(true);
				disposeStartGamePiece();
				boardManager.teams[teamIndex].sign.styler.bloomer.targetRenderers[0].material = teamSignBloomMaterial;
				boardManager.teams[teamIndex].sign.styler.bloomer.targetRenderers[1].material = teamSignBloomMaterial;
                
				if (!sceneSetup.isOffline && !sceneSetup.isClanMatch)
					showStartGameCoinChange();
			}, false));

		// The countdown runs in unscaled time over startDelay seconds, with no status while
		// disconnected. When it ends, the board is unlocked, gameStarted is set, and offline play
		// raises the first roll turn.
		StartCoroutine(Utils.DoOverUnscaledTime(startDelay, dt =>
		{
			if (!isInDisconnectedState)
			{
				// The shown seconds count down from 3 whatever the delay; at dt 0.5 the value 1.5
				// rounds to 2.
				var secRemaining = Mathf.RoundToInt(Mathf.Lerp(3000, 0, dt) / 1000);
				var txt = Localize.Get("Game starts in {0} seconds", secRemaining);
				setStatus(txt);
			}
		}, () =>
		{
			setStatus("");
			disposeStartGamePiece();
			touchBlocker.SetActive(false);
			gameStartTime = ApiConnector.CurrentUtc;
			gameStarted = true;
			if (sceneSetup.isOffline)
				OnGameEvent(NetworkHandler.GameEvent.TurnChanged,
					new NetworkHandler.TurnChangedParams
					{
						dieNumber = -1,
						timeoutTeamIndex = -1,
						sync = null,
						teamIndex = gameLogic.currentTurn,
						isDieRoll = true
					});
		}, false));
	}

	/// <summary>
	/// Everything a game scene needs across the load: the four team slots, the local index, the
	/// match and its network or invitation state.
	/// </summary>
	public class SceneSetup
	{
		public GamePlayUserProfile[] teams;
		public int localTeamIndex;
		public Match match;
        public EventGame eventGame;
		public NetworkMatch networkMatch;
		public GCSMatchInvitation friendlyInvitation;
		public bool isClanMatch;
		public bool isSoloClanMatch = false;
		/// <summary>
		/// Both flags are derived from the match id, so match must be set before they are read.
		/// </summary>
		public bool isOffline => match.id == (int)MatchId.offline;
		public bool isFriendly => match.id == (int)MatchId.friendly;

		/// <summary>
		/// True for friendly games and for matches whose text chat is open; otherwise chat is
		/// limited to preset messages.
		/// </summary>
		public bool IsChatOpen
		{
			get
			{
				return sceneSetup.isFriendly || sceneSetup.match.textChatOpen;
			}
		}
	}
}
