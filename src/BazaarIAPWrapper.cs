/*
 * IAPWrapper that sends purchases and consumption to InAppStore.Instance and tags each meta
 * dictionary with the bazaar market name. Init runs once and keeps the price table used for
 * analytics.
 */
using System.Collections.Generic;
using APIConnector;
using UnityEngine;

public class BazaarIAPWrapper : IAPWrapper
{
	protected string market = "bazaar";
    private bool didInit;

	public BazaarIAPWrapper()
	{
	}
    
    public override void Init(Dictionary<string, object> data, Dictionary<string, decimal> prices)
    {
        if (didInit)
        {
            return;
        }
        didInit = true;
        this.prices = prices;
        currency = "IRR";        
        Debug.Log("BazaarIAPWrapper: Init");
    }
    
    public override void PurchaseItem(string sku, System.Action<bool, Dictionary<string, object>, string> onResult)
    {
        var meta = new Dictionary<string, object>();
        meta.UpdateValue("market", market);
        var developerPayload = sku + ApiConnector.CurrentUtc.ToTimeStamp();
        // The payload is the sku followed by the current UTC timestamp, and the same meta object
        // is handed back to onResult.
        InAppStore.Instance.purchaseProduct(sku, developerPayload, true, false, meta, (success, message) =>
        {
            onResult(success, meta, message);
        });
    }
    
    public override void ConsumeItem(string sku, Dictionary<string, object> meta, System.Action<bool, Dictionary<string, object>, string> onResult)
    {
        meta.UpdateValue("market", market);
        // Consumption reuses purchaseProduct with the fourth argument set to true, and needs meta
        // to carry a developerPayload entry.
        InAppStore.Instance.purchaseProduct(sku, meta["developerPayload"] + string.Empty,true, true, meta, (success, message) =>
        {
            onResult(success, meta, message);
        });
        // Analytics are reported right after the request starts, before its result is known and
        // whatever that result is.
        if (prices.ContainsKey(sku))
        {
            AnalyticsHandler.InAppPurchase(sku, prices[sku], currency);
        }
        else
        {
            Debug.LogWarning(sku + " is not defined in prices dictionary");
        }
    }
}
