/*
 * Fills the container with one row per inbox message and then one row per news item, and rebuilds
 * every row on each change. Init subscribes refresh to ApiConnector's inbox change event, fetches
 * the messages and requests the news. Messages pushed through NewInboxMessageReceived are kept in
 * received and merged ahead of every later fetch. Each time the component is enabled, the news is
 * marked read up to its newest creation time.
 */
using System.Collections.Generic;
using System.Linq;
using APIConnector;
using UnityEngine;

/// <summary>
/// The inbox: the player's messages, newest first, each with its buttons, then the news, the
/// ones not read before marked new; opening the page reads them
/// </summary>
public class NewsLetter : MonoBehaviour
{
    public CurrencyItem currency;
    public Transform container;
    public ReferenceHelper messagePrefab;

    private List<InboxMessage> messages = new List<InboxMessage>();
    private List<InboxMessage> received = new List<InboxMessage>();
    private List<News> news = new List<News>();

    public void Init()
    {
        // Removing first keeps repeated Init calls from subscribing refresh more than once.
        ApiConnector.Instance.OnInboxMessagesChanged -= refresh;
        ApiConnector.Instance.OnInboxMessagesChanged += refresh;
        refresh();
        ApiConnector.Instance.GetNews((error, result) =>
        {
            // this == null is Unity's check for a destroyed object, since the callback can arrive
            // after the component is gone.
            if (error != null || this == null)
                return;
            news = result;
            // OnEnable may have run before the news arrived, so it is called again here to mark
            // the fetched news read.
            if (isActiveAndEnabled)
                OnEnable();
            show();
        });
    }

    /// <summary>
    /// A message the server sent while the menu is open
    /// </summary>
    public void NewInboxMessageReceived(InboxMessage message)
    {
        // Kept apart so a later refresh, whose server list may lack this message, still shows it.
        received.Insert(0, message);
        messages.Insert(0, message);
        show();
    }

    private void OnEnable()
    {
        if (news.Count > 0)
            ApiConnector.Instance.SetNewsRead(news.Max(x => x.createdAt));
    }

    private void refresh()
    {
        ApiConnector.Instance.GetInboxMessages((error, result) =>
        {
            if (error != null || this == null)
                return;
            // Pushed messages missing from the fetched list come first, then the fetched list in
            // its own order. For example, received [C] with result [B, A] gives [C, B, A], and
            // result [C, B, A] also gives [C, B, A], so C appears once.
            messages = received.Where(x => result.All(y => y.id != x.id)).Concat(result).ToList();
            show();
        });
    }

    private void show()
    {
        // Every old row is destroyed before rebuilding, so click listeners never pile up on reused
        // rows.
        foreach (Transform item in container)
            Destroy(item.gameObject);
        foreach (var message in messages)
            add(message.title, message.body, message.sender, message.buttons);
        foreach (var item in news)
            add(item.title, item.message, item.isRead ? "" : Localize.Get("New"), item.buttons);
    }

    private void add(string title, string body, string note, List<RemoteButton> buttons)
    {
        var item = Instantiate(messagePrefab, container, false);
        item.texts[0].text = title;
        item.texts[1].text = body;
        item.texts[2].text = note;
        // Prefab buttons beyond the remote list are hidden, and remote buttons beyond the prefab's
        // count are not shown.
        for (int i = 0; i < item.buttons.Length; i++)
        {
            var hasButton = buttons != null && i < buttons.Count;
            item.buttons[i].gameObject.SetActive(hasButton);
            if (!hasButton)
                continue;
            var label = item.buttons[i].GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (label != null)
                label.text = buttons[i].text;
            item.buttons[i].onClick.AddListener(new UnityEngine.Events.UnityAction(Menu.GetRemoteButtonAction(buttons[i])));
        }
        item.gameObject.SetActive(true);
    }
}
