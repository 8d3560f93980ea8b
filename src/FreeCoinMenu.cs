using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;
#if UNITY_ANDROID
#endif

public class FreeCoinMenu : MonoBehaviour {

	public GameObject giftCodeWindow;
	public UnityEngine.UI.InputField giftCode;

	public GameObject referralCodeWindow;
	public UnityEngine.UI.InputField referralCode;

	public PersianText videoPrize;
	public PersianText instagramPrize;
	public PersianText twitterPrize;
	public PersianText telegramPrize;
	public PersianText referPrize;
	public PersianText referralCodePrize;
		
	public CurrencyItem currency;

	[Header("Social Pages")]
	public string[] DeepLinks = new string[] { 
		"instagram://user?username=privelix",
		"twitter://user?screen_name=privelix",
		"https://t.me/privelix"
	};

	public string[] WebLinks = new string[] {
		"https://instagram.com/privelix",
		"https://twitter.com/privelix",
		"https://t.me/privelix"
	};

    private int pendingSocialRewardIndex = -1;

    [Header("Wheel of Fortune")]
	public PersianText TimerText;
	public PersianText WOFTitleText;

	[Header("all Icons")]
	public Image giftIcon;
	public Image shareIcon;
	public Image instagramIcon;
	public Image twitterIcon;
	public Image videoIcon;
	public Image WOFIcon;
	public Image WOFBack;
	public Image referralCodeIcon;

	//native
	public GameObject nativeBannerObject;
	public Image nativeBannerIcon;
	public Button nativeBannerButton;
	public Image nativeBannerBannerImage;
	public Text nativeBannerTitle;
	public Text nativeBannerDescription;
	public Text nativeBannerPrize;

	public GameObject[] socials;

	int getPrizeIndex() {
		return APIConnector.UserProfile.instance.wheelOfFortune.item;
	}

	void OnEnable() {
		videoPrize.text = "+" + APIConnector.Catalog.instance.videoAdPrize.ToString();
		referPrize.text = "+" + APIConnector.Catalog.instance.referralPrize.ToString();
		referralCodePrize.text = "+" + APIConnector.Catalog.instance.referralPrize.ToString();
		refreshFreePackages();

		StartCoroutine(checkAndStartTimer());

		checkSocials();

	}

    private void checkSocials() {

	}

    void refreshFreePackages() {
        PersianText[] texts = new PersianText[] {
            instagramPrize,
            twitterPrize,
            telegramPrize,
        };

        for (int i = 0; i < texts.Length; i++) {
            if (texts[i] != null) {
                var package = (APIConnector.Catalog.FreePackage)i;
                if (APIConnector.UserProfile.instance.IsFreePackageUsed(package)) {
                    texts[i].text = Localize.Get("Used");
                }
                else {
                    texts[i].text = "+" + APIConnector.Catalog.instance.GetFreePackagePrize(package).ToString();
                }
            }
        }

        if (APIConnector.UserProfile.instance.usedReferral) {
            referralCodePrize.text = Localize.Get("Used");
            referralCodeIcon.color = Color.grey;
        }
    }
    
    void Start() {
        VideoAdWrapper.Init();
	}
    IEnumerator checkAndStartTimer() {
		if (!APIConnector.UserWheelOfFortune.isAvailable) {
			TimerText.gameObject.SetActive(true);
			TimerText.text = Localize.Get("Please Wait");

			WOFIcon.color = Color.gray;
			WOFBack.color = Color.gray;
			WOFTitleText.color = Color.gray;
			var nextWheelAvailable = APIConnector.UserProfile.instance.wheelOfFortune.nextAvailableDate;
			var timeUntilNextWheel = nextWheelAvailable - APIConnector.ApiConnector.CurrentUtc;
			while(timeUntilNextWheel.TotalSeconds > 0) {
				TimerText.text = Utils.ToFormattedString(timeUntilNextWheel, "HH:mm:ss");

				yield return new WaitForSecondsRealtime(0.2f);

				timeUntilNextWheel = nextWheelAvailable - APIConnector.ApiConnector.CurrentUtc;
			}
		}

		WOFTitleText.color = Color.white;
		WOFIcon.color = Color.white;
		WOFBack.color = Color.white;
		TimerText.gameObject.SetActive(false);

		Menu.Instance.bloomEffect(WOFIcon.gameObject, 1);
	}

	public void PlayVideo() {
		int remainingVideoCount = APIConnector.UserProfile.instance.GetRemainingVideoCount();
		if (remainingVideoCount <= 0) {
			Dialog.OpenDefault(Localize.Get("You have reached your daily limit for video ads"));
			return;
		}

		if (currency.gameObject.activeInHierarchy) {
			currency.lockUpdate = true;
		}
		else {
			Menu.Instance.currency.lockUpdate = true;
		}
		Menu.Instance.setLoading(true);
		AudioManager.SetMute(true);
		APIConnector.ApiConnector.Instance.WatchVideo((error, success) => {
			AudioManager.SetMute(Legacy.Config.isMute);
			Menu.Instance.setLoading(false);
			if (success) {
				Dialog.Open(
					Dialog.GetTextElement(Localize.Get("You got {0} coins!", APIConnector.Catalog.instance.videoAdPrize)),
					Dialog.GetButtonElement(Localize.Get("OK"), () => {
						AudioManager.PlayBuyCoin();
						if (currency.gameObject.activeInHierarchy) {
							currency.AnimateChange(APIConnector.UserProfile.instance.coins - APIConnector.Catalog.instance.videoAdPrize, APIConnector.UserProfile.instance.coins);
						}
						else {
							Menu.Instance.currency.lockUpdate = true;
							Menu.Instance.currency.AnimateChange(APIConnector.UserProfile.instance.coins - APIConnector.Catalog.instance.videoAdPrize, APIConnector.UserProfile.instance.coins);
						}

					}, true)
				);
			}
			else {
				Dialog.OpenDefault(error + "");
				if (currency.gameObject.activeInHierarchy) {
					currency.lockUpdate = false;
				}
				else {
					Menu.Instance.currency.lockUpdate = false;
				}
			}
			Menu.Instance.updateShortcuts();
		});
	}

    public void OpenSocialPage(int index) {
        showMessageBox(Localize.Get("Please wait..."), 1);
        StartCoroutine(openSocialPage(index));
    }

	bool leftGame = false;
    IEnumerator openSocialPage(int index) {
        if (!APIConnector.UserProfile.instance.IsFreePackageUsed((APIConnector.Catalog.FreePackage) index)) {
            pendingSocialRewardIndex = index;
        }

		leftGame = false;
        Application.OpenURL(DeepLinks[index]);
        yield return new WaitForSecondsRealtime(1);
		if (!leftGame) {
			Application.OpenURL(WebLinks[index]);
		}
    }

    private void OnApplicationFocus(bool hasFocus) {
        OnApplicationPause(!hasFocus);
    }

    private void OnApplicationPause(bool isPaused) {
        if (!isPaused) {
            if (pendingSocialRewardIndex != -1) {
                currency.lockUpdate = true;
                APIConnector.ApiConnector.Instance.ClaimFreePackage((APIConnector.Catalog.FreePackage) pendingSocialRewardIndex);
                int prize = APIConnector.Catalog.instance.GetFreePackagePrize((APIConnector.Catalog.FreePackage) pendingSocialRewardIndex);
                Dialog.Open(
                    Dialog.GetTextElement(Localize.Get("You got {0} coins", prize)),
                    Dialog.GetButtonElement(Localize.Get("OK"), () => {
                       AudioManager.PlayBuyCoin();
                       if (currency.gameObject.activeInHierarchy) {
                            currency.AnimateChange(APIConnector.UserProfile.instance.coins - prize, APIConnector.UserProfile.instance.coins);
                        }
                },true)
                );
                refreshFreePackages();
            }
            pendingSocialRewardIndex = -1;
        }
        else {
            leftGame = true;
        }
    }

    public void ShareWithFriends() {
		string referralDescription = Localize.Get("When your friend enters your referral code in this section, you both get {0} coins. Do you want to share the invitation with your friend?", APIConnector.Catalog.instance.referralPrize);
		openYesNoDialog(referralDescription,()=> {
			string shareMessage = Localize.Get("Get the 'Mencherz' game, play online Ludo and get free coins with this referral code: {0}", APIConnector.UserProfile.instance.referralCode);
			string appLink = "http://privelix.com/mencherz";
			SharingHandler.Share(shareMessage + " " + appLink);
			AnalyticsHandler.SharedGame();
			
		});
	}

	void showMessageBox(string message, float duration) {
		Dialog.Open(
			Dialog.GetTextElement(message)
		).Close(duration);
	}

	void openYesNoDialog(string message, Action onYes) {
		Dialog.OpenDefaultYesNo(message, onYes, null);
	}



	public void toggleGiftCodeWindow(bool open) {
		if (open) Menu.Instance.LockBack++;
        else Menu.Instance.LockBack--;
        giftCodeWindow.SetActive(open);
	}

	public void redeemGift() {
		currency.lockUpdate = true;
        Menu.Instance.setLoading(true);
		string code = "";
		string txt = giftCode.text;
		for (int i = 0; i < txt.Length; i++) {
			var c = txt[i];
			if(c <= '۹' && c >= '۰') {
				code += (char) (c - '۰' + '0');
			} else {
				code += c;
			}
		}
		giftCode.text = code;
        APIConnector.ApiConnector.Instance.UseGiftCode(
            giftCode.text,
            (err, amount) => {
                Menu.Instance.setLoading(false);
                toggleGiftCodeWindow(false);
                if (err == null) {
                    Dialog.Open(
                        Dialog.GetTextElement(Localize.Get("You got {0} coins", amount)),
						Dialog.GetButtonElement(Localize.Get("OK"), () => {
							AudioManager.PlayBuyCoin();
							currency.AnimateChange(APIConnector.UserProfile.instance.coins - amount.Value, APIConnector.UserProfile.instance.coins);
						}, true)
                    );
                }
                else {
                    Dialog.OpenDefault(err + "");
					currency.lockUpdate = false;
				}
            }
        );
    }

	public void openWOF() {
		if (APIConnector.UserWheelOfFortune.isAvailable) {
			Menu.Instance.pushMenu(Menu.Instance.WOF.gameObject);
		}
	}

	public void toggleReferralCodeWindow() {
		if (!referralCodeWindow.activeSelf) {
			if (APIConnector.UserProfile.instance.usedReferral) {
				Menu.Instance.bloomEffect(referralCodePrize.gameObject, 1);
				return;
			}
			else {
                Menu.Instance.LockBack++;
                referralCodeWindow.SetActive(true);
			}
		}
		else {
            Menu.Instance.LockBack--;
            referralCodeWindow.SetActive(false);
		}
	}

	public void redeemReferralCode() {
		currency.lockUpdate = true;
        Menu.Instance.setLoading(true);
        string code = "";
		string txt = referralCode.text;
		for (int i = 0; i < txt.Length; i++) {
			var c = txt[i];
			if(c <= '۹' && c >= '۰') {
				code += (char) (c - '۰' + '0');
			} else {
				code += c;
			}
		}
		referralCode.text = code;
        APIConnector.ApiConnector.Instance.UseReferralCode(
            referralCode.text,
            (err, success) => {
                Menu.Instance.setLoading(false);
                if (err == null) {
                    int amount = APIConnector.Catalog.instance.referralPrize;
                    Dialog.Open(
                        Dialog.GetTextElement(Localize.Get("You got {0} coins", amount)),
						Dialog.GetButtonElement(Localize.Get("OK"), () => {
							AudioManager.PlayBuyCoin();
							currency.AnimateChange(APIConnector.UserProfile.instance.coins - amount, APIConnector.UserProfile.instance.coins);
							toggleReferralCodeWindow();
						}, true)
                    );
                }
                else {
                    Dialog.Open(
						Dialog.GetTextElement(err + ""),
						Dialog.GetButtonElement(Localize.Get("OK"), toggleReferralCodeWindow, true)
					);
					currency.lockUpdate = false;
				}
            }
        ); 
    }

    void initNativeBanner() {
        nativeBannerObject.SetActive(false);
    }

    Sprite fromTexture(Texture2D texture) {
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}
