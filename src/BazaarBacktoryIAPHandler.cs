/*
 * Bridges the Backtory in-app purchase library to callback-style purchase and consume calls. Init
 * attaches the library's behaviour to the scene object carrying BacktoryInitializeBehaviour and
 * registers this component as the IAP listener. PurchaseItem and ConsumeItem each store a one-shot
 * callback and then start the request. The matching listener method runs that callback once,
 * clears it and translates result codes into Persian user messages. Only one purchase and one
 * consumption can be pending at a time, because a new call replaces the stored callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Backtory.InAppPurchase.Public;
using Backtory.Unity;
using UnityEngine;

public class BazaarBacktoryIAPHandler : MonoBehaviour, IBacktoryIapListener
{
    private BacktoryIap backtoryIap;
    /// <summary>
    /// Pending purchase callback. PurchaseItem sets it, and OnPurchaseFinished clears it after
    /// running it; it is null when nothing is pending.
    /// </summary>
    private Action<IapResult, Purchase, string> _onPurchaseFinished;
    private Action<IapResult, string, string, string> _onConsumptionFinished;

    public void Init(string publicKey)
    {
        // Requires a BacktoryInitializeBehaviour in the loaded scene.
        var t = FindObjectOfType<BacktoryInitializeBehaviour>();
        t.gameObject.AddComponent<BacktoryIapBehaviour>();
        // The app's package identifier is passed along with the public key, and this object
        // receives the listener callbacks.
        backtoryIap = new BacktoryIap(publicKey, this, Application.identifier);
        Debug.Log("Created BacktoryIap instance for package: " + Application.identifier);
    }

    public void PurchaseItem(string sku, Dictionary<string, object> meta, Action<bool, string> onResult)
    {
        // On success, the store's token and developer payload are written into the caller's meta
        // dictionary, where a later consume reads meta["token"].
        _onPurchaseFinished = (result, purchase, webhookMessage) =>
                           {
                               if (result.ResultCode == IapResult.ITEM_PURCHASED)
                               {
                                   meta.UpdateValue("token", purchase.PurchaseToken);
                                   meta.UpdateValue("developerPayload", purchase.DeveloperPayload);
                                   onResult(true, "خرید موفق");
                               }
                               else
                               {
                                   // Any result code not listed below keeps this default message.
                                   string message = "خطا در فرآیند خرید";
                                   if (result.ResultCode == IapResult.IABHELPER_BAD_RESPONSE)
                                   {
                                       message = "خطا در فرآیند خرید";
                                   }
                                   else if (result.ResultCode == IapResult.IABHELPER_UNKNOWN_PURCHASE_RESPONSE)
                                   {
                                       message = "خرید تایید نشد";
                                   }
                                   else if (result.ResultCode == IapResult.IABHELPER_SERVICE_UNAVAILABLE)
                                   {
                                       message = "خطا در اتصال به بازار";
                                   }
                                   else if (result.ResultCode == IapResult.IABHELPER_BILLING_UNAVAILABLE)
                                   {
                                       message = "خطا در اتصال به بازار، لطفا از نصب بودن " 
                                                 + "برنامه بازار اطمینان حاصل کنید";
                                   }
                                   else if (result.ResultCode == IapResult.IABHELPER_REMOTE_EXCEPTION)
                                   {
                                       message = "خطا در اتصال به بازار، لطفا از نصب بودن برنامه " 
                                                 + "بازار اطمینان حاصل کنید و در صورت باقی ماندن مشکل آن را یک بار باز کنید";
                                   }
                                   else if (result.ResultCode == IapResult.IABHELPER_VERIFICATION_FAILED)
                                   {
                                       message = "خطا در تایید خرید، خرید نامعتبر است";
                                   }
                                   else if (result.ResultCode == IapResult.IABHELPER_USER_CANCELLED)
                                   {
                                       message = "لغو خرید";
                                   }
                                   else if (result.ResultCode == IapResult.IABHELPER_ITEM_NOT_OWNED)
                                   {
                                       message = "خطا در تایید خرید، لطفا مجددا تلاش نمایید و در صورت وجود مشکل به پشتیبانی ایمیل بزنید";
                                   }
                                   
                                   onResult(false, message);
                               }
                           };
        // meta must already hold a developerPayload entry, because the indexer throws on a missing
        // key. Concatenating string.Empty turns the stored object into a string.
        backtoryIap.InsecurePurchase(sku, meta["developerPayload"] + string.Empty);
    }

    public void ConsumeItem(string sku, string token, Action<bool, string> onResult)
    {
        // Success is decided by the same ITEM_PURCHASED code as purchases. Here the
        // remote-exception and verification-failed codes get the default text.
        _onConsumptionFinished = (result, sku2, purchaseToken, webhookMessage) =>
                            {
                                if (result.ResultCode == IapResult.ITEM_PURCHASED)
                                {
                                    onResult(true, "خرید موفق");
                                }
                                else
                                {
                                    string message = "خطا در فرآیند خرید";
                                    if (result.ResultCode == IapResult.IABHELPER_BAD_RESPONSE)
                                    {
                                        message = "خطا در فرآیند خرید";
                                    }
                                    else if (result.ResultCode == IapResult.IABHELPER_UNKNOWN_PURCHASE_RESPONSE)
                                    {
                                        message = "خرید تایید نشد";
                                    }
                                    else if (result.ResultCode == IapResult.IABHELPER_SERVICE_UNAVAILABLE)
                                    {
                                        message = "خطا در اتصال به بازار";
                                    }
                                    else if (result.ResultCode == IapResult.IABHELPER_BILLING_UNAVAILABLE)
                                    {
                                        message = "خطا در اتصال به بازار، لطفا از نصب بودن " 
                                                  + "برنامه بازار اطمینان حاصل کنید";
                                    }
                                    else if (result.ResultCode == IapResult.IABHELPER_USER_CANCELLED)
                                    {
                                        message = "لغو خرید";
                                    }
                                    else if (result.ResultCode == IapResult.IABHELPER_ITEM_NOT_OWNED)
                                    {
                                        message = "خطا در تایید خرید، لطفا مجددا تلاش نمایید و در صورت وجود مشکل به پشتیبانی ایمیل بزنید";
                                    }
                                    
                                    onResult(false, message);
                                }
                            };
        backtoryIap.InsecureConsume(sku, token);
    }

    /// <summary>
    /// Only logs; no stored callback is involved.
    /// </summary>
    public void OnGetSkuDetailsFinished(IapResult result, IList<SkuDetails> skuDetailsList)
    {
        Debug.Log("Fetched SKU details");
    }

    public void OnGetPurchasesFinished(IapResult result, IList<string> ownedSkus, string continuationToken)
    {
        Debug.Log("GetPurchases finished");
    }

    /// <summary>
    /// Runs the pending callback once and clears it, so a repeated or unrequested callback only
    /// logs.
    /// </summary>
    public void OnPurchaseFinished(IapResult result, Purchase purchase, string webhookMessage)
    {
        Debug.Log("Purchase finished");
        if (_onPurchaseFinished != null)
        {
            _onPurchaseFinished(result, purchase, webhookMessage);
            _onPurchaseFinished = null;
        }
    }

    /// <summary>
    /// Runs the pending consumption callback once and clears it, in the same way as
    /// OnPurchaseFinished.
    /// </summary>
    public void OnConsumptionFinished(IapResult result, string sku, string purchaseToken, string webhookMessage)
    {
        Debug.Log("Consumption finished");
        if (_onConsumptionFinished != null)
        {
            _onConsumptionFinished(result, sku, purchaseToken, webhookMessage);
            _onConsumptionFinished = null;
        }
    }

    /// <summary>
    /// Only logs; subscriptions have no callback here.
    /// </summary>
    public void OnSubscriptionFinished(IapResult result, Purchase purchase, string webhookMessage)
    {
        Debug.Log("Subscription finished");
    }
}
