/*
 * Answers what Haldor pays for one item, from the sell table of trading.yml in force; an id the
 * table does not list, or no table yet, gives the caller's fallback.
 */
namespace HaldorExpansion.Configuration
{
    internal static class SellPriceConfiguration
    {
        internal static int GetConfiguredHaldorSellPrice(string id, int fallback)
        {
            return TradingCatalog.Current != null && TradingCatalog.Current.Sell.TryGetValue(id, out TradeSetting setting)
                ? setting.Price
                : fallback;
        }
    }
}
