/*
 * Adapts the generic purchase interface to a handler object. Init records prices once, in rials.
 * Purchase and consume calls tag their metadata with the market name and forward to _handler, then
 * turn its success flag or error into the shared result callback. _handler is a public field, so
 * it must be assigned before either call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class ZarinpalIAPWrapper : IAPWrapper
{
	protected string market = "zarinpal";
	private bool didInit;
    public ZarinpalIAPHandler _handler;

    public ZarinpalIAPWrapper()
    {
    }

    public override void Init(Dictionary<string, object> data, Dictionary<string, decimal> prices)
	{
        // Repeated calls are ignored, so the first set of prices stays in effect.
        if (didInit)
        {
            return;
        }

        didInit = true;

        this.prices = prices;
		currency = "IRR";
        Debug.Log("ZarinpalIAPWrapper: Init");
	}

	public override void PurchaseItem (string sku, Action<bool, Dictionary<string, object>, string> onResult)
	{
        Dictionary<string, object> meta = new Dictionary<string, object>();
		Utils.UpdateValue(meta, "market", market);

        _handler.PurchaseItem(sku, meta, (success, err) =>
                                  {
                                      if (success)
                                      {
                                          onResult(true, meta, "خرید موفق");
                                      }
                                      else
                                      {
                                          // On failure the message passed on is the error's fa
                                          // member; the metadata dictionary is returned either
                                          // way.
                                          onResult(false, meta, err.fa);
                                      }
                                  });
	}

	public override void ConsumeItem (string sku, Dictionary<string, object> meta, Action<bool, Dictionary<string, object>, string> onResult)
	{
        Utils.UpdateValue(meta, "market", market);

        // The token must already be in meta, since the dictionary indexer throws when the key is
        // absent.
        _handler.ConsumeItem(sku, meta["token"].ToString(), (success, err) =>
                               {
                                   if (success)
                                   {
                                       onResult(true, meta, "خرید موفق");
                                   }
                                   else
                                   {
                                       onResult(false, meta, err.fa);
                                   }
                               });
    }
}
