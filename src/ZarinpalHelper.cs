/*
 * Wraps the backend payment endpoints. Each static method posts the signed-in user's id and login
 * token plus its own fields, awaits the response, and reports either the parsed result or the
 * ApiException through the callback. The methods are async void, so callers cannot await them and
 * learn the outcome only from the callback. Exceptions other than ApiException are not caught
 * here.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

using EvvodexUnity;
using EvvodexUnity.Models;

public class ZarinpalHelper
{
    private static EvvodexClient Client => EvvodexClient.Instance;

    public enum Gateway
    {
        ZarinPal
    }

    public enum PaymentStatus
    {
        Valid,
        Invalid,
        Pending,
        Consumed
    }

    /// <summary>
    /// Filled from the response JSON. ZarinpalIAPHandler delivers a Valid payment directly and
    /// treats Pending as waiting on the payment page.
    /// </summary>
    public class Payment
    {
        public string paymentId;
        public string paymentUrl;

        public string app;
        public string sku;
        public string token;

        public PaymentStatus state;
    }

    public static async void RequestPayment(string sku, Gateway gateway, Action<ApiException, Payment> onResult)
    {
        try
        {
            // The enum name is lowercased, so ZarinPal is sent as "zarinpal". The callback URL is
            // the app identifier used as a scheme, followed by ://callback.
            var data = await Client.gameCenter.CallApiPost<Payment>("/v1/payment/request", new JObject{
                { "userId", Client.Authentication.UserId },
                { "loginToken", Client.Authentication.LoginToken },
                { "gateway", gateway.ToString().ToLowerInvariant() },
                { "appPackage", Application.identifier },
                { "sku", sku },
                { "callbackUrl", Application.identifier + "://callback" }
            });
            onResult(null, data);
        }
        catch (ApiException err)
        {
            onResult(err, null);
        }
    }

    public static async void ConsumePayment(string paymentId, Action<ApiException> onResult)
    {
        try
        {
            // The response body is read but unused; success means only that no ApiException was
            // thrown.
            var data = await Client.gameCenter.CallApiPost<JToken>("/v1/payment/consume", new JObject{
                { "userId", Client.Authentication.UserId },
                { "loginToken", Client.Authentication.LoginToken },
                { "paymentId", paymentId },
            });
            onResult(null);
        }
        catch (ApiException err)
        {
            onResult(err);
        }
    }

    public static async void GetPendingPayments(Action<ApiException, List<Payment>> onResult)
    {
        try
        {
            // Scoped to this app's identifier; the returned list reaches the callback as is.
            var data = await Client.gameCenter.CallApiPost<List<Payment>>("/v1/payment/get-pending-payments", new JObject{
                { "userId", Client.Authentication.UserId },
                { "loginToken", Client.Authentication.LoginToken },
                { "app", Application.identifier }
            });
            onResult(null, data);
        }
        catch (ApiException err)
        {
            onResult(err, null);
        }
    }

    public static async void VerifyPayment(string paymentId, Action<ApiException, Payment> onResult)
    {
        try
        {
            var data = await Client.gameCenter.CallApiPost<Payment>("/v1/payment/verify", new JObject{
                { "userId", Client.Authentication.UserId },
                { "loginToken", Client.Authentication.LoginToken },
                { "paymentId", paymentId },
            });
            onResult(null, data);
        }
        catch (ApiException err)
        {
            onResult(err, null);
        }
    }
}
