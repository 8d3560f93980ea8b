/*
 * Placeholder store that logs each call and answers through the callback saved in Initialize,
 * which must run before the other methods.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class BazaarStore : IStore {
	private IStoreCallback callback;

	public void Initialize(IStoreCallback callback) {
		this.callback = callback;
		Debug.Log("Dummy Bazaar Store -> Initialize");
	}

	public void RetrieveProducts(ReadOnlyCollection<ProductDefinition> products) {
		Debug.Log("Dummy Bazaar Store -> RetrieveProducts");
		// Reports an empty product list, whatever definitions were requested.
		callback.OnProductsRetrieved(new List<ProductDescription>());
	}

	public void Purchase(ProductDefinition product, string developerPayload) {
		Debug.Log("Dummy Bazaar Store -> Purchase");
		// Every purchase succeeds at once with the same fixed values, whatever the product.
		callback.OnPurchaseSucceeded("--", "--", "--");
	}

	public void FinishTransaction(ProductDefinition product, string transactionId) {
		Debug.Log("Dummy Bazaar Store -> FinishTransaction");
	}
}
