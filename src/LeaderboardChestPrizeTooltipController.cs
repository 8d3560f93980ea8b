/*
 * Fills a chest prize tooltip with a coin amount and a die model. It then destroys itself after 15
 * seconds unless Close runs first.
 */
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardChestPrizeTooltipController : MonoBehaviour
{
    public RectTransform rectTransform;
    public Image PieceImage;
    public PersianText CoinAmount;
    public GameObject DiePlace;

    public void Init(int coinAmount, int diceId)
    {
        CoinAmount.text = coinAmount.ToString();

        GameObject obj = Instantiate(ResourceManager.LoadDie(diceId), DiePlace.transform, false);
        obj.transform.localScale = new Vector3(60, 60, 60);
        obj.transform.localPosition = Vector3.zero;
        // The die's DieController is removed, leaving only the model shown at 60x scale.
        Destroy(obj.GetComponent<DieController>());

        Destroy(gameObject, 15);
    }

    public void Close()
    {
        Destroy(gameObject);
    }
}
