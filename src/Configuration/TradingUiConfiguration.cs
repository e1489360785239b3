/*
 * Binds the trading UI options in a ConfigFile and exposes them as checks plus a packed bit state.
 * Until Register runs, Enabled and HideItems read false and every category reads as shown.
 */
using BepInEx.Configuration;
using HaldorExpansion.Trading;
namespace HaldorExpansion.Configuration
{
    internal static class TradingUiConfiguration
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> hideItems;
        /// <summary>
        /// Indexed by the numeric ShopCategory value, and index 0 always counts as shown.
        /// </summary>
        private static readonly ConfigEntry<bool>[] categories = new ConfigEntry<bool>[6];
        internal static bool Enabled { get { return enabled != null && enabled.Value; } }
        internal static bool HideItems { get { return hideItems != null && hideItems.Value; } }
        /// <summary>
        /// Negative, out-of-range or unbound indexes also count as shown, so an unknown category is
        /// never hidden.
        /// </summary>
        internal static bool IsCategoryEnabled(ShopCategory category) { int index = (int)category; return index == 0 || index < 0 || index >= categories.Length || categories[index] == null || categories[index].Value; }
        /// <summary>
        /// Bit 0 is Enabled, bit 1 is HideItems, and category i sets bit i+1, since + binds before
        /// &lt;&lt;. With tabs enabled, hiding off and all five tabs shown: 1+4+8+16+32+64 = 125.
        /// </summary>
        internal static int State { get { int value = (Enabled ? 1 : 0) | (HideItems ? 2 : 0); for (int i = 1; i < categories.Length; i++) if (IsCategoryEnabled((ShopCategory)i)) value |= 1 << i + 1; return value; } }
        internal static void Register(ConfigFile config)
        {
            enabled = config.Bind("Trading UI", "Enable Haldor tabs", true, "Show category tabs in Haldor's shop. Disabling only changes the interface; category sales restrictions remain active. Показывать вкладки у Хальдора. Выключение меняет только интерфейс; запреты продажи категорий продолжают действовать.");
            hideItems = config.Bind("Trading UI", "Hide items from disabled tabs", false, "OFF: hiding a category tab leaves its items available in ALL. ON: hiding a tab also removes that category's items from Haldor's shop, including ALL. Re-enabling restores only items allowed by other trading settings and world progression, in their original order. Applies even when the tab interface is disabled. ВЫКЛ: скрывается только вкладка, её товары остаются во ВСЕ. ВКЛ: скрытие вкладки также убирает товары этой категории из магазина Хальдора, включая ВСЕ. Включение вкладки возвращает только товары, разрешённые остальными настройками и прогрессом мира, в прежнем порядке. Действует и при выключенном интерфейсе вкладок.");
            BindCategory(config, ShopCategory.Equipment, "Снаряжение / Equipment"); BindCategory(config, ShopCategory.Wood, "Древесина / Wood"); BindCategory(config, ShopCategory.Metals, "Руды и металлы / Ores and metals"); BindCategory(config, ShopCategory.Resources, "Ресурсы / Resources"); BindCategory(config, ShopCategory.Other, "Прочее / Other");
        }
        /// <summary>
        /// The key uses the enum's name, as in "Show Wood tab". Binding the same category twice
        /// replaces its slot.
        /// </summary>
        private static void BindCategory(ConfigFile config, ShopCategory category, string label) { categories[(int)category] = config.Bind("Trading UI", "Show " + category + " tab", true, label + ". Show this tab. Its position in the category order is preserved. Items remain in ALL unless 'Hide items from disabled tabs' is enabled. Показывать вкладку. Её место в порядке категорий сохраняется. Товары остаются во ВСЕ, если не включено 'Hide items from disabled tabs' (убирать товары отключённых вкладок)."); }
    }
    internal static class ConfigKey
    {
        /// <summary>
        /// Whitespace or null input becomes "Item". Otherwise it drops =, backslash, double quote
        /// and apostrophe, turns newlines and tabs into spaces and square brackets into
        /// parentheses, then trims, so the result can serve as a BepInEx section or key name.
        /// </summary>
        internal static string SanitizeConfigKey(string value) { return string.IsNullOrWhiteSpace(value) ? "Item" : value.Replace("=", string.Empty).Replace("\n", " ").Replace("\r", " ").Replace("\t", " ").Replace("\\", string.Empty).Replace("\"", string.Empty).Replace("'", string.Empty).Replace("[", "(").Replace("]", ")").Trim(); }
    }
}
