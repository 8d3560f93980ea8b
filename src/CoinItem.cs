/*
 * Copies the profile's coin balance into a label every frame, and openShop switches the menu's
 * shop to tab 2.
 */
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

public class CoinItem : MonoBehaviour {

    public Text coinText;

    void Update() {
        coinText.text = UserProfile.instance.coins.ToString();
    }

    public void openShop()
    {
        Menu.Instance.shopManager.OpenTab(2);
    }
}
