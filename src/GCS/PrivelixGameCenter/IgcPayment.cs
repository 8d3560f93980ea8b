/*
 * Calls the payment endpoints of the same service. Each body carries the stored userId and
 * loginToken from IgcAuthentication, so a sign-in must come before these calls. Requests go
 * through Utils.SendAsyncRequest on its shared host, not the auth instance. Replies are parsed
 * into Payment or a list of them, and Payment's paymentId is the value that VerifyPayment and
 * ConsumePayment take back.
 */
using System;
using GCS.Common;
using Newtonsoft.Json.Linq;
using UnityEngine;
using System.Collections.Generic;

namespace GCS.PrivelixGameCenter
{
    public class IgcPayment
    {
        const string baseUrl = "https://api.games.example/v1";

        public static void RequestPayment(string sku, Gateway gateway, Action<Error, Payment> onResult)
        {
            string httpMethod = "POST";
            string url = baseUrl + "/payment/request";
            JObject body = new JObject();
            body.Add("userId", IgcAuthentication.cachedUserId);
            body.Add("loginToken", IgcAuthentication.cachedLoginToken);
            // Sent as the lowercased enum name.
            body.Add("gateway", gateway.ToString().ToLowerInvariant());
            body.Add("appPackage", Application.identifier);
            body.Add("sku", sku);
            body.Add("callbackUrl", Application.identifier + "://igc-payment");

            Utils.SendAsyncRequest<Payment>(httpMethod, url, body, onResult);
        }

        public static void ConsumePayment(string paymentId, Action<Error> onResult)
        {
            string httpMethod = "POST";
            string url = baseUrl + "/payment/consume";
            JObject body = new JObject();
            body.Add("userId", IgcAuthentication.cachedUserId);
            body.Add("loginToken", IgcAuthentication.cachedLoginToken);
            body.Add("paymentId", paymentId);


            // The reply body is parsed as a string and then dropped; the caller only learns
            // whether an error occurred.
            Utils.SendAsyncRequest<string>(httpMethod, url, body, (err,res) =>
            {
                onResult(err);
            });
        }
        public static void GetPendingPayments(Action<Error,List<Payment>> onResult)
        {
            string httpMethod = "POST";
            string url = baseUrl + "/payment/get-pending-payments";
            JObject body = new JObject();
            body.Add("userId", IgcAuthentication.cachedUserId);
            body.Add("loginToken", IgcAuthentication.cachedLoginToken);
            // Sends the full app identifier, unlike the auth calls, which send only GameKey.
            body.Add("app", Application.identifier);


            Utils.SendAsyncRequest<List<Payment>>(httpMethod, url, body, onResult);

        }
        public static void VerifyPayment(string paymentId, Action<Error, Payment> onResult)
        {
            string httpMethod = "POST";
            string url = baseUrl + "/payment/verify";
            JObject body = new JObject();
            body.Add("userId", IgcAuthentication.cachedUserId);
            body.Add("loginToken", IgcAuthentication.cachedLoginToken);
            body.Add("paymentId", paymentId);

            Utils.SendAsyncRequest<Payment>(httpMethod, url, body, onResult);

        }

        public enum Gateway
        {
            ZarinPal,
        }

        public class Payment
        {
            public string paymentId;         // Unique ID of the payment
            public string paymentUrl;        // URL to open in the browser
            public string app;               // App id (package name)
            public string sku;               // SKU of the item
            public string token;             // Payment token must be passed to the game
            public PaymentStatus state;      // Payment State
        }

        public enum PaymentStatus
        {
            Valid,
            Invalid,
            Pending,
            Consumed,
        }
    }
}
