/*
 * Connects the game's purchase flow to the Cafe Bazaar billing plugin. init reads the public key
 * from a resource, subscribes to the plugin's billing events and starts billing. PurchaseItem and
 * ConsumeItem use doAfterInit to wait until a billing-supported or not-supported event ends
 * initialization, then store a one-shot callback and call the plugin. The purchase and consume
 * result events both feed that same callback field, so only one operation can be awaited at a
 * time. Query events are only logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BazaarPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class BazaarIAPHandler : IAPHandler
{
    private const string BILLING_RESPONSE_RESULT_ERROR = "";
    private const string BILLING_RESPONSE_RESULT_ITEM_ALREADY_OWNED = "";
    private const string BILLING_RESPONSE_RESULT_ITEM_NOT_OWNED = "";

    /// <summary>
    /// Maps plugin error strings to localized messages by exact text; any other string, including
    /// null, falls through to the generic purchase error.
    /// </summary>
    public class PurchaseErrorCode
    {
        public const string UserCancelled = "User canceled.";
        public const string BillingUnavailable = "Billing service unavailable on device.";

        public static string GetMessage(string error)
        {
            switch (error)
            {
                case UserCancelled: return Localize.Get("Purchase is cancelled");
                case BillingUnavailable: return Localize.Get("Purchase is not available, please make sure you have the Cafe Bazaar app installed");
            }
            return Localize.Get("Purchase error");
        }
    }

    protected override void init()
    {
        base.init();
        Market = "bazaar";
        IsToman = true;
        // Reads the key field from the JSON TextAsset at Resources/Conf/IAP/bazaar. The handlers
        // are subscribed before BazaarIAB.init so the supported or not-supported event that clears
        // initializing is received.
        var key = (string) JToken.Parse(Resources.Load<TextAsset>("Conf/IAP/bazaar").text)["key"];

        IABEventManager.billingSupportedEvent += billingSupportedEvent;
        IABEventManager.billingNotSupportedEvent += billingNotSupportedEvent;
        IABEventManager.queryInventorySucceededEvent += queryInventorySucceededEvent;
        IABEventManager.queryInventoryFailedEvent += queryInventoryFailedEvent;
        IABEventManager.querySkuDetailsSucceededEvent += querySkuDetailsSucceededEvent;
        IABEventManager.querySkuDetailsFailedEvent += querySkuDetailsFailedEvent;
        IABEventManager.queryPurchasesSucceededEvent += queryPurchasesSucceededEvent;
        IABEventManager.queryPurchasesFailedEvent += queryPurchasesFailedEvent;
        IABEventManager.purchaseSucceededEvent += purchaseSucceededEvent;
        IABEventManager.purchaseFailedEvent += purchaseFailedEvent;
        IABEventManager.consumePurchaseSucceededEvent += consumePurchaseSucceededEvent;
        IABEventManager.consumePurchaseFailedEvent += consumePurchaseFailedEvent;

        //Init billing
        BazaarIAB.init(key);
        handleTimeoutHelper(20);
    }

    public override void PurchaseItem(string sku, JObject metaData, System.Action<IAPError, PurchaseResponse> onResult)
    {
        // Any SKU containing "gift" skips the market entirely. It reports success at once with a
        // fixed response, without waiting for initialization or setting callback.
        if (sku.Contains("gift"))
        {
            var r = new PurchaseResponse
            {
                market = "gift",
                token = "yourewelcome",
            };
            onResult(null, r);
            return;
        }
        StartCoroutine(doAfterInit(() => 
        {
            logDebug("Purchasing {0}", sku);
            // A fresh 32-digit hex id is written into the caller's metaData, which is then
            // serialized as the developer payload, so each purchase carries a distinct payload.
            // The caller's object is changed in place.
            metaData["__id"] = Guid.NewGuid().ToString("N");

            // callback holds a single pending operation, and a purchase or consume started before
            // this one's event arrives replaces it. The callback clears itself first, so a later
            // stray event reports nothing.
            callback = (err, purchase) =>
            {
                callback = null;
                if (err != null)
                {
                    // The plugin's error text is turned into a localized message through
                    // PurchaseErrorCode.GetMessage.
                    onResult(IAPError.Create(PurchaseErrorCode.GetMessage(err)), null);
                    return;
                }

                // On success, the plugin's purchase token and developer payload are returned
                // together with Market, which init sets to bazaar.
                onResult(null, new PurchaseResponse
                {
                    market = Market,
                    meta = new JObject {
                        {"developerPayload", purchase.DeveloperPayload},
                    },
                    token = purchase.PurchaseToken
                });
            };

            BazaarIAB.purchaseProduct(sku, JsonConvert.SerializeObject(metaData));
        }));
        handleTimeoutHelper(20, onResult);
    }

    public override void ConsumeItem(string sku, PurchaseResponse purchase, System.Action<IAPError> onResult)
    {
        StartCoroutine(doAfterInit(() => 
        {
            logDebug("Consuming {0}", sku);

            // Consume shares the callback field with purchase, so purchase and consume events both
            // resolve whichever operation is pending. The purchase argument is not used; only the
            // SKU reaches the plugin.
            callback = (err, _purchase) =>
            {
                callback = null;
                if (err != null)
                {
                    logDebug("Consume Error -> {0}", err);
                    onResult(IAPError.Create(Localize.Get("Error in completing the purchase")));
                    return;
                }
                onResult?.Invoke(null);
            };

            BazaarIAB.consumeProduct(sku);
        }));
        
        handleTimeoutHelper(20, onResult: onResult);
    }

    /// <summary>
    /// Polls once per frame until initializing is false, then runs action. Both the supported and
    /// the not-supported event clear the flag, so the action also runs on devices where billing is
    /// not supported.
    /// </summary>
    IEnumerator doAfterInit(System.Action action)
    {
        if (initializing)
            logDebug("Waiting for initialization");
        while (initializing)
            yield return null;

        action();
    }


    /// <summary>
    /// Starts true and is set false only by the two billing-support events; nothing sets it back to
    /// true.
    /// </summary>
    bool initializing = true;
    System.Action<string, BazaarPurchase> callback;
    void billingSupportedEvent()
    {
        logDebug("billingSupportedEvent");
        initializing = false;
    }

    void billingNotSupportedEvent(string error)
    {
        logDebug("billingNotSupportedEvent: " + error);
        initializing = false;
    }

    /// <summary>
    /// Inventory, SKU detail and purchase query results are only logged and never touch callback.
    /// </summary>
    void queryInventorySucceededEvent(List<BazaarPurchase> purchases, List<BazaarSkuInfo> skus)
    {
        logDebug("queryInventorySucceededEvent. total purchases: {0}, total skus: {1}", purchases.Count, skus.Count);
        for (int i = 0; i < purchases.Count; i++)
            logDebug("<BazaarPurchase> " + JToken.FromObject(purchases[i]));

        logDebug("-----------------------------");

        for (int i = 0; i < skus.Count; i++)
            logDebug(skus[i].ToString());
    }

    void queryInventoryFailedEvent(string error)
    {
        logDebug("queryInventoryFailedEvent: " + error);
    }

    void querySkuDetailsSucceededEvent(List<BazaarSkuInfo> skus)
    {
        logDebug("querySkuDetailsSucceededEvent. total skus: {0}", skus.Count);
        for (int i = 0; i < skus.Count; i++)
            logDebug(skus[i].ToString());
    }

    void querySkuDetailsFailedEvent(string error)
    {
        logDebug("querySkuDetailsFailedEvent: " + error);
    }

    void queryPurchasesSucceededEvent(List<BazaarPurchase> purchases)
    {
        logDebug("queryPurchasesSucceededEvent. total purchases: {0}", purchases.Count);
        for (int i = 0; i < purchases.Count; i++)
            logDebug(purchases[i].ToString());
    }

    void queryPurchasesFailedEvent(string error)
    {
        logDebug("queryPurchasesFailedEvent: " + error);
    }

    /// <summary>
    /// Forwards the purchase to the pending callback if one exists; with none, the event is only
    /// logged.
    /// </summary>
    void purchaseSucceededEvent(BazaarPurchase purchase)
    {
        logDebug("purchaseSucceededEvent: " + JToken.FromObject(purchase));
        if (callback != null)
            callback(null, purchase);
    }

    void purchaseFailedEvent(string error)
    {
        logDebug("purchaseFailedEvent: " + error);
        if (callback != null)
            callback(error, null);
    }

    void consumePurchaseSucceededEvent(BazaarPurchase purchase)
    {
        logDebug("consumePurchaseSucceededEvent: " + JToken.FromObject(purchase));
        if (callback != null)
            callback(null, purchase);
    }

    void consumePurchaseFailedEvent(string error)
    {
        logDebug("consumePurchaseFailedEvent: " + error);
        if (callback != null)
            callback(error, null);
    }
}
