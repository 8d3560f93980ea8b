/*
 * IAPWrapper for builds without in-app purchases. Init only stores prices, and only on its first
 * call. PurchaseItem and ConsumeItem report failure at once with a Persian message and make no
 * store call.
 */
using System.Collections.Generic;
using APIConnector;
using UnityEngine;

public class NoIAPWrapper : IAPWrapper
{
	protected string market = "noIAP";
    private bool didInit;
	public NoIAPWrapper()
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
        Debug.Log("NoIAPWrapper: Init");
    }
    
    public override void PurchaseItem(string sku, System.Action<bool, Dictionary<string, object>, string> onResult)
    {
        var meta = new Dictionary<string, object>();
        onResult(false, meta, "متاسفانه به علت تحریم‌ در این نسخه امکان خرید وجود ندارد");
    }
    
    public override void ConsumeItem(string sku, Dictionary<string, object> meta, System.Action<bool, Dictionary<string, object>, string> onResult)
    {
        // Unlike PurchaseItem, this tags the caller's meta with the noIAP market before returning
        // it.
        meta.UpdateValue("market", market);
        onResult(false, meta, "در این نسخه امکان خرید وجود ندارد");
    }
}
