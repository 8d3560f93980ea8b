/*
 * Routes purchases and consumption to a swappable IEvvodexPurchaseModule and verifies receipts
 * with the server. A new instance uses FakeModule until InitWithCustomModule or InitWithTestModule
 * replaces it. FakeModule returns invalid fake receipts and reports every consume as failed.
 * VerifyAsync goes straight to the API and never involves the module.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Threading.Tasks;
using EvvodexUnity.Models;
using UnityEngine.Networking;

namespace EvvodexUnity.Internal
{
    public class Purchases
    {
        public struct VerificationResult
        {
            public bool consumed;
        }

        private EvvodexClient client;
        private IEvvodexPurchaseModule module;

        public Purchases(EvvodexClient client)
        {
            this.client = client;
            // Default until a custom or test module is installed.
            module = new FakeModule();
        }

        public void InitWithCustomModule(IEvvodexPurchaseModule module)
        {
            this.module = module;
        }

        public void InitWithTestModule()
        {
            InitWithCustomModule(new TestPurchaseModule());
        }

        public Task<PurchaseReceipt> PurchaseItem(string sku)
        {
            return module.PurchaseItem(sku);
        }

        public Task<bool> ConsumeItem(PurchaseReceipt receipt)
        {
            return module.ConsumeItem(receipt);
        }

        public Task<VerificationResult> VerifyAsync(PurchaseReceipt receipt)
        {
            // The receipt is posted as is, and the result carries only the consumed flag.
            return client.ApiPostAsync<VerificationResult>("/api/general/purchases/verify", receipt);
        }

        public class FakeModule : IEvvodexPurchaseModule
        {
            public string Market => "fake-market";

            public Task<bool> ConsumeItem(PurchaseReceipt receipt)
            {
                return Task.FromResult(false);
            }

            public Task<Dictionary<string, string>> GetPriceTags()
            {
                return Task.FromResult(new Dictionary<string, string>());
            }

            public Task<PurchaseReceipt> PurchaseItem(string sku)
            {
                return Task.FromResult(PurchaseReceipt.CreateInvalidFakeReceipt());
            }
        }
    }
}
