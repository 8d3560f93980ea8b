/*
 * Adapts a purchase interface to the App Store: the first Init call creates a listener object that
 * survives scene loads, and both price tags and purchases wait on that listener's initialized
 * flag.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

public class AppStoreIAPWrapper : IAPWrapper {
	private bool didInit;
	private AppStoreListener listener;
	private static Action ma;
	protected string market = "appStore";

	public override bool IsPriceTagReady { get { return (listener != null && listener.initialized); } }
	public override string GetPriceTag(string sku, string defaultValue) {
		if (IsPriceTagReady) {
		}

		return defaultValue;
	}
	public override void Init(Dictionary<string, object> data, Dictionary<string, decimal> prices) {
		// Repeat calls return here, so only one listener object is ever created.
		if (didInit) {
			return;
		}

		didInit = true;
		
		// The indexer throws if a key is absent, and a value of another type becomes null.
		string[] consumables = data ["consumables"] as string[];
		string[] nonConsumables = data ["non-consumables"] as string[];

		GameObject newGameObject = new GameObject("AppStoreListener");
		GameObject.DontDestroyOnLoad(newGameObject);
		listener = newGameObject.AddComponent<AppStoreListener>();

		Debug.Log("AppStore IAP Wrapper initialized with: " + JsonConvert.SerializeObject(data));

	}
	public override void PurchaseItem(string sku, Action<bool, Dictionary<string, object>, string> onResult) {
		Dictionary<string, string> developerPayload = new Dictionary<string, string>();
		// Init must run first, because listener is null until then; the coroutine waits for
		// listener.initialized before the delegate runs.
		listener.StartCoroutine(Utils.DoAfterCondition(delegate () {
		}, () => listener.initialized));
	}
	public override void ConsumeItem(string sku, Dictionary<string, object> meta, Action<bool, Dictionary<string, object>, string> onResult) {
	}
}
