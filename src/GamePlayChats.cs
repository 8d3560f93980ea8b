/*
 * Builds the in-game chat panel as tabs, one header and page per chat pack. Init loads each
 * catalog pack, uses its first string as the tab title and the rest as chat items. It then claims
 * a free pack the user lacks, or covers a priced one with a lock layer and buy button. InitCoopTab
 * adds a tab from pack 9 with no ownership check. addTab maps each header Image to its page, and
 * SelectTab uses that map to show one page.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class GamePlayChats : MonoBehaviour {

	[Header("Tab Control")]
	public Transform tabHeaderContainer;
	public Transform tabPageContainer;
	public GameObject tabHeaderPrefab;
	public GameObject tabPagePrefab;

	[Header("Chat")]
	public ReferenceHelper chatItemPrefab;

	/// <summary>
	/// Each key is a header Image instantiated fresh per tab, so keys do not repeat.
	/// </summary>
	Dictionary<Image, Transform> tabPages = new Dictionary<Image, Transform>();
    private Image currentTab;

	public void Init() {
		foreach (int packId in APIConnector.Catalog.instance.GetChatPackIds()) {
			var pack = APIConnector.Catalog.ChatPackage.GetById(packId);
			var chatPackage = ResourceManager.LoadChatPackage(packId);
			var packTab = addTab(Localize.Get(chatPackage[0]));
			// Dropping the title leaves only chat entries for the loop below.
			chatPackage.RemoveAt(0);
			var content = packTab.GetComponentInChildren<ScrollRect>(true).content;
			foreach (string chat in chatPackage) {
				var chatObject = Instantiate(chatItemPrefab);
				chatObject.transform.SetParent(content, false);
				chatObject.gameObject.SetActive(true);

				// texts[1] keeps the raw entry while texts[0] gets the localized text; sticker
				// entries fill an image instead.
				chatObject.texts[1].text = chat;
				if (chat.Contains("Sticker.")) {
					if(APIConnector.ApiConnector.Instance is NDradaFen.EVVODEXApiConnector) {
						chatObject.images[0].gameObject.SetActive(true);
						// Substring(8) skips the eight characters of "Sticker.", so an entry
						// "Sticker.12" loads emoji 12.
						chatObject.images[0].sprite = ResourceManager.LoadChatEmojy(int.Parse(chat.Substring(8)));
					} else {
						chatObject.gameObject.SetActive(false);
					}
				}
				else {
					chatObject.texts[0].text = Localize.Get(chat);
				}
			}

			if (!APIConnector.UserProfile.instance.HasChatPackage(packId)) {
				// A zero-price pack the user doesn't own is bought right away and gets no lock
				// layer.
				if (pack.price == 0) {
					// free gift
					APIConnector.ApiConnector.Instance.BuyChatPackage(packId);
				}
				else {
					Transform lockLayer = packTab.transform.Find("locked");
					var button = lockLayer.GetComponentInChildren<Button>(true);
					var text = button.GetComponentInChildren<PersianText>(true);

					lockLayer.gameObject.SetActive(true);
					text.text = Localize.Get("Buy with {0} coins", pack.price);
					// The red price is set once here and is not refreshed if the coin count later
					// changes.
					if (pack.price > APIConnector.UserProfile.instance.coins) {
						text.color = Color.red;
					}
					// Each loop pass has its own pack, packId and lockLayer, so every button buys
					// its own pack; buying needs a pro profile and enough coins.
					button.onClick.AddListener(() => {
                        if (APIConnector.UserProfile.instance.isPro) {
                            if (APIConnector.UserProfile.instance.coins >= pack.price) {
                                APIConnector.ApiConnector.Instance.BuyChatPackage(packId);
                                lockLayer.gameObject.SetActive(false);
                            }
                            else {
                                Dialog.OpenDefault(Localize.Get("Not enough coins"));
                            }
                        }
                        else {
                            Dialog.OpenDefault(Localize.Get("You are not yet a pro Mencher"));
                        }
					});
				}
			}
		}
        // New pages are created active, so reselecting the current tab hides all pages but its
        // own.
        if(currentTab != null) {
            SelectTab(currentTab);
        }

    }

    public void InitCoopTab() {

        var chatPackage = ResourceManager.LoadChatPackage(9);
        var packTab = addTab(Localize.Get(chatPackage[0]));
        chatPackage.RemoveAt(0);
        var content = packTab.GetComponentInChildren<ScrollRect>(true).content;
        foreach (string chat in chatPackage) {
            var chatObject = Instantiate(chatItemPrefab);
            chatObject.transform.SetParent(content, false);
            chatObject.gameObject.SetActive(true);

            chatObject.texts[1].text = chat;
            if (chat.Contains("Sticker.")) {
                if(APIConnector.ApiConnector.Instance is NDradaFen.EVVODEXApiConnector) {
                    chatObject.images[0].gameObject.SetActive(true);
                    chatObject.images[0].sprite = ResourceManager.LoadChatEmojy(int.Parse(chat.Substring(8)));
                } else {
                    chatObject.gameObject.SetActive(false);
                }
            }
            else {
                chatObject.texts[0].text = Localize.Get(chat);
            }
        }

        if(currentTab != null) {
            SelectTab(currentTab);
        }
    }


    Transform addTab(string title) {
		var header = Instantiate(tabHeaderPrefab);
		header.transform.SetParent(tabHeaderContainer, false);
		// Putting each header first places later tabs before earlier ones.
		header.transform.SetAsFirstSibling();
		header.SetActive(true);
		header.GetComponentInChildren<PersianText>(true).text = title;

		var page = Instantiate(tabPagePrefab);
		page.transform.SetParent(tabPageContainer, false);
		page.SetActive(true);

		var buttonImage = header.GetComponent<Image>();
		tabPages.Add(buttonImage, page.transform);
        // The first tab added becomes current, so the reselect at the end of Init has a target.
        if(currentTab == null) {
            currentTab = buttonImage;
        }

		return page.transform;
	}

	public void SelectTab(Image header) {
        currentTab = header;
		foreach (Image tabHeader in tabPages.Keys) {
            ColorSetter textColor = tabHeader.GetComponentInChildren<ColorSetter>(true);
			RectTransform headerRectTransform = tabHeader.rectTransform;
			// The selected header is white and 150 tall with its page shown; the others are light
			// gray and 100 tall with their pages hidden.
			if (tabHeader == header) {
				tabHeader.color = Color.white;
				headerRectTransform.sizeDelta = new Vector2(headerRectTransform.sizeDelta.x, 150);
				tabPages[tabHeader].gameObject.SetActive(true);
                textColor.color = ColorPallete.UIText;
			}
			else {
				tabHeader.color = new Color(0.85f, 0.85f, 0.85f);
				headerRectTransform.sizeDelta = new Vector2(headerRectTransform.sizeDelta.x, 100);
				tabPages[tabHeader].gameObject.SetActive(false);
                textColor.color = ColorPallete.UITextDisable;
			}
            textColor.Refresh();
		}
	}

}
