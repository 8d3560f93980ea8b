using System.Collections.Generic;
using APIConnector;
using UnityEngine;

/// <summary>
/// The inbox: the player's messages, newest first, each with its buttons
/// </summary>
public class NewsLetter : MonoBehaviour
{
    public CurrencyItem currency;
    public Transform container;
    public ReferenceHelper messagePrefab;

    private List<InboxMessage> messages = new List<InboxMessage>();

    public void Init()
    {
        ApiConnector.Instance.OnInboxMessagesChanged -= refresh;
        ApiConnector.Instance.OnInboxMessagesChanged += refresh;
        refresh();
    }

    public void NewInboxMessageReceived(InboxMessage message)
    {
        messages.Insert(0, message);
        show();
    }

    private void refresh()
    {
        ApiConnector.Instance.GetInboxMessages((error, result) =>
        {
            if (error != null || this == null)
                return;
            messages = result;
            show();
        });
    }

    private void show()
    {
        foreach (Transform item in container)
            Destroy(item.gameObject);
        foreach (var message in messages)
        {
            var item = Instantiate(messagePrefab, container, false);
            item.texts[0].text = message.title;
            item.texts[1].text = message.body;
            for (int i = 0; i < item.buttons.Length; i++)
            {
                var hasButton = i < message.buttons.Count;
                item.buttons[i].gameObject.SetActive(hasButton);
                if (!hasButton)
                    continue;
                var label = item.buttons[i].GetComponentInChildren<UnityEngine.UI.Text>();
                if (label != null)
                    label.text = message.buttons[i].text;
                item.buttons[i].onClick.AddListener(new UnityEngine.Events.UnityAction(Menu.GetRemoteButtonAction(message.buttons[i])));
            }
            item.gameObject.SetActive(true);
        }
    }
}
