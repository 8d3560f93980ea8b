/*
 * Purchasing through the Myket billing plugin. init starts the plugin and subscribes to its
 * events. Purchase and consume requests wait in doAfterInit until a billing-supported or
 * not-supported event clears the initializing flag, then store a one-shot callback and call the
 * plugin. The plugin's success and failure events invoke whichever callback is stored, so one
 * request is served at a time and a newer request replaces the older callback. Each request also
 * starts the base 20-second watchdog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MyketPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class MyketIAPHandler : IAPHandler
{
    /// <summary>
    /// The plugin's exact error text is matched here; any other string maps to the generic purchase
    /// error message.
    /// </summary>
    public class PurchaseErrorCode
    {
        public const string UserCancelled = "User canceled.";
        public const string BillingUnavailable = "Billing service unavailable on device.";

        public static string GetMessage(string error)
        {
            switch (error)
            {
                case UserCancelled:
                    return Localize.Get("Purchase is cancelled");
                case BillingUnavailable:
                    return Localize.Get("Purchase is not available, please make sure you have the Myket app installed");
                default:
                    return Localize.Get("Purchase error");
            }
        }
    }

    /// <summary>
    /// True from init until the plugin reports whether billing is supported; either answer releases
    /// waiting requests.
    /// </summary>
    private bool initializing = false;
    /// <summary>
    /// Shared by purchase and consume; it holds at most one pending result handler.
    /// </summary>
    public Action<string, MyketPurchase> callback;
    private string key = "YOUR_MYKET_PUBLIC_KEY";

    protected override void init()
    {
        base.init();
        Market = "myket";
        IsToman = true;
        initializing = true;
        MyketIAB.init(key);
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
    }

    public override void PurchaseItem(string sku, JObject metaData, System.Action<IAPError, PurchaseResponse> onResult)
    {

        // Skus containing "gift" succeed at once with market "gift" and a fixed token, and never
        // reach the store or the watchdog.
        if (sku.Contains("gift")) {
            PurchaseResponse p1=new PurchaseResponse();
            p1.market = "gift";
            p1.token = "yourewelcome";
            
            onResult.Invoke(null, p1);
            return;   

        }

        // The watchdog started after this coroutine begins counting right away, so its 20 seconds
        // include any wait for initialization.
        StartCoroutine(doAfterInit(() =>{
        logDebug("Purchasing {0}", sku);
        // A fresh GUID in "N" form (32 hex digits, no hyphens) makes each serialized payload
        // unique. metaData must be non-null or this throws.
        metaData["__id"] = System.Guid.NewGuid().ToString("N");
        callback = (err, purchase) =>
        {
            // Cleared before reporting, so a duplicate or late plugin event finds no handler and
            // is ignored.
            callback = null;
            if (err != null)
            {
                onResult(IAPError.Create(PurchaseErrorCode.GetMessage(err)), null);
            }
            else
            {
                // On success the token is the Myket purchase token and the developer payload is
                // echoed in meta; failure text goes through PurchaseErrorCode.
                onResult(null, new PurchaseResponse()
                {
                    market = Market,
                    meta = new JObject()
                    {
                        { "developerPayload", purchase.DeveloperPayload }
                    },
                    token = purchase.PurchaseToken
                });
            }
        };
        MyketIAB.purchaseProduct(sku, JsonConvert.SerializeObject(metaData));
        })); handleTimeoutHelper(20, onResult);
    }

    public override void ConsumeItem(string sku, PurchaseResponse purchase, Action<IAPError> onResult)
    {
        StartCoroutine(doAfterInit(() => {
            logDebug("Consuming {0}", sku);
            callback = (err, token) =>
            {
                callback = null;
                if (err != null)
                {
                    logDebug("Consume Error -> {0}", err);
                    // The plugin's error text is only logged; the caller gets the same localized
                    // message for every consume failure.
                    onResult(IAPError.Create(Localize.Get("Error in completing the purchase")));
                }
                else
                {
                    onResult(null);
                }
            };
            MyketIAB.consumeProduct(sku);
        })); handleTimeoutHelper(20, null, onResult);
    }

    /// <summary>
    /// Polls once per frame until initializing is false. If it already is, action runs
    /// synchronously inside StartCoroutine.
    /// </summary>
    IEnumerator doAfterInit(System.Action action)
    {
        if (initializing) logDebug("Waiting for initialization");
        while (initializing) yield return null;
        action();
    }

    #region "Event handling functions"
    private void billingSupportedEvent()
    {

        Debug.Log("billingSupportedEvent");
        // Either outcome ends initialization, so with billing unsupported later requests still go
        // on to the plugin.
        initializing = false;
    }

    private void billingNotSupportedEvent(string error)
    {

        Debug.Log("billingNotSupportedEvent: " + error);
        initializing = false;
    }

    /// <summary>
    /// Only logged; inventory and SKU results feed neither prices nor callbacks.
    /// </summary>
    private void queryInventorySucceededEvent(List<MyketPurchase> purchases, List<MyketSkuInfo> skus)
    {

        Debug.Log(string.Format("queryInventorySucceededEvent. total purchases: {0}, total skus: {1}", purchases.Count, skus.Count));
        for (int i = 0; i < purchases.Count; i++)
        {
            Debug.Log(purchases[i].ToString());
        }
        Debug.Log("-----------------------------");
        for (int i = 0; i < skus.Count; i++)
        {
            Debug.Log(skus[i].ToString());
        }
    }


    private void queryInventoryFailedEvent(string error)
    {

        Debug.Log("queryInventoryFailedEvent: " + error);
    }


    private void querySkuDetailsSucceededEvent(List<MyketSkuInfo> skus)
    {

        Debug.Log(string.Format("querySkuDetailsSucceededEvent. total skus: {0}", skus.Count));
        for (int i = 0; i < skus.Count; i++)
        {
            Debug.Log(skus[i].ToString());
        }
    }


    private void querySkuDetailsFailedEvent(string error)
    {

        Debug.Log("querySkuDetailsFailedEvent: " + error);
    }


    private void queryPurchasesSucceededEvent(List<MyketPurchase> purchases)
    {

        Debug.Log(string.Format("queryPurchasesSucceededEvent. total purchases: {0}", purchases.Count));
        for (int i = 0; i < purchases.Count; i++)
        {
            Debug.Log(purchases[i].ToString());
        }
    }


    private void queryPurchasesFailedEvent(string error)
    {

        Debug.Log("queryPurchasesFailedEvent: " + error);
    }


    private void purchaseSucceededEvent(MyketPurchase purchase)
    {

        Debug.Log("purchaseSucceededEvent: " + purchase);
        // Forwarded only when a request is waiting; with no stored callback the event is just
        // logged.
        if (callback != null) callback(null, purchase);
    }


    private void purchaseFailedEvent(string error)
    {

        Debug.Log("purchaseFailedEvent: " + error);
        if (callback != null) callback(error, null);
    }


    private void consumePurchaseSucceededEvent(MyketPurchase purchase)
    {

        Debug.Log("consumePurchaseSucceededEvent: " + purchase);
        // The purchase object passed on consume success is ignored by the consume handler; only
        // the null error matters.
        if (callback != null) callback(null, purchase);
    }


    private void consumePurchaseFailedEvent(string error)
    {

        Debug.Log("consumePurchaseFailedEvent: " + error);
        if (callback != null) callback(error, null);
    }
    #endregion
}
