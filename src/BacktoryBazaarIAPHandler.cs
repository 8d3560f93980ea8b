/*
 * Connects the game's generic IAPHandler purchase flow to Cafe Bazaar billing through the Backtory
 * IAP library. init attaches the Backtory behaviour, reads the key from a config resource and
 * creates the client with this object as its listener. PurchaseItem and ConsumeItem store the
 * caller's callback in one shared field and start the request. The library later calls
 * OnPurchaseFinished or OnConsumptionFinished, which take and clear that field, map the result
 * code to a localized error or to success, and invoke it. A second request started before the
 * first finishes replaces the stored callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Backtory.InAppPurchase.Public;
using Backtory.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class BacktoryBazaarIAPHandler : IAPHandler, IBacktoryIapListener {
  private BacktoryIap backtoryIap;
  /// <summary>
  /// Callback of the request in flight; set by PurchaseItem or ConsumeItem and cleared by the
  /// matching result handler.
  /// </summary>
  private Action<IAPHandler.IAPError, IAPHandler.PurchaseResponse> callback;

  protected override void init() {
    base.init();

    // Needs a BacktoryInitializeBehaviour in the scene; with none, FindObjectOfType returns null
    // and reading gameObject throws.
    var backtoryParent = FindObjectOfType<BacktoryInitializeBehaviour>().gameObject;
    backtoryParent.AddComponent<BacktoryIapBehaviour>();

    // Read key from configuration
    var key = (string) JToken.Parse(Resources.Load<TextAsset>("Conf/IAP/bazaar").text)["key"];

    // Application.identifier supplies the app's package name, and this object is registered to
    // receive the result callbacks.
    backtoryIap = new BacktoryIap(key, this, Application.identifier);
    Market = "bazaar";
    IsToman = true;
  }


  public override void PurchaseItem(string sku, JObject metaData, Action<IAPHandler.IAPError, IAPHandler.PurchaseResponse> onResult) {
    // Writes a fresh 32-hex-digit id into the caller's metaData, so two purchases with the same
    // metadata still serialize to different strings.
    metaData["__id"] = Guid.NewGuid().ToString("N");
    logDebug("Purchasing {0}", sku);
    callback = onResult;
    backtoryIap.InsecurePurchase(sku, JsonConvert.SerializeObject(metaData));
  }

  public override void ConsumeItem(string sku, IAPHandler.PurchaseResponse purchase, Action<IAPHandler.IAPError> onResult) {
    logDebug("Consuming {0}", sku);
    // Wraps the one-argument consume callback to fit the shared two-argument field, discarding the
    // purchase argument.
    callback = (err, _p) => { onResult(err); };
    backtoryIap.InsecureConsume(sku, purchase.token);
  }


  /// <summary>
  /// Required by IBacktoryIapListener; this handler never requests sku details, owned purchases or
  /// subscriptions, so these bodies stay empty.
  /// </summary>
  public void OnGetSkuDetailsFinished(IapResult result, IList<SkuDetails> skuDetailsList) {
  }

  public void OnGetPurchasesFinished(IapResult result, IList<string> ownedSkus, string continuationToken) {
  }

  public void OnPurchaseFinished(IapResult result, Purchase purchase, string webhookMessage) {
    // Taking and clearing the field before invoking keeps a new request started inside the
    // callback from being wiped afterwards.
    var ret = this.callback;
    this.callback = null;

    var err = new IAPHandler.IAPError();
    // A code not listed here leaves err as a default IAPError with no message, so it is reported
    // as a failure.
    switch (result.ResultCode) {
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_UNKNOWN:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_ERROR:
        err.message = Localize.Get("Purchase Failed");
        break;
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_BILLING_UNAVAILABLE:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_NEED_CONNECTING_TO_BAZAAR:
        err.message = Localize.Get("Purchase Failed, please open your Cafe Bazaar app and try again");
        break;
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_INVALID_SIGNATURE:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_INVALID_PAYLOAD:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_INVALID_PURCHASES:
        err.message = Localize.Get("Purchase Verification Failed");
        break;
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_USER_CANCELLED:
        err.message = Localize.Get("Purchase is cancelled");
        break;
      case IapResult.IAP_BAZAAR_OK:
        err = null;
        break;
    }

    if (err == null) {
      logDebug("Purchase successful");
      // The token returned here is what ConsumeItem later passes to InsecureConsume.
      ret(null, new IAPHandler.PurchaseResponse {
          market = Market,
          meta = new JObject {["developerPayload"] = purchase.DeveloperPayload},
          token = purchase.PurchaseToken
      });
    }
    else {
      logDebug("Purchase error code {0}", result.ResultCode);
      ret(err, null);
    }
  }

  public void OnConsumptionFinished(IapResult result, string sku, string purchaseToken, string webhookMessage) {
    var ret = this.callback;
    this.callback = null;

    var err = new IAPHandler.IAPError();
    // Same code mapping as OnPurchaseFinished, with wording about completing the purchase.
    switch (result.ResultCode) {
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_UNKNOWN:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_ERROR:
        err.message = Localize.Get("Failed to complete the purchase");
        break;
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_BILLING_UNAVAILABLE:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_NEED_CONNECTING_TO_BAZAAR:
        err.message = Localize.Get("Failed to complete the purchase, please open the Cafe Bazaar app and try again");
        break;
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_INVALID_SIGNATURE:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_INVALID_PAYLOAD:
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_INVALID_PURCHASES:
        err.message = Localize.Get("Purchase Verification Failed");
        break;
      case IapResult.IAP_BAZAAR_ERROR_IAB_RESULT_USER_CANCELLED:
        err.message = Localize.Get("Purchase is cancelled");
        break;
      case IapResult.IAP_BAZAAR_OK:
        err = null;
        break;
    }

    if (err == null) {
      logDebug("Consumption successful");
      // On success both arguments are null; the ConsumeItem wrapper forwards only the null error.
      ret(null, null);
    }
    else {
      logDebug("Consumption error code {0}", result.ResultCode);
      ret(err, null);
    }
  }

  public void OnSubscriptionFinished(IapResult result, Purchase purchase, string webhookMessage) {
  }
}
