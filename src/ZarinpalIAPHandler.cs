/*
 * Purchasing through a web payment page driven by the backend calls in ZarinpalHelper. A purchase
 * first looks for a Valid payment for the sku and returns it. Otherwise it reopens a Pending
 * payment page or requests a new one, opens it in the browser and parks a verification step in
 * pendingAction. When the app resumes, OnApplicationPause runs that step once, which verifies the
 * payment and reports the result. Consuming marks the payment consumed on the server by its id.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

public class ZarinpalIAPHandler : IAPHandler
{
    /// <summary>
    /// A single slot: a second purchase started before resuming replaces the first one's
    /// verification.
    /// </summary>
    private Action pendingAction;

    protected override void init()
    {
        base.init();
        IsToman = true;
        Market = "igcwebmarket";
    }

    //启动 Zarinpal 支付
    public override void PurchaseItem(string sku, JObject metaData, Action<IAPError, PurchaseResponse> onResult)
    {
        if (sku.Contains("gift")) {
            PurchaseResponse p1=new PurchaseResponse();
            p1.market = "gift";
            p1.token = "yourewelcome";
            
            onResult.Invoke(null, p1);
            return;   

        }
        ZarinpalHelper.GetPendingPayments((err0, payments) =>
        {
            if (err0 != null)
            {
                onResult(IAPError.Create(err0.ToString()), null);
                return;
            }
            // A Valid payment for this sku is returned without opening a page, so a payment
            // completed earlier but never consumed is delivered now.
            var candidate = payments.Find(x => x.state == ZarinpalHelper.PaymentStatus.Valid && x.sku == sku);
            if (candidate != null)
            {
                onResult(null, new PurchaseResponse()
                {
                    market = Market,
                    meta = new JObject()
                    {
                        { "innerToken", candidate.token},
                        { "paymentId", candidate.paymentId }
                    },
                    token = candidate.paymentId
                });
                return;
            }

            candidate = payments.Find(x => x.state == ZarinpalHelper.PaymentStatus.Pending && x.sku == sku);

            Action action = () =>
            {
                ZarinpalHelper.VerifyPayment(candidate.paymentId, (err2, payment) =>
                {
                    if (err2 != null)
                    {
                        onResult(IAPError.Create(err2.ToString()), null);
                        return;
                    }
                    // Any state other than Pending, Invalid and Consumed counts as success.
                    if (payment.state == ZarinpalHelper.PaymentStatus.Pending)
                    {
                        onResult(IAPError.Create(Localize.Get("Payment incomplete, please close the payment page and start a new purchase.")), null);
                        return;
                    }
                    if (payment.state == ZarinpalHelper.PaymentStatus.Invalid)
                    {
                        onResult(IAPError.Create(Localize.Get("Payment Failed")), null);
                        return;
                    }
                    if (payment.state == ZarinpalHelper.PaymentStatus.Consumed)
                    {
                        onResult(IAPError.Create(Localize.Get("Invalid Transaction")), null);
                        return;
                    }
                    // Both token and meta's paymentId carry the payment id, and ConsumeItem reads
                    // it back from meta.
                    onResult(null, new PurchaseResponse()
                    {
                        market = Market,
                        meta = new JObject()
                        {
                            { "innerToken", payment.token},
                            { "paymentId", payment.paymentId }
                        },
                        token = payment.paymentId
                    });
                });
            };

            if (candidate != null)
            {
                pendingAction = action;
                Debug.Log("Openning " + candidate.paymentUrl);
                Application.OpenURL(candidate.paymentUrl);
            }
            else
            {
                ZarinpalHelper.RequestPayment(sku, ZarinpalHelper.Gateway.ZarinPal, (err1, res) =>
                {
                    {
                        if (err1 != null)
                        {
                            onResult(IAPError.Create(err1.ToString()), null);
                            return;
                        }
                        // The parked action reads candidate when it runs, so assigning here makes
                        // the later verification use the new payment's id.
                        candidate = res;
                        pendingAction = action;
                        Debug.Log("Openning " + res.paymentUrl);
                        Application.OpenURL(res.paymentUrl);
                    }
                });
            }
        });          
    }
    
    public override void ConsumeItem(string sku, PurchaseResponse purchase, Action<IAPError> onResult)
    {
        // Without meta there is nothing to consume, and onResult is never called.
        if (purchase.meta == null) return;
        ZarinpalHelper.ConsumePayment((string)purchase.meta["paymentId"], (err) =>
        {
            if (err != null)
            {
                onResult(IAPError.Create(err.ToString() ?? ""));
            }
            else
            {
                onResult(null);
            }
        });
        // The watchdog starts without callbacks, so its No choice hides loading but does not
        // report to onResult.
        handleTimeoutHelper(20);
    }

    private void OnApplicationPause(bool pause)
    {
        // Runs only when resuming with a verification parked. Clearing it afterwards stops later
        // resumes from verifying again.
        if(!pause && pendingAction != null)
        {
            pendingAction();
            pendingAction = null;
        }
    }
}
