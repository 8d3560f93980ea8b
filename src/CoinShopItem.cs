/*
 * A shop card for one coin package, found by id in the catalog. On enable it hides itself when the
 * package is missing or inactive, and otherwise fills in the amount and any bonus ribbon. On start
 * it shows a price built from the catalog, then shows whatever tag IAPHandler.GetPriceTag later
 * passes to its callback. Buying sends the request to the server behind the loading overlay and
 * reports success or the error in a dialog.
 */
using APIConnector;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.UI;

public class CoinShopItem : MonoBehaviour
{
    public Image promoRibon;
    public string id;
    public Text coinText;
    public Text promoCoinText;
    public GameObject packageIcon;
    public PersianText priceText;

    void OnEnable()
    {
        if (Catalog.instance.coinPackages.ContainsKey(id))
        {
            Catalog.CoinPackage p = Catalog.instance.coinPackages[id];
            if (p.active)
            {
                coinText.text = p.amount.ToString();
                // A positive bonus swaps the package icon for the ribbon, which shows the bonus,
                // e.g. "+500".
                if(p.extra > 0)
                {
                    promoRibon.gameObject.SetActive(true);
                    packageIcon.SetActive(false);
                    promoCoinText.text = "+" + p.extra;
                }
            }
            else
            {
                gameObject.SetActive(false);
                return;
            }
        }
        else
        {
            gameObject.SetActive(false);
        }
    }
    void Start(){
        updatePriceTag();
    }
    private void updatePriceTag(){
        string priceTag = "?";
        // Indexes the catalog directly, so id must be present in it.
        Catalog.CoinPackage p = Catalog.instance.coinPackages[id];
        if(IAPHandler.Instance.IsToman){
            priceTag = Localize.Get("{0} T", p.toman);
        } else {
            // Cents become dollars with two decimals, e.g. 499 becomes "$ 4.99".
            priceTag = string.Format("$ {0}", (p.cents/100.0f).ToString("F2"));
        }
        priceText.text = priceTag;
        IAPHandler.Instance.GetPriceTag(id, priceTag, (string priceTag) => {
            // The callback can arrive after the card is destroyed, and Unity's null comparison
            // catches that.
            if(this != null && priceText != null){
                priceText.text = priceTag;
            }
        });
    }

    public void buy()
    {
        Menu.Instance.setLoading(true);
        ApiConnector.Instance.BuyCoinPackage(id, delegate (ApiException error, int? addedAmount)
        {
            Menu.Instance.setLoading(false);
            if (error == null)
            {
                Dialog.OpenDefault(Localize.Get("Purchase Successful"));
            }
            else
            {
                Dialog.OpenDefault(error.ToString());
            }
        });
    }
}
