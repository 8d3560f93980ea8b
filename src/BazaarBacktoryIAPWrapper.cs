/*
 * IAPWrapper that routes purchases and consumption through a BazaarBacktoryIAPHandler, which must
 * be assigned to _handler before use. PurchaseItem builds the meta dictionary that the handler
 * fills with the purchase token. ConsumeItem reads that token back and reports the sale to
 * analytics once consumption succeeds.
 */
using System.Collections.Generic;
using APIConnector;
using UnityEngine;

public class BazaarBacktoryIAPWrapper : IAPWrapper
{
	public BazaarBacktoryIAPHandler _handler;
	protected string market = "bazaar";
    private bool didInit;

	public BazaarBacktoryIAPWrapper()
	{
	}
    
    /// <summary>
    /// Only the first call stores prices and sets the currency to IRR; later calls return at once.
    /// </summary>
    public override void Init(Dictionary<string, object> data, Dictionary<string, decimal> prices)
    {
        if (didInit)
        {
            return;
        }
        Debug.Log("BazaarBacktoryIAPWrapper -> initializing...");
        didInit = true;
        this.prices = prices;
        currency = "IRR";        
        Debug.Log("BazaarBacktoryIAPWrapper: Init");
    }
    
    public override void PurchaseItem(string sku, System.Action<bool, Dictionary<string, object>, string> onResult)
    {
        var meta = new Dictionary<string, object>();
        meta.UpdateValue("market", market);
        meta.UpdateValue("sku", sku);
        // The payload is the sku followed by the current UTC timestamp.
        var developerPayload = sku + ApiConnector.CurrentUtc.ToTimeStamp();
        meta.UpdateValue("developerPayload", developerPayload);
        meta.UpdateValue("consumable", true);
        _handler.PurchaseItem(sku, meta, (success, message) =>
        {
            onResult(success, meta, message);
        });
    }
    
    public override void ConsumeItem(string sku, Dictionary<string, object> meta, System.Action<bool, Dictionary<string, object>, string> onResult)
    {
        // meta must be the dictionary from a successful PurchaseItem, since only that one carries
        // the token entry.
        _handler.ConsumeItem(sku, meta["token"].ToString(), (success, message) =>
        {
            if (success)
            {
                if (prices.ContainsKey(sku))
                {
                    AnalyticsHandler.InAppPurchase(sku, prices[sku], currency);
                }
                else
                {
                    Debug.LogWarning(sku + " is not defined in prices dictionary");
                }
            }
            onResult(success, meta, message);
        });
    }
}
