/*
 * Initializes the IAP wrapper once the catalog is loaded, on an object kept alive across scene
 * loads. The coroutine waits frame by frame for the catalog, then builds the consumable sku list
 * and price table. If building the table or Init throws, it retries every 5 seconds.
 */
using APIConnector;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IAPInitializer : MonoBehaviour
{
	void Start ()
	{
		StartCoroutine(_start());
	}

	IEnumerator _start()
	{
		DontDestroyOnLoad(gameObject);
		
		while (true)
		{
			while (Catalog.instance == null || Catalog.instance.coinPackages == null ||
			       Catalog.instance.premiumWheelOfFortune == null)
			{
				yield return null;
			}

			try
			{
				var skus = new List<string>();
				var prices = new Dictionary<string, decimal>();

				foreach (var pair in Catalog.instance.coinPackages)
				{
					skus.Add(pair.Key);
					// Catalog prices are in toman and the wrappers use IRR, so each price is
					// multiplied by 10; e.g. 5000 toman becomes 50000.
					prices.Add(pair.Key, pair.Value.toman * 10);
				}
				var premium = Catalog.instance.premiumWheelOfFortune; 
				skus.Add(premium.sku);
				// Add throws if the premium sku duplicates a coin package key, which sends control
				// to the retry path.
				prices.Add(premium.sku, premium.toman * 10);

				var data = new Dictionary<string, object>();
				data.Add("consumables", skus.ToArray());
				data.Add("non-consumables", new string[] { });

				IAPWrapper.Instance.Init(data, prices);
				break;
			}
			catch (Exception e)
			{
				Debug.LogWarning("IAPInitializer: " + e);
			}
			yield return new WaitForSeconds(5f);
		}
	}
}
