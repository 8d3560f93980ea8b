// Stand-in of the Myket in-app billing SDK (MyketPlugin): answers unpaid (no purchase ever succeeds) through a replaceable store.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MyketPlugin
{
    public class MyketPurchase
    {
        public string OrderId { get; set; }
        public string PackageName { get; set; }
        public string ProductId { get; set; }
        public long PurchaseTime { get; set; }
        public string DeveloperPayload { get; set; }
        public string PurchaseToken { get; set; }

        public override string ToString() =>
            $"<MyketPurchase> productId: {ProductId}, orderId: {OrderId}, purchaseToken: {PurchaseToken}, developerPayload: {DeveloperPayload}";
    }

    public class MyketSkuInfo
    {
        public string ProductId { get; set; }
        public string Title { get; set; }
        public string Price { get; set; }
        public string Description { get; set; }

        public override string ToString() => $"<MyketSkuInfo> productId: {ProductId}, title: {Title}, price: {Price}";
    }

    /// <summary>
    /// What answers the billing calls. Each method returns null on success or the error message;
    /// MyketIAB turns the answer into the matching IABEventManager event on the next frame.
    /// </summary>
    public interface IMyketStore
    {
        /// <summary>Connects to the billing service; null when billing is supported.</summary>
        string Connect(string publicKey);
        string Purchase(string productId, string developerPayload, out MyketPurchase purchase);
        string Consume(string productId, out MyketPurchase purchase);
    }

    /// <summary>The only store in the stand-in: billing connects, but nothing can be paid for.</summary>
    public sealed class UnpaidMyketStore : IMyketStore
    {
        public const string NoPayment = "Billing service unavailable on device.";

        public string Connect(string publicKey) => null;

        public string Purchase(string productId, string developerPayload, out MyketPurchase purchase)
        {
            purchase = null;
            return NoPayment;
        }

        public string Consume(string productId, out MyketPurchase purchase)
        {
            purchase = null;
            return "Item not owned: " + productId;
        }
    }

    public static class IABEventManager
    {
        public static event Action billingSupportedEvent;
        public static event Action<string> billingNotSupportedEvent;
        public static event Action<List<MyketPurchase>, List<MyketSkuInfo>> queryInventorySucceededEvent;
        public static event Action<string> queryInventoryFailedEvent;
        public static event Action<List<MyketSkuInfo>> querySkuDetailsSucceededEvent;
        public static event Action<string> querySkuDetailsFailedEvent;
        public static event Action<List<MyketPurchase>> queryPurchasesSucceededEvent;
        public static event Action<string> queryPurchasesFailedEvent;
        public static event Action<MyketPurchase> purchaseSucceededEvent;
        public static event Action<string> purchaseFailedEvent;
        public static event Action<MyketPurchase> consumePurchaseSucceededEvent;
        public static event Action<string> consumePurchaseFailedEvent;

        internal static void BillingSupported() => billingSupportedEvent?.Invoke();
        internal static void BillingNotSupported(string error) => billingNotSupportedEvent?.Invoke(error);
        internal static void PurchaseSucceeded(MyketPurchase p) => purchaseSucceededEvent?.Invoke(p);
        internal static void PurchaseFailed(string error) => purchaseFailedEvent?.Invoke(error);
        internal static void ConsumeSucceeded(MyketPurchase p) => consumePurchaseSucceededEvent?.Invoke(p);
        internal static void ConsumeFailed(string error) => consumePurchaseFailedEvent?.Invoke(error);
    }

    /// <summary>The billing calls; every answer comes as an IABEventManager event on the next frame.</summary>
    public static class MyketIAB
    {
        private static IMyketStore store = new UnpaidMyketStore();

        /// <summary>The store that answers the billing calls (the unpaid store unless replaced).</summary>
        public static IMyketStore Store
        {
            get => store;
            set => store = value ?? new UnpaidMyketStore();
        }

        public static void init(string publicKey)
        {
            string error = store.Connect(publicKey);
            Later(() => { if (error == null) IABEventManager.BillingSupported(); else IABEventManager.BillingNotSupported(error); });
        }

        public static void purchaseProduct(string productId, string developerPayload = "")
        {
            string error = store.Purchase(productId, developerPayload, out var purchase);
            Later(() => { if (error == null) IABEventManager.PurchaseSucceeded(purchase); else IABEventManager.PurchaseFailed(error); });
        }

        public static void consumeProduct(string productId)
        {
            string error = store.Consume(productId, out var purchase);
            Later(() => { if (error == null) IABEventManager.ConsumeSucceeded(purchase); else IABEventManager.ConsumeFailed(error); });
        }

        private static void Later(Action action) => SdkStandIns.SdkRunner.NextFrame(action);
    }
}
