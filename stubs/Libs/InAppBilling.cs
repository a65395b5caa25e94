// Stands in for Plugin.InAppBilling: there is no store here, so it answers unpaid (no product details, no purchases, a purchase
// refused as billing unavailable); only a test's own call to CrossInAppBilling.SetPurchased marks a product bought, for that process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase }
    public enum PurchaseState { Purchased }
    public enum PurchaseError { AppStoreUnavailable, ServiceUnavailable, BillingUnavailable, PaymentInvalid, PaymentNotAllowed }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public PurchaseState State { get; set; }
        public bool? IsAcknowledged { get; set; }
        public string TransactionIdentifier { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString()) { PurchaseError = error; }
        public PurchaseError PurchaseError { get; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
        Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
    }

    public static class CrossInAppBilling
    {
        static readonly LocalBilling current = new LocalBilling();
        public static IInAppBilling Current => current;

        /// <summary>For tests only: marks the product bought in this process (not yet acknowledged), as the store would after a payment.</summary>
        public static void SetPurchased(string productId)
        {
            lock (current.Purchases)
                current.Purchases.Add(new InAppBillingPurchase { Id = "LOCAL." + Guid.NewGuid().ToString("N"), ProductId = productId, State = PurchaseState.Purchased, IsAcknowledged = false, TransactionIdentifier = Guid.NewGuid().ToString("N") });
        }

        class LocalBilling : IInAppBilling
        {
            internal readonly List<InAppBillingPurchase> Purchases = new List<InAppBillingPurchase>();

            /// <summary>
            /// Reports a connection at once and holds nothing to close, where the plugin connects
            /// to the store's billing service and can answer false.
            /// </summary>
            public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);
            public Task DisconnectAsync() => Task.CompletedTask;
            // No store catalogue here: no product details.
            public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) => Task.FromResult(Enumerable.Empty<InAppBillingProduct>());
            public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
            {
                lock (Purchases) return Task.FromResult<IEnumerable<InAppBillingPurchase>>(Purchases.ToList());
            }
            // Nobody can pay here: billing is unavailable, unless a test marked the product bought.
            public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
            {
                lock (Purchases) return Task.FromResult(Purchases.FirstOrDefault(p => p.ProductId == productId) ?? throw new InAppBillingPurchaseException(PurchaseError.BillingUnavailable));
            }
            public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
            {
                lock (Purchases)
                    return Task.FromResult<IEnumerable<(string, bool)>>(transactionIdentifier.Select(t =>
                    {
                        var p = Purchases.FirstOrDefault(x => x.TransactionIdentifier == t);
                        if (p != null) p.IsAcknowledged = true;
                        return (t, p != null);
                    }).ToList());
            }
        }
    }
}
