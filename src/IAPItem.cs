/*
 * Drives one shop tile, which is either a free-coin entry, a catalog coin package, or a
 * time-limited special offer with coins, a die model and a piece shape. init and initSpecialItem
 * fill the tile, showing a locally formatted price first and then replacing it when IAPHandler
 * returns the store's price. buyGold records the package under PendingPurchase in PlayerPrefs
 * until the server answers, and init resumes a purchase left pending. A coroutine hosted on
 * shopManager ticks the offer countdown and rebuilds the shop on expiry.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

using NDradaFen;

using APIConnector;
using EvvodexUnity;
using EvvodexUnity.Models;
using EvvodexUnity.Utils;
using UnityEngine.Events;
using System.Collections;

public class IAPItem : MonoBehaviour {
	public bool isFreeCoin;
	public string package;
	public Button touchOverride;
	public Image[] icons;
    public Text goldAmount;
    public GameObject prizeContainer;
    public PersianText price;
	public Image promotionRibon;
	public Text promotionText;
	public GameObject freeCoinBanner;
	public ShopManager shopManager;
	

    public GameObject specialOfferLeftPlusIcon;
	public GameObject specialOfferRightPlusIcon;
	public GameObject backLeft;
	public GameObject backRight;
	public Text specialOfferCoinAmount;
	public PieceStyler piece;
	public DieController dieModel;
	public Transform dieModelContainer;
	public Text offerTimerText;
	public Text targetSKUPrice;
	public Text dieNameText;

	GameObject dieModelObject;
	Coroutine timerRoutine;

    /// <summary>
    /// Fallback price: Toman shows the whole amount, otherwise cents are divided by 100 with two
    /// decimals, so 199 cents becomes "$ 1.99".
    /// </summary>
    void updatePriceTag() {
		string priceTag = "?";
		APIConnector.Catalog.CoinPackage coinPackage = APIConnector.Catalog.instance.coinPackages[package];

		if (IAPHandler.Instance.IsToman) {
			priceTag = Localize.Get("{0} T", coinPackage.toman);
        }
		else {
			priceTag = string.Format("$ {0}", (coinPackage.cents / 100.0f).ToString("F2"));
        }

		this.price.text = priceTag;
		// The store answer may arrive after this tile is destroyed. Unity's overloaded null check
		// on this and price skips the write then.
		IAPHandler.Instance.GetPriceTag(package, priceTag, (storePriceTag) => {
            if(this != null && this.price != null) {
				this.price.text = storePriceTag;
            }
        });
    }

	public void init() {
		// Free-coin tiles open the free-coin menu and return before the catalog, pending-purchase
		// and price logic.
		if (isFreeCoin) {
			this.touchOverride.gameObject.SetActive(true);
            this.touchOverride.onClick.AddListener(() => {
                Menu.Instance.pushMenu(Menu.Instance.freeCoinMenu);
            });

			this.price.text = Localize.Get("Free");

			this.icons[0].gameObject.SetActive(true);
			this.prizeContainer.SetActive(false);

			this.freeCoinBanner.SetActive(true);

			return;
		}


		// A package still recorded by an interrupted buyGold is bought again here, before the tile
		// is filled.
		if (PlayerPrefs.GetString("PendingPurchase", "") == package) {
			this.buyGold();
			IAPHandler.Instance.handleTimeoutHelper(20, null, null);
		}
		// Icons are chosen by the package's position among the sorted catalog keys, offset by one
		// because icon 0 is the free-coin icon. With keys a, b, c, package b shows icons[2].
		List<string> packagesIds = new List<string>(APIConnector.Catalog.instance.coinPackages.Keys);
		packagesIds.Sort();

		APIConnector.Catalog.CoinPackage coinPackage = APIConnector.Catalog.instance.coinPackages[package];
		int index = packagesIds.IndexOf(package);

        gameObject.SetActive(coinPackage.active);
        // With fewer icons than packages, the out-of-range index throws and the last icon is shown
        // instead.
        try {
			this.icons[index + 1].gameObject.SetActive(true);
        } catch (Exception) {
			this.icons[icons.Length - 1].gameObject.SetActive(true);
		}

		if(coinPackage.extra > 0) {
			this.additionalCoins(coinPackage.extra);
        }

		updatePriceTag();

		goldAmount.text = coinPackage.amount.ToString();
	}
	public void initSpecialItem(SpecialPackage sp) {
		// Only a published offer whose expiry lies after ApiConnector.CurrentUtc is shown.
		// Otherwise the tile is left as it was.
		if (sp != null && sp.published && sp.expiryDate > ApiConnector.CurrentUtc) {
			package = sp.targetSku;
			specialOfferLeftPlusIcon.SetActive(false);
			specialOfferRightPlusIcon.SetActive(false);
			backLeft.SetActive(false);
			backRight.SetActive(false);

			string priceTag = "?";

			if (IAPHandler.Instance.IsToman) {
				// Round thousands use the thousand-divided form, so 5000 passes 5 to that label
				// while 4500 stays 4500.
				if(sp.toman % 1000 == 0)
                    priceTag = Localize.Get("{0} hezar T", sp.toman / 1000);
				else
					priceTag = Localize.Get("{0} T", sp.toman);
			} else {
				priceTag = string.Format("$ {0}", (sp.cents / 100.0f).ToString("F2"));
			}
			this.price.text = priceTag;

			IAPHandler.Instance.GetPriceTag(package, priceTag, (storePriceTag) => {
				if(this != null && this.price != null) {
					this.price.text = storePriceTag;
				}
			});

			// Coin items set the amount text, a die item fills the right slot and a shape item
			// fills the left one. If several coin items exist, the last one wins.
			foreach (SpecialPackage.Item item in sp.items) {
				if (item.type == SpecialPackage.Item.Type.Coin) {
					goldAmount.text = item.coins.ToString();
				}

				if (item.type == SpecialPackage.Item.Type.BuyableItem) {
					if (item.bitem.type == BuyableItem.BuyableItemType.Die) {
						this.backRight.SetActive(true);
						this.specialOfferRightPlusIcon.SetActive(true);

						// Any previous die model is destroyed first, so repeated calls leave one
						// instance under the container.
						if (this.dieModelObject != null) {
							Destroy(dieModelObject);
						}
						dieModelObject = Instantiate(ResourceManager.LoadDie(item.bitem.id));
						dieModelObject.transform.SetParent(dieModelContainer, true);
						dieModelObject.transform.localPosition = new Vector3(0, 0, 0);
						dieModelObject.transform.localScale = dieModelObject.transform.localScale * 10;
						this.dieModel = dieModelObject.GetComponent<DieController>();
						dieModel.ignoreTargetScale = true;
						dieModel.showCaseRoll(true);

						dieNameText.text = shopManager.DiceShopItemPrefab.getName(item.bitem.id);
					}

					if (item.bitem.type == BuyableItem.BuyableItemType.Shape) {
						this.backLeft.SetActive(true);
						this.specialOfferLeftPlusIcon.SetActive(true);
						
						piece.shape.sprite = ResourceManager.LoadShape(item.bitem.id);
					}
				}
			}
			runTimer(sp.expiryDate);
			AnalyticsHandler.specialOfferShowed(sp.id.ToString());
		}
	}
	public void buySpecialPackage() {
		Menu.Instance.setLoading(true);
		// The offer bought is whatever getFirst returns at click time, not the object passed to
		// initSpecialItem.
		APIConnector.SpecialPackage sp = APIConnector.SpecialPackage.getFirst();
		EVVODEXApiConnector.Instance.buySpecialPackage(sp, (EvvodexUnity.Models.ApiException error, APIConnector.BuySpecialPackageResponse result) =>{
			// lockUpdate is raised as soon as a response arrives and lowered again only on error.
			// On success it stays set while the dialog callback animates the coins from the
			// profile total minus addedCoin up to that total.
			Menu.Instance.shopManager.currency.lockUpdate = true;
			Menu.Instance.setLoading(false);
			if (error == null) {
				Dialog.OpenDefault(Localize.Get("Purchase Successful"), Localize.Get("OK"), () => {
					AudioManager.PlayBuyCoin();
					Menu.Instance.shopManager.currency.AnimateChange(APIConnector.UserProfile.instance.coins - result.addedCoin, APIConnector.UserProfile.instance.coins, null);
					shopManager.initShop();
				});
				AnalyticsHandler.InAppPurchase(sp.targetSku, 0, "CAD");
			} else {
				Dialog.OpenDefault(error.ToString(), null, null);
				Menu.Instance.shopManager.currency.lockUpdate = false;
			}
		});

		AnalyticsHandler.specialOfferClicked(sp.id.ToString());
	}
	public void additionalCoins(int extra) {
		this.promotionRibon.gameObject.SetActive(true);
        this.promotionText.text = "+" + extra.ToString() + Localize.Get("Free coin");
	}
	public void buyGold() {
		Menu.Instance.setLoading(true);

		// The package is saved to disk before the request so that init can retry it if the app
		// stops first. The key is cleared on any response, success or error.
		PlayerPrefs.SetString("PendingPurchase", this.package);
        PlayerPrefs.Save();

		ApiConnector.Instance.BuyCoinPackage(package, (EvvodexUnity.Models.ApiException error, int? addedAmount) => {
			Menu.Instance.shopManager.currency.lockUpdate = true;

			Menu.Instance.setLoading(false);

			PlayerPrefs.DeleteKey("PendingPurchase");
            PlayerPrefs.Save();

            if(error == null) {
				Dialog.OpenDefault(Localize.Get("Purchase Successful"), Localize.Get("OK"), () => {
					AudioManager.PlayBuyCoin();
					// addedAmount is read with .Value, so a success response must carry an amount.
					Menu.Instance.shopManager.currency.AnimateChange(APIConnector.UserProfile.instance.coins - addedAmount.Value, APIConnector.UserProfile.instance.coins, null);
				});
				AnalyticsHandler.InAppPurchase(package, 0, "CAD");

            } else {
				Dialog.OpenDefault(error.ToString(), null, null);
				Menu.Instance.shopManager.currency.lockUpdate = false;
            }
		});
	}
	/// <summary>
	/// Only one countdown runs per tile: the previous coroutine is stopped on shopManager, which
	/// also hosts the new one.
	/// </summary>
	void runTimer(DateTime expiration) {
		if(timerRoutine != null) {
			shopManager.StopCoroutine(timerRoutine);
        }
		timerRoutine = shopManager.StartCoroutine(startTimer(expiration));
	}
	IEnumerator startTimer(DateTime expiration) {
		yield return null;
		while (true) {
			// Remaining time is truncated to whole seconds, so 0.9 s left counts as 0. That
			// triggers a shop rebuild and ends the loop.
			if ((int)(expiration - ApiConnector.CurrentUtc).TotalSeconds < 1) {
				shopManager.initShop();
				break;
			}

			if(offerTimerText != null) {
				TimeSpan timeLeft = expiration - ApiConnector.CurrentUtc;
				string timerText = null;

				// From one full day up, only whole days are shown, so 2 days 5 hours reads "2
				// days". Below a day the format is hh:mm:ss.
				if(timeLeft.Days > 0) {
					timerText = timeLeft.Days + " " + (timeLeft.Days > 1 ? Localize.Get("days") : Localize.Get("day"));
				} else {
					timerText = timeLeft.ToString("hh\\:mm\\:ss");
				}

				offerTimerText.text = timerText;
			}

			yield return new WaitForSeconds(1);
		}
	}
}
