/*
 * The built-in trading catalog: what Haldor sells and what he pays before trading.yml says
 * otherwise. Register binds each entry's default price (and, for the shop, its required global
 * key) into the TradeEntries file under the entry's category, where legacy values are imported,
 * and hands the entries to TradingCatalog. It runs in the start between Open and Finish.
 */
using BepInEx.Configuration;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Trading;

namespace HaldorExpansion.Configuration
{
    internal static class TradingDefaults
    {
        private const string Materials = "Shop Progression - Materials", Custom = "Shop Progression - Custom Items", Idols = "Shop Progression - Idols";

        /// <summary>Shop entries: prefab id, legacy label, category, price for the stack, required global key.</summary>
        private static readonly (string id, string label, string category, int price, string key)[] Shop =
        {
            ("Copper", "Copper", Materials, 300, "defeated_eikthyr"), ("Tin", "Tin", Materials, 200, "defeated_eikthyr"),
            ("Iron", "Iron", Materials, 600, "defeated_gdking"), ("Silver", "Silver", Materials, 800, "defeated_bonemass"),
            ("Feathers", "Feathers", Materials, 300, "defeated_dragon"), ("Gold", "Gold", Materials, 1000, "defeated_dragon"),
            ("Sap", "Sap", Materials, 600, "defeated_goblinking"), ("Eitr", "Eitr", Materials, 900, "defeated_goblinking"),
            ("Softtissue", "Softtissue", Materials, 700, "defeated_goblinking"), ("FlametalNew", "Flametal", Materials, 1500, "defeated_queen"),
            ("BrisingamenRing", ItemNames.BrisingamenEn, Custom, 3000, "defeated_dragon"), ("NornThread", ItemNames.NornThreadEn, Custom, 1500, "defeated_bonemass"),
            ("CapeFracturedBreath", "Fractured Breath Cape", Custom, 2000, "defeated_bonemass"), ("CapeWoundedBeast", ItemNames.WoundedBeastEn, Custom, 2000, "defeated_gdking"),
            ("CapePeltOfHelheim", ItemNames.PeltOfHelheimEn, Custom, 2500, "defeated_goblinking"), (BerserkerIds.CloakPrefab, ItemNames.BerserkerCloakEn, Custom, BerserkerCloakItemRegistration.Price, "defeated_bonemass"),
            (BerserkerIds.HelmetPrefab, ItemNames.BerserkerHelmetEn, Custom, BerserkerHelmetItemRegistration.Price, "defeated_bonemass"), ("ArmorDelayedDoomChest", ItemNames.SilentReckoningEn, Custom, 3000, "defeated_dragon"),
            ("ArmorPitKingChest", ItemNames.PitKingEn, Custom, 3000, "defeated_dragon"), (BerserkerIds.AxePrefab, ItemNames.BerserkerGreataxeEn, Custom, BerserkerItemRegistration.Price, "defeated_bonemass"),
            ("Bone_crushers", "Grit Cestus", Custom, 2500, "defeated_gdking"), ("CrossbowSilentHunt", ItemNames.ShadowHuntEn, Custom, 3000, "defeated_goblinking"),
            ("BowHelOath", "Hel Oath", Custom, 3000, "defeated_goblinking"),
        };

        /// <summary>Sell entries: prefab id, label, category, what Haldor pays for one.</summary>
        private static readonly (string id, string label, string category, int price)[] Sell =
        {
            ("TrophyDeer", "Deer trophy", "Trophies", 10), ("TrophyBoar", "Boar trophy", "Trophies", 10), ("TrophyNeck", "Neck trophy", "Trophies", 10),
            ("TrophyGreydwarf", "Greydwarf trophy", "Trophies", 20), ("TrophySkeleton", "Skeleton trophy", "Trophies", 25), ("TrophyTroll", "Troll trophy", "Trophies", 60),
            ("TrophyDraugr", "Draugr trophy", "Trophies", 40), ("TrophyWolf", "Wolf trophy", "Trophies", 50), ("TrophyGoblin", "Fuling trophy", "Trophies", 60),
            ("TrophySeeker", "Seeker trophy", "Trophies", 80), ("TrophyCharredMelee", "Charred Warrior trophy", "Trophies", 100),
        };

        internal static void Register(ConfigFile entries)
        {
            TradingCatalog.Clear();
            foreach (var (id, label, category, price, key) in Shop)
                TradingCatalog.Shop(id, label, category, entries.Bind(category, id + " Price", price, label), entries.Bind(category, id + " Required Key", key, label));
            foreach (HaldorIdolCatalog.Entry idol in HaldorIdolCatalog.Items)
            {
                bool adamantine = idol.Id == HaldorIdolCatalog.AdamantineId;
                TradingCatalog.Shop(idol.Id, idol.DisplayLabel, Idols, entries.Bind(Idols, idol.Id + " Price", adamantine ? HaldorIdolCatalog.AdamantineBuyPrice : HaldorIdolCatalog.BuyPrice, idol.DisplayLabel), entries.Bind(Idols, idol.Id + " Required Key", "", idol.DisplayLabel));
                TradingCatalog.Sell(idol.Id, idol.DisplayLabel, "Idols", entries.Bind("Sell - Idols", idol.Id + " Price", adamantine ? HaldorIdolCatalog.AdamantineSellPrice : HaldorIdolCatalog.SellPrice, idol.DisplayLabel));
            }
            foreach (var (id, label, category, price) in Sell)
                TradingCatalog.Sell(id, label, category, entries.Bind("Sell - " + category, id + " Price", price, label));
        }
    }
}
