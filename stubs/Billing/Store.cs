// Stand-in for the platform store (billing): prices from a small catalog; every purchase is answered unpaid
// unless a test's own call sets PayPurchases; a paid purchase stays pending until it is confirmed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Billing
{
    public sealed class Purchase
    {
        public string ProductId, TransactionId, Message;
        public bool Paid;
    }

    public static class Store
    {
        static readonly Dictionary<string, string> Catalog = new Dictionary<string, string> { ["premium_pass"] = "€4.99" };
        static readonly List<Purchase> Pending = new List<Purchase>();

        /// Only a test's own call sets this; nothing else pays.
        public static bool PayPurchases { get; set; }

        public static Purchase[] PendingPurchases => Pending.ToArray();

        public static async Task<string> GetLocalizedPriceAsync(string productId)
        {
            await Task.Yield();
            return productId != null && Catalog.TryGetValue(productId, out var price) ? price : null;
        }

        public static async Task<Purchase> PurchaseAsync(string productId)
        {
            await Task.Yield();
            var purchase = new Purchase { ProductId = productId };
            if (productId == null || !Catalog.ContainsKey(productId))
                purchase.Message = "This item is not for sale.";
            else if (!PayPurchases)
                purchase.Message = "The payment did not go through.";
            else
            {
                purchase.Paid = true;
                purchase.TransactionId = Guid.NewGuid().ToString("N");
                Pending.Add(purchase);
            }
            return purchase;
        }

        public static void Confirm(string transactionId) => Pending.RemoveAll(p => p.TransactionId == transactionId);
    }
}
