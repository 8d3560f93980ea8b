using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;
using System.Linq;
using APIConnector;
using UnityEngine.Events;
using EvvodexUnity;
using System.Threading.Tasks;
using static EvvodexUnity.Internal.PrivelixGameCenter;
using EvvodexUnity.Models;
using NDradaFen;
using GCS.Common;

public class Initializer : MonoBehaviour
{
	public enum AccountChangeState
    {
		None,
		GetUserData,
		ChooseMethod,
		GetTempPass
    }

	public static Initializer instance {
		get {
			if(_instance == null)
				_instance = FindObjectOfType<Initializer>();
			return _instance;
		}
	}

	public static bool didInit;
	public static bool initializing;

	public Text status;

	public Canvas canvas;
	public DialogueBox dialogueBox;
	public Text versionText;
	
	Coroutine loadingDotter;

	string statusMsg;
	public ReferenceHelper inputPage;
	public InputField inputPageInput;
	public ReferenceHelper verificationPage;
	public InputField verificationPageInput;
	public GameObject loginWithOldUserButton;
	public GameObject offlineButton;

	const string key_AccountChangeUser = nameof(Initializer) + ".AccountChangeUser";
	const string key_AccountChangeMethod = nameof(Initializer) + ".AccountChangeMethod";
	const string key_AccountChangeState = nameof(Initializer) + ".AccountChangeState";

	const string key_OldUserId = nameof(Initializer) + ".OldUserId";
	const string key_OldLoginToken = nameof(Initializer) + ".OldToken";

	APIConnector.UserProfile recoveryUser = null;

	public GameObject pagesBackTint;

	public GameObject recoveryOptionsPage;
	public Transform recoveryOptionsContainer;
	public ReferenceHelper recoveryOptionPrefab;

	public AccountVerification inputAndVerification;

	public static DateTime lastLoginTime;

	static Initializer _instance;

    public static void Reload()
    {
        if (instance != null)
            instance.StopAllCoroutines();

        SceneManager.LoadScene("initScene");
    }

	public static void ReloadAsync()
	{
		if(instance != null)
			instance.StopAllCoroutines();
		
		OverlayCanvas.setLoading(true);

		SceneManager.LoadSceneAsync("initScene");
	}

    void Awake()
    {
        if (OverlayCanvas.instance == null)
            SceneManager.LoadScene("LoadingScene");

        initializing = true;
        Menu.offlineOnly = false;

        if((float)Screen.width / Screen.height < 0.5625f)
            Screen.fullScreen = false;

        OverlayCanvas.setLoading(false);
    }

    public static void StartChangeAccount()
    {
		Config.SetPref(key_AccountChangeState, AccountChangeState.ChooseMethod);
        Config.RemovePref(key_AccountChangeMethod);
        Config.RemovePref(key_AccountChangeUser);
        Config.SetPref(key_OldUserId, EvvodexClient.Instance.Authentication.UserId);
		Config.SetPref(key_OldLoginToken, EvvodexClient.Instance.Authentication.LoginToken);
		APIConnector.ApiConnector.Instance.Logout(Reload, true);		
    }

	void clearOldLogin()
    {
		Config.RemovePref(key_OldUserId);
		Config.RemovePref(key_OldLoginToken);
    }

    public void reviveOldLogin()
    {
		Config.RemovePref(key_AccountChangeState);
		Reload();
    }

    void showRecoveryError(ApiException error)
    {
        OverlayCanvas.setLoading(false);
        Dialog.Open(
			Dialog.GetTextElement(error?.ToString() ?? ""),
			Dialog.GetButtonElement(Localize.Get("Cancel"), delegate {
				if(Config.GetPref<string>(key_OldUserId) == null)
				{
					Config.SetPref(key_AccountChangeState, AccountChangeState.None);
					Config.RemovePref(key_AccountChangeUser);
					Config.RemovePref(key_AccountChangeMethod);
					Start();
				}
			}),
			Dialog.GetButtonElement(Localize.Get("Try again"), Start)
		);
    }

	async void Start()
    {
		OverlayCanvas.setLoading(false);

		versionText.text = "V " + Application.version;

#if !UNITY_EDITOR
		if(Application.identifier != "com.privelix.mencherz" && Application.identifier != "com.ralrenix.mencherz")
		{
			Debug.LogError("Invalid identifier!");
			AnalyticsHandler.ViolationDetected(Application.identifier);
			return;
		}	
#endif

		statusMsg = Localize.Get("Receiving data");
		if(loadingDotter != null)
			StopCoroutine(loadingDotter);
		loadingDotter = StartCoroutine(loadingIndicator());
		
		if(!didInit)
		{
			statusMsg = Localize.Get("Initializing");
			ApiConnector.Initialize((err, res) => 
			{
				if(err != null)
					Dialog.Open(
						Dialog.GetTextElement(err?.ToString() ?? ""), 
				    	Dialog.GetButtonElement(Localize.Get("Retry"), Start),
				    	Dialog.GetButtonElement(Localize.Get("Play Offline"), GoOfflineOnly)
				    );
	   			else if(res == ApiConnector.InitializeStatus.OldClientVersion)
				{
					Debug.LogWarning("Old client version");

					Dialog.Open(
		    			Dialog.GetTextElement(Localize.Get("In order to continue, you need to update the game")),
		    			Dialog.GetButtonElement(Localize.Get("Update"), delegate {
		    				Application.OpenURL("http://game-updates.example/download");
		    			}, false)
		    		);
            	} else if(res == ApiConnector.InitializeStatus.Ready)
				{	
					AudioManager.Init();

					RemoteSettings.Updated += () =>
					{
						Debug.Log("RemoteSettings updated");
					};
	
					didInit = true;
					
					Start();
				}
			});
			return;
		}
		
		offlineButton.SetActive(false);
		ApiConnector.Instance.OnLogout = Reload;

		if(ApiConnector.Instance.isLoggedIn)
		{
			AnalyticsHandler.OnLoginAttempt();

			clearOldLogin();
			getInitData();
		}
		else
		{
			statusMsg = "";
			
			var state = Config.GetPref<AccountChangeState>(key_AccountChangeState, AccountChangeState.None);
			if(state == AccountChangeState.None)
            {
				try {
					if(!EvvodexClient.Instance.Authentication.IsLoggedIn && !await EvvodexClient.Instance.Authentication.LoginWithUuidAsync()) {
						OverlayCanvas.setLoading(true);
						await EvvodexClient.Instance.Authentication.SignUpAsync();
						OverlayCanvas.setLoading(false);
						Start();
					} else Start();
				} catch(ApiException e) {
					Dialog.Open(
						Dialog.GetTextElement(e?.ToString() ?? ""),
				    	Dialog.GetButtonElement(Localize.Get("Retry"), Start),
				    	Dialog.GetButtonElement(Localize.Get("Play Offline"), GoOfflineOnly)
				    );
				}
			}
			else if(state == AccountChangeState.GetUserData)
            {
				showRecoveryRequestInput(Config.GetPref<RecoveryMethod>(key_AccountChangeMethod, RecoveryMethod.Email));
            }
			else if(state == AccountChangeState.ChooseMethod)
			{
				showRecoveryMethods(Config.GetPref<RecoveryUser>(key_AccountChangeUser, null));
			}
			else if(state == AccountChangeState.GetTempPass)
            {
				showTempPassInput();
            }
		}
	} 

	async Task<bool> SignUpAsync() {
		Task resp = ApiConnector.Instance.SignUp();
		await resp;
		if (resp.IsCompleted)
		{
			if (!string.IsNullOrEmpty(EvvodexClient.Instance.Authentication.UserId) &&
				!string.IsNullOrEmpty(EvvodexClient.Instance.Authentication.LoginToken))
			{
				return true;
			}
			else
			{ 
				return false;
			}
		}
		else
		{
			return false;
		}
	}
	void showRecoveryMethods(RecoveryUser user)
    {
		togglePages(0);

		foreach(Transform t in recoveryOptionsContainer)
        {
			Destroy(t.gameObject);
        }

		if(user == null)
        {
			var methods = APIConnector.ApiConnector.Instance.GetAvailableRecoveryMethods();

			loginWithOldUserButton.SetActive(true);

			foreach(var method in methods) 
            {
				var recoveryOption = Instantiate(recoveryOptionPrefab, recoveryOptionsContainer, false);
				
				recoveryOption.buttons[0].onClick.AddListener(() => chooseRecoveryMethod(method));
				
				switch (method)
				{
					case RecoveryMethod.Telegram:
						recoveryOption.texts[0].text = Localize.Get("Recover with Telegram");
						recoveryOption.texts[1].text = Localize.Get("Telegram"); 
						recoveryOption.images[1].gameObject.SetActive(true);
						break;
					case RecoveryMethod.Email:
						recoveryOption.texts[0].text = Localize.Get("Recover with Email");
						recoveryOption.texts[1].text = Localize.Get("Email");
						recoveryOption.images[0].gameObject.SetActive(true);
						break;
				}
			}
			
		}
		else
		{
			foreach(var option in user.options)
            {
				var recoveryOption = Instantiate(recoveryOptionPrefab, recoveryOptionsContainer, false);

				recoveryOption.texts[0].text = option.displayData;

				recoveryOption.buttons[0].onClick.RemoveAllListeners();

				switch (option.method)
				{
					case RecoveryMethod.Telegram:
						recoveryOption.images[1].gameObject.SetActive(true);
						recoveryOption.texts[1].text = Localize.Get("Telegram");
						recoveryOption.buttons[0].onClick.AddListener(() =>
						{
							MonoBehaviour.print(">>> try to recover with telegram");
							chooseRecoveryMethod(RecoveryMethod.Telegram);
						});
						break;
					case RecoveryMethod.Email:
						recoveryOption.images[0].gameObject.SetActive(true);
						recoveryOption.texts[1].text = Localize.Get("Email");
						recoveryOption.buttons[0].onClick.AddListener(() =>
						{
							MonoBehaviour.print(">>> try to recover with email");
							chooseRecoveryMethod(RecoveryMethod.Email);
						});

						break;
				}
			}
		}
    }
	
	public void togglePages(int pageStep)
	{
		pagesBackTint.SetActive(true);

		recoveryOptionsPage.SetActive(false);
		inputPage.gameObject.SetActive(false);
		verificationPage.gameObject.SetActive(false);

		switch(pageStep)
        {
			case 0:
				recoveryOptionsPage.SetActive(true);
				break;
			case 1:
				inputPage.gameObject.SetActive(true);
				break;
			case 2:
				verificationPage.gameObject.SetActive(true);
				break;
			default:
				pagesBackTint.SetActive(false);
				break;
		}
	}

	public void closeInputPage()
    {
		Config.SetPref(key_AccountChangeState, AccountChangeState.ChooseMethod);

		Start();
    }

	void showRecoveryRequestInput(RecoveryMethod method)
	{
		togglePages(1);

		switch(method)
        {
			case RecoveryMethod.Telegram:
				inputPage.texts[0].text = Localize.Get("Enter userId to send code");
			break;

			case RecoveryMethod.Email:
				inputPage.texts[0].text = Localize.Get("Enter your email to send code");
			break;
        }

		inputPage.buttons[0].onClick.RemoveAllListeners();

		inputPage.buttons[0].onClick.AddListener(() =>
		{
			if (inputPageInput.text.Length < 4)
				return;

			if (method == RecoveryMethod.Email && !ApiConnector.IsEmailValid(inputPageInput.text))
			{
				Dialog.OpenDefault(Localize.Get("Email is not entered correctly"));
			} 
			else
				requestRecovery(method, method == RecoveryMethod.Telegram ? inputPageInput.text : null, 
					method == RecoveryMethod.Email ? inputPageInput.text : null, null);
		});
	}
	
	public void cancel()
    {
		Dialog.Open(
			Dialog.GetTextElement(Localize.Get("Are you sure you want to cancel?")),
			Dialog.GetButtonElement(Localize.Get("no"), null),
			Dialog.GetButtonElement(Localize.Get("yes"), delegate {
			Config.RemovePref(key_AccountChangeUser);
			Config.RemovePref(key_AccountChangeMethod);
			Config.RemovePref(key_AccountChangeState);
			Reload();
		}));
    }

	void showTempPassInput()
    {
		togglePages(2);

		var user = Config.GetPref<RecoveryUser>(key_AccountChangeUser, null);

		var method = Config.GetPref<RecoveryMethod?>(key_AccountChangeMethod);

		var chosenOption = user.options.Find(x => x.method == method);

		var isTelUsername = method == RecoveryMethod.Telegram && chosenOption.displayField == "telegramUsername";
		var displayData = "";
		if (method == RecoveryMethod.Telegram)
		{
			if (!isTelUsername)
			{
				displayData += Localize.Get("Telegram");
			} else
            {
				displayData += Localize.Get("Telegram") + " " + chosenOption.displayData;
            }
		} else if(method == RecoveryMethod.Email)
        {
            displayData += Localize.Get("Email") + " " + chosenOption.displayData;
        } else
        {
            displayData += "?";
        }

		displayData = displayData ?? "";

		verificationPage.texts[0].text = Localize.Get("A verification code has been sent to <color=\\\"#ffffff\\\"> {0}</color> \nplease enter the code below to verify", displayData);

		verificationPage.buttons[0].onClick.RemoveAllListeners();

		verificationPage.buttons[0].onClick.AddListener(() =>
		{
			loginWithTempPass(verificationPageInput.text);
		});
	} 
	
	void chooseRecoveryMethod(RecoveryMethod method)
    {
		var recoveryUser = Config.GetPref<RecoveryUser>(key_AccountChangeUser, null);

		Config.SetPref(key_AccountChangeMethod, method);

		if (recoveryUser == null)
        {
			if(method == RecoveryMethod.Telegram)
            {
				OverlayCanvas.setLoading(true);
				ApiConnector.Instance.RequestSsoRecovery(method,(err2, resp) => 
				{
					OverlayCanvas.setLoading(false);
					if(err2 != null)
					{
						showRecoveryError(err2);
						return;
					}
					
					var rUser = new RecoveryUser { userId = resp.userId };
					Config.SetPref(key_AccountChangeUser, rUser);
					loginWithTempPass(resp.tempPass);
				});
            } else
            {
				Config.SetPref(key_AccountChangeState, AccountChangeState.GetUserData);
				Start();
            }
        } else
        {
			requestRecovery(method, recoveryUser.userId, null, null);
        }
    }

	void requestRecovery(RecoveryMethod method, string userId, string email, string telegramUsername)
	{
		OverlayCanvas.setLoading(true);

		var user = Config.GetPref<RecoveryUser>(key_AccountChangeUser, null);

		Action request = () =>
		{
			ApiConnector.Instance.RequestRecovery(method, user, (err2, resp) => 
			{
				OverlayCanvas.setLoading(false);
				if(err2 != null)
				{
					showRecoveryError(err2);
					return;
				}
				
				user.userId = resp.userId;
				Config.SetPref(key_AccountChangeUser, user);

				if(string.IsNullOrEmpty(resp.tempPass))
				{
					Config.SetPref(key_AccountChangeState, AccountChangeState.GetTempPass);
					Start();
				}
				else
					loginWithTempPass(resp.tempPass);
			});
		};

		if (user != null)
		{
			request();
		}
		else
        {
		ApiConnector.Instance.CheckRecovery(userId, email, telegramUsername,
			(err, recUser) =>
			{
				if (err != null)
				{
					showRecoveryError(err);
					return;
				}
				
				var myUsers = recUser.FindAll(x => x.options.Any(y => y.method == method));

				user = myUsers.Find(x => x.options.Any(y => y.matched && y.method == method)) ??
					(myUsers.Count == 1 ? myUsers[0] : null);

				if (user == null)
				{
					showRecoveryError(ApiException.CreateLocalError(Localize.Get("No user found")));
					return;
				}

				request();
			});
        }
	}

	void loginWithTempPass(string tempPass)
    {
		OverlayCanvas.setLoading(true);
		var recUser = Config.GetPref<RecoveryUser>(key_AccountChangeUser, null);
		ApiConnector.Instance.LoginWithTempPassword(recUser.userId, tempPass, (err3, success) => 
		{
			OverlayCanvas.setLoading(false);
			if(err3 != null)
			{
				showRecoveryError(err3);
				return;
			}
			
			Config.RemovePref(key_AccountChangeUser);
			Config.RemovePref(key_AccountChangeMethod);
			Config.RemovePref(key_AccountChangeState);
			Start();
		});
    }

	void getInitData() {		
		statusMsg = Localize.Get("Getting data");

		OverlayCanvas.setLoading(true);
		ApiConnector.Instance.GetInitData((err, notices) => 
		{
			if(err == null)
			{
				var iapProducts = new List<IAPHandler.IapProduct>();

				iapProducts.AddRange(Catalog.instance.coinPackages.Select(x => new IAPHandler.IapProduct {
					sku = x.Key, productType = IAPHandler.IapProduct.ProductType.Consumable
				}));
				iapProducts.Add(new IAPHandler.IapProduct { sku = Catalog.instance.premiumWheelOfFortune.sku,
					productType = IAPHandler.IapProduct.ProductType.Consumable });
				IAPHandler.Instance.SetProducts(iapProducts.ToList());

				StartCoroutine(showNotices(notices, () => {
					AnalyticsHandler.OnLoginSuccess();
					loadMenu();
				}));
			} else
			{
				OverlayCanvas.setLoading(false);
				Debug.LogWarning("Error in getInitData: " + Newtonsoft.Json.JsonConvert.SerializeObject(err));

				if(err.Message == "حساب کاربری شما مسدود شده است، در صورت نیاز با ایمیل پشتیبانی تماس بگیرید")
				{
					Dialog.Open(
						Dialog.GetTextElement(err.Message ?? ""), 
						Dialog.GetButtonElement(Localize.Get("Play Offline"), GoOfflineOnly)
					);
				} else
				{
					Dialog.Open(
						Dialog.GetTextElement(err.Message ?? ""), 
				    	Dialog.GetButtonElement(Localize.Get("Play Offline"), GoOfflineOnly),
						Dialog.GetButtonElement(Localize.Get("Try again"), () => 
						{
							if(ApiConnector.Instance.isLoggedIn)
								getInitData();
							else
								Reload();
						})
					);
				}
			}
		});
	}

	IEnumerator showNotices(List<APIConnector.Notice> notices, Action onFinished) {
		OverlayCanvas.setLoading(false);

		foreach(var notice in notices)
		{
			Dialog dialog = null;

			var elems = new List<DialogElement>();

			if(!String.IsNullOrEmpty(notice.title))
				elems.Add(Dialog.GetTextElement(notice.title));
			if(!String.IsNullOrEmpty(notice.body))
				elems.Add(Dialog.GetTextElement(notice.body));

			elems.AddRange(notice.buttons.Select(x => new DialogButton(x.text, Menu.GetRemoteButtonAction(x, () => 
			{
				return dialog;
			}))));

			dialog = Dialog.Open(elems.ToArray());

			yield return new WaitUntil(() => dialog == null);
		}

		onFinished();
	}

	public void GoOfflineOnly()
    {
		didInit = true;
		ApiConnector.Instance = new GameObject().AddComponent<EVVODEXApiConnector>();
		Menu.offlineOnly = true;
		loadMenu();
    }

	public void loadMenu(bool animate = false) {

		if(animate)
		{
			return;
		}

		lastLoginTime = DateTime.Now;

		const string tutorialKey = "Tutorial";

		if(PlayerPrefs.GetInt(tutorialKey) == 0)
		{
			PlayerPrefs.SetInt(tutorialKey, 1);
			PlayerPrefs.Save();
		}

		OverlayCanvas.setLoading(true);

		SceneManager.LoadSceneAsync("menuScene");
	}

	public IEnumerator loadingIndicator() {
		status.text = statusMsg;

		for(int i = 0; i < 4; i++)
		{
			yield return new WaitForSeconds(.5f);
			string localText = "";

			for(int j = 0; j < i; j++)
				localText += ".";

			status.text = statusMsg + localText;

			if(i == 3)
				i = 0;
		}
	}

	void OnDestroy()
    {
		initializing = false;
		if(NetworkHandler.instance != null)
			NetworkHandler.instance.Dispose();
    }

}
