/*
 * Single entry point for in-app purchases. The first read of Instance creates one persistent
 * object, picks the Zarinpal or the Myket handler from a remote setting, and runs its init once.
 * Callers then use PurchaseItem, ConsumeItem and GetPriceTag; the base versions fail at once or
 * echo the default. Subclasses start handleTimeoutHelper around store calls. Its coroutine notices
 * when the app is paused, so a wait cut short by a store or browser resumes with the seconds left,
 * and otherwise it asks the user whether to keep waiting.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;

public class IAPHandler : MonoBehaviour
{
    public class PurchaseResponse
    {
        public string market;
        public string token;
        public JObject meta;
    }

    public class IAPError
    {
        public string message;
        public override string ToString()
        {
            return message;
        }

        public static IAPError Create(string message)
        {
            return new IAPError()
            {
                message = message
            };
        }
    }

    public class IapProduct
    {
        public enum ProductType
        {
            Consumable,
            NonConsumable,
            Subscription
        }
        public ProductType productType;
        public string sku;
    }

    private static IAPHandler _instance;
    public string Market { get; protected set; } = "base";
    public bool IsToman { get; protected set; } = false;
    public static IAPHandler Instance
    {
        get
        {
            // Created lazily on first access. DontDestroyOnLoad keeps the object, and any timeout
            // coroutine running on it, across scene loads.
            if (_instance == null)
            {
                var s = new GameObject("IAPHandler");
                DontDestroyOnLoad(s);
                //远程设置可强制切换到 Zarinpal 支付
                if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("forceZarinpalOnMyket", false))
                {
                    _instance = s.AddComponent<ZarinpalIAPHandler>();
                }
                else
                {
                    //Myket IAP 支付
                    _instance = s.AddComponent<MyketIAPHandler>();
                }
                //初始化支付
                _instance.init();
            }
            return _instance;
        }
    }

    protected void logDebug(string msg, params object[] args)
    {
        // With no arguments the message goes out unformatted, so braces in it are not read as
        // format slots.
        if (args == null || args.Length == 0)
            Debug.Log(this.GetType().Name + ": " + msg);
        else
            Debug.LogFormat(this.GetType().Name + ": " + msg, args);
    }

    protected virtual void init()     //初始化支付流程
    {

        Market = "base";
        IsToman = false;
        //调用 logDebug  参数(this.GetType().Name + ": " + msg)
        // this.GetType().Name 获取当前类名字  
        logDebug("Initializing");
    }

    public virtual void SetProducts(List<IapProduct> iapProducts)
    {
        //设置产品库
    }

    public virtual void PurchaseItem(string sku, JObject metaData, Action<IAPError, PurchaseResponse> onResult)
    {
        //购买商品
        logDebug("Purchasing {0}", sku);
        onResult(IAPError.Create(Localize.Get("In-App Purchase is not available on this platform")), null);
    }

    public virtual void ConsumeItem(string sku, PurchaseResponse purchase, Action<IAPError> onResult)
    {
        //消耗订单
        logDebug("Consuming {0}", sku);
        onResult(IAPError.Create(Localize.Get("In-App Purchase is not available on this platform")));
    }

    public virtual void GetPriceTag(string sku, string defaultTag, Action<string> onResult)
    {
        //获取价格标签
        logDebug("Getting price tag for {0} with defaultTag {1}", sku, defaultTag);
        onResult(defaultTag);
    }

    Coroutine timeoutRoutine;
    public void handleTimeoutHelper(int timeout, Action<IAPError, PurchaseResponse> response = null, Action<IAPError> response2 = null)
    {
        // A remote setting can switch the watchdog off. Starting a new one stops the previous one,
        // so only one timeout runs at a time, hosted on the singleton.
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("ignoreTimeOutHelper", false)) return;
        if (timeoutRoutine != null) StopCoroutine(timeoutRoutine);
        timeoutRoutine = Instance.StartCoroutine(this.handleTimeout(timeout, response, response2));
    }

    /// <summary>
    /// isPaused is set on pause and cleared on regaining focus. timerAfterFocus holds the seconds
    /// that were left when a pause cut the wait short.
    /// </summary>
    bool isPaused;
    int timerAfterFocus;
    IEnumerator handleTimeout(int timeout, Action<IAPError, PurchaseResponse> response = null, Action<IAPError> response2 = null)
    {
        // There are two phases: a fixed wait of timeout seconds, then up to timeout more
        // one-second steps that stop early on pause. An uninterrupted run therefore lasts twice
        // the timeout, 40 seconds for 20.
        yield return new WaitForSeconds(timeout);

        for (int i = 0; i < timeout; i++)
        {
            yield return new WaitForSeconds(1);
            if (isPaused)
            {
                // Example: timeout 20 and a pause seen at the step with i = 5 gives
                // timerAfterFocus 15, which OnApplicationFocus resumes from.
                timerAfterFocus = timeout - i;
                break;
            }
        }

        // The prompt appears only if no pause occurred, the loading page is still shown and a
        // pending purchase is recorded in PlayerPrefs.
        if (!isPaused && OverlayCanvas.instance.loadingPage.activeInHierarchy && PlayerPrefs.HasKey("PendingPurchase"))
        {
            var dialog = Dialog.OpenDefaultYesNo(Localize.Get("Do you want to wait more?"), () =>
            {
                // The restarted wait gets no callbacks, so a later No from its dialog clears state
                // without reporting to the caller.
                Instance.handleTimeoutHelper(timeout);
            }
            , () =>
            {
                // No ends the wait: it drops the pending marker, hides loading and reports an
                // unknown error to whichever callback was supplied.
                PlayerPrefs.DeleteKey("PendingPurchase");
                PlayerPrefs.Save();
                OverlayCanvas.setLoading(false);
                timerAfterFocus = 0;
                response?.Invoke(IAPError.Create(Localize.Get(EvvodexUnity.Models.ApiException.UnknownError.Message)), null);
                response2?.Invoke(IAPError.Create(Localize.Get(EvvodexUnity.Models.ApiException.UnknownError.Message)));
            });
            OverlayCanvas.instance.putDialogueOnLoading(dialog);
        }
    }

    void OnApplicationPause(bool isGamePause)
    {
        if (isGamePause) isPaused = true;
    }

    void OnApplicationFocus(bool isGameFocus)
    {
        if (isGameFocus && isPaused)
        {
            isPaused = false;
            // The watchdog restarts for the remaining seconds only when the pause interrupted a
            // wait and a purchase is still pending.
            if (timerAfterFocus > 0 && PlayerPrefs.HasKey("PendingPurchase"))
                handleTimeoutHelper(timerAfterFocus);
        }
    }
}
