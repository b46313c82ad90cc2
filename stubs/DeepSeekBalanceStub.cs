/*
 * Stand-in for the DeepSeek balance API (GET /user/balance) that DeepSeekUsageProvider reads. Each
 * account holds its wallets (currency, granted and topped-up amounts); the answer gives each wallet
 * with its total (granted + topped up) as decimal strings, and is_available is true while any wallet
 * holds money.
 */
using System.Globalization;

namespace WinIsland.Stubs;

public sealed record DeepSeekWallet(string Currency, decimal Granted, decimal ToppedUp);

public sealed class DeepSeekAccount : StubAccount
{
    public List<DeepSeekWallet> Wallets { get; init; } = [];
}

public sealed class DeepSeekBalanceStub() : KeyedApiStub<DeepSeekAccount>("/user/balance")
{
    protected override object Answer(DeepSeekAccount account) => new
    {
        is_available = account.Wallets.Any(w => w.Granted + w.ToppedUp > 0),
        balance_infos = account.Wallets.Select(w => new
        {
            currency = w.Currency,
            total_balance = Amount(w.Granted + w.ToppedUp),
            granted_balance = Amount(w.Granted),
            topped_up_balance = Amount(w.ToppedUp),
        }),
    };

    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
