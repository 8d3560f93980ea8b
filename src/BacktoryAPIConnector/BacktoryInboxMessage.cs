/*
 * Keeps a local inbox of up to 25 messages, newest first, stored as JSON in a dot-prefixed file
 * under persistentDataPath. currentMessages loads the file on first access and sorts it by
 * descending date; a missing or unreadable file gives an empty list. Each new message is inserted
 * at the front, the oldest is dropped past 25, the file is rewritten and OnChanged fires.
 * SetAllRead persists read state by rewriting the same file.
 */
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using System;
using APIConnector;

namespace BacktoryAPIConnector
{
    public class BacktoryInboxMessage
    {
        public DateTime date;
        public string senderName;
        public string body;
        public bool isRead;

        /// <summary>
        /// Fires only for newly handled messages, with that message as argument; SetAllRead does
        /// not raise it.
        /// </summary>
        public static Action<BacktoryInboxMessage> OnChanged;

        private static List<BacktoryInboxMessage> _currentMessages = null;
        public static List<BacktoryInboxMessage> currentMessages
        {
            get
            {
                // Loads only once per run; later calls return the same list, which the other
                // methods change in place.
                if (_currentMessages == null)
                {
                    string fileName = Path.Combine(Application.persistentDataPath, ".mssgs");
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            string json = File.ReadAllText(fileName);
                            _currentMessages = JsonConvert.DeserializeObject<List<BacktoryInboxMessage>>(json);
                            // Comparing y to x sorts newest first, which matches the
                            // insert-at-front order used by _handleMessage.
                            _currentMessages.Sort(delegate (BacktoryInboxMessage x, BacktoryInboxMessage y) { return y.date.CompareTo(x.date); });
                        }
                        catch (Exception ex)
                        {
                            // A failed read or parse is only logged, and the null check below
                            // replaces the result with an empty list.
                            Debug.LogWarning("Error loading messages: " + ex);
                        }
                    }
                    if (_currentMessages == null)
                        _currentMessages = new List<BacktoryInboxMessage>();
                }

                return _currentMessages;
            }
        }

        public static int GetUnreadCount()
        {
            int count = 0;
            foreach (var message in currentMessages)
            {
                if (!message.isRead)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// New messages start unread.
        /// </summary>
        public static void _handleMessage(string sender, string body, DateTime date)
        {
            var message = new BacktoryInboxMessage()
            {
                body = body,
                date = date,
                senderName = sender
            };
            currentMessages.Insert(0, message);

            // Each call adds one message, so removing one from the end keeps the cap. For example,
            // 26 messages after the insert become 25.
            if (currentMessages.Count > 25)
            {
                currentMessages.RemoveAt(currentMessages.Count - 1);
            }

            // The file is saved before listeners run, so an exception in a listener cannot stop
            // persistence; listener exceptions are logged.
            saveMessages();

            if (OnChanged != null)
            {
                try
                {
                    OnChanged.Invoke(message);
                }
                catch (Exception e)
                {
                    Debug.LogError("" + e);
                }
            }
        }

        /// <summary>
        /// Write failures are only logged; the list in memory keeps its changes.
        /// </summary>
        private static void saveMessages()
        {
            try
            {
                string fileName = Path.Combine(Application.persistentDataPath, ".mssgs");
                var json = JsonConvert.SerializeObject(currentMessages);
                File.WriteAllText(fileName, json);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Error in saving messages: " + ex);
            }
        }

        /// <summary>
        /// Rewrites the file only when there is at least one message.
        /// </summary>
        public static void SetAllRead()
        {
            if (currentMessages.Count > 0)
            {
                foreach (var message in currentMessages)
                {
                    message.isRead = true;
                }
                saveMessages();
            }
        }

        /// <summary>
        /// Read state is not carried over, and buttons start empty.
        /// </summary>
        public InboxMessage ToGCSInboxMessage()
        {
            return new InboxMessage
            {
                createdAt = date,
                sender = senderName,
                body = body,
                buttons = new List<RemoteButton>()
            };
        }

        public override string ToString()
        {
            return "[InboxMessage]: "+JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
