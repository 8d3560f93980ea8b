/*
 * Purchase module for the test market that always succeeds: purchases return a test-market receipt
 * for the requested sku, consumption reports true, and the price-tag map is empty.
 * Purchases.InitWithTestModule installs it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvvodexUnity.Models;

namespace EvvodexUnity.Internal
{
    public class TestPurchaseModule : IEvvodexPurchaseModule
    {
        public string Market => "test";

        public Task<bool> ConsumeItem(PurchaseReceipt receipt)
        {
            return Task.FromResult(true);
        }

        public Task<Dictionary<string, string>> GetPriceTags()
        {
            return Task.FromResult(new Dictionary<string, string>());
        }

        public Task<PurchaseReceipt> PurchaseItem(string sku)
        {
            return Task.FromResult(PurchaseReceipt.CreateForTestMarket(sku));
        }
    }
}
