using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The balloon by a team's corner that shows its chat message or sticker for a while
/// </summary>
public class ChatBalloon : MonoBehaviour
{
    public PersianText messageText;
    public Image sticker;
    public float showSeconds = 4;

    private Coroutine hideRoutine;

    /// <summary>
    /// A pre-written message is a phrase of the language pack, shown localized
    /// </summary>
    public void ShowText(string message, bool localize)
    {
        gameObject.SetActive(true);
        var isSticker = message.StartsWith("Sticker.");
        sticker.gameObject.SetActive(isSticker);
        messageText.gameObject.SetActive(!isSticker);
        if (isSticker)
            sticker.sprite = ResourceManager.LoadChatEmojy(int.Parse(message.Substring(8)));
        else
            messageText.text = localize ? Localize.Get(message) : message;

        if (hideRoutine != null)
            StopCoroutine(hideRoutine);
        hideRoutine = StartCoroutine(Utils.DoDelayed(showSeconds, () => gameObject.SetActive(false)));
    }
}
