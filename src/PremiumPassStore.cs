using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Billing;
using Newtonsoft.Json;

/// <summary>
/// The premium pass in the platform store: its localized price and its purchase. A paid
/// purchase only counts once the status server has verified it; until then the store holds
/// it pending, and <see cref="RetryPending"/> verifies it again.
/// </summary>
public static class PremiumPassStore
{
    private static string _productId;

    /// <summary>Raised when the price or the buying state changes.</summary>
    public static event Action Changed;

    /// <summary>The store's price for the player's region; null until the store has answered.</summary>
    public static string LocalizedPrice { get; private set; }

    public static bool IsBuying { get; private set; }

    public static async Task InitializeAsync(string productId)
    {
        _productId = productId;
        LocalizedPrice = await Store.GetLocalizedPriceAsync(productId);
        Changed?.Invoke();
    }

    /// <summary>Buys the pass; the message is what the player is told.</summary>
    public static async Task<(bool ok, string message)> BuyAsync()
    {
        IsBuying = true;
        Changed?.Invoke();
        try
        {
            Purchase purchase = await Store.PurchaseAsync(_productId);
            if (!purchase.Paid) return (false, purchase.Message);
            return await VerifyAsync(purchase)
                ? (true, L10n.Get("pass.buy.owned"))
                : (false, L10n.Get("pass.buy.unverified"));
        }
        finally
        {
            IsBuying = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Verifies again every purchase the store still holds pending.</summary>
    public static async void RetryPending()
    {
        foreach (Purchase purchase in Store.PendingPurchases) await VerifyAsync(purchase);
    }

    /// <summary>Has the status server verify the purchase, then confirms it to the store and fetches the status.</summary>
    private static async Task<bool> VerifyAsync(Purchase purchase)
    {
        try
        {
            string body = JsonConvert.SerializeObject(new { productId = purchase.ProductId, transactionId = purchase.TransactionId });
            using var reply = await MonthlyChallengeStatus.Http.PostAsync(MonthlyChallengeStatus.Endpoint("verify"),
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!reply.IsSuccessStatusCode) return false;
        }
        catch (Exception)
        {
            return false;
        }
        Store.Confirm(purchase.TransactionId);
        await MonthlyChallengeStatus.RefreshAsync();
        return true;
    }
}
