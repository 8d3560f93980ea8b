/*
 * Supplies one lazily created, shared in-app purchase wrapper and a base whose virtual members
 * report no price tags ready and echo caller-supplied labels. Purchases and consumptions succeed
 * at once, and results reach callers only through the onResult callback, which runs before the
 * method returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base class for marketing specific IAPWrapper's.
/// Implementation should be overriden in another script.
/// </summary>
public class IAPWrapper
{
    private static IAPWrapper _instance;
    
    public static IAPWrapper Instance
    {
        get
        {
            // Created on first access and reused afterwards.
            if (_instance == null)
            {
                _instance = new BazaarBacktoryIAPWrapper();
            }
            return _instance;
        }
    }
    
    protected Dictionary<string, decimal> prices;
    /// <summary>
    /// Market name written into both purchase and consume results.
    /// </summary>
    protected string defaultMarket = "--";
    protected string currency = "USD";
    
    public virtual bool IsPriceTagReady { get { return false; } }
    public virtual string GetPriceTag(string sku, string defaultValue)
    {
        return defaultValue;
    }

    public virtual void Init(Dictionary<string, System.Object> data, Dictionary<string, decimal> prices)
    {
        Debug.Log("Base IAPWrapper: Init");
        this.prices = prices;
    }
    public virtual void PurchaseItem(string sku, Action<bool, Dictionary<string, System.Object>, string> onResult)
    {
        Debug.Log("Base IAPWrapper: PurchaseItem");
        var data = new Dictionary<string, object>();
        data.Add("market", defaultMarket);
        data.Add("sku", sku);
        // A fresh GUID, Base64-encoded (16 bytes become 24 characters), gives each test purchase a
        // unique token.
        data.Add("token", System.Convert.ToBase64String(System.Guid.NewGuid().ToByteArray()));
        onResult(true, data, "خرید تستی موفقیت آمیز");
    }
    public virtual void ConsumeItem(string sku, Dictionary<string, System.Object> meta, Action<bool, Dictionary<string, System.Object>, string> onResult)
    {
        Debug.Log("Base IAPWrapper: ConsumeItem");
        // The caller's own meta dictionary, not a new one, is passed back in the callback.
        Utils.UpdateValue(meta, "market", defaultMarket);
        Utils.UpdateValue(meta, "sku", sku);
        onResult(true, meta, "خرید تستی موفقیت آمیز");
    }
}
