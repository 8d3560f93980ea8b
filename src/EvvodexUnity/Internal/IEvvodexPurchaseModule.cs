using System.Collections.Generic;
using System.Threading.Tasks;
using EvvodexUnity.Models;

namespace EvvodexUnity.Internal
{
    /// <summary>
    /// A market's billing, as Purchases uses it
    /// </summary>
    public interface IEvvodexPurchaseModule
    {
        string Market { get; }
        Task<PurchaseReceipt> PurchaseItem(string sku);
        Task<bool> ConsumeItem(PurchaseReceipt receipt);
        Task<Dictionary<string, string>> GetPriceTags();
    }
}
