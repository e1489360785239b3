/*
 * Drives the plug-in inside the host's simulated world. Helpers edit trading.yml,
 * custom-trading.yml and general.cfg in the plug-in's config folder, then advance the engine loop
 * long enough for the change to be applied. The tests then read Haldor's TradeItem rows, the open
 * store's rows and the log to check the effect. Together they cover stocking order and overrides,
 * selling, repeat-safe item registration, live reload of an open store, custom offers and their
 * switch, sell-price scoping and file errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HaldorExpansion.Configuration;
using HaldorExpansion.Features.Brisingamen;
using HaldorExpansion.Presentation;
using HaldorExpansion.Trading;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    /// <summary>Haldor's stock and sell prices (trading.yml), registration, and custom trading (custom-trading.yml).</summary>
    public class TradingTests
    {
        /// <summary>
        /// This is the plug-in's own folder under the host config folder, and every file helper
        /// reads and writes there.
        /// </summary>
        private static string Folder => Path.Combine(Host.ConfigFolder, "valrator-HaldorExpansion");
        private static Inventory Bag => Player.m_localPlayer.GetInventory();
        private static StoreGui Store => StoreGui.instance;
        private static Trader Haldor => StandInWorld.Haldor;
        /// <summary>
        /// Counts coins by their shared name token, so every coin stack in the bag is summed.
        /// </summary>
        private static int Coins => Bag.CountItems("$item_coins");

        /// <summary>Lets the game run long enough for the plug-in to read a changed file twice and apply it.</summary>
        private static void Poll(float seconds = 7f) => EngineLoop.RunSeconds(seconds, 0.25f);

        /// <summary>
        /// Applies each (group, id, field, value) edit to the current trading.yml text in turn. It
        /// then writes the file once and polls, so the change is applied before returning.
        /// </summary>
        private static void EditTrading(params (string group, string id, string field, string value)[] edits)
        {
            var path = Path.Combine(Folder, "trading.yml");
            var text = File.ReadAllText(path);
            foreach (var (group, id, field, value) in edits) text = TradingYamlEditor.Replace(text, group, id, field, value);
            File.WriteAllText(path, text);
            Poll();
        }

        /// <summary>
        /// Replaces custom-trading.yml wholesale, then polls.
        /// </summary>
        private static void WriteCustomTrading(string text)
        {
            File.WriteAllText(Path.Combine(Folder, "custom-trading.yml"), text);
            Poll();
        }

        /// <summary>
        /// Rewrites the value on every general.cfg line that starts with the key followed by " = ",
        /// keeping the key itself. The key goes into the pattern unescaped, so it must contain no
        /// regex metacharacters.
        /// </summary>
        private static void SetGeneral(string key, string value)
        {
            var path = Path.Combine(Folder, "general.cfg");
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "(?m)^(" + key + " = ).*$", "${1}" + value));
            Poll();
        }

        /// <summary>
        /// Returns Haldor's row for a prefab, or null when it is absent. SingleOrDefault throws if
        /// the prefab appears twice, so the lookup also guards against duplicate rows.
        /// </summary>
        private static Trader.TradeItem Row(string prefab) => Haldor.m_items.SingleOrDefault(i => i.m_prefab.name == prefab);

        /// <summary>The rows the open store shows, as (name, price) written in each.</summary>
        private static List<(string, string)> Listed() =>
            ((List<GameObject>)AccessTools.Field(typeof(StoreGui), "m_itemList").GetValue(Store))
            .Select(r => (r.transform.Find("name").GetComponent<TMP_Text>().text, r.transform.Find("price").GetComponent<TMP_Text>().text)).ToList();

        /// <summary>
        /// Runs act and returns the text of every warning logged meanwhile, from any source. The
        /// handler is removed in finally even if act throws.
        /// </summary>
        private static List<string> Warnings(Action act)
        {
            var written = new List<string>();
            void Record(ManualLogSource source, LogLevel level, object data) { if (level == LogLevel.Warning) written.Add(data.ToString()); }
            ManualLogSource.LogWritten += Record;
            try { act(); } finally { ManualLogSource.LogWritten -= Record; }
            return written;
        }

        [Fact]
        public void HaldorStocksTradingYmlShopAndExpansionItemsInCatalogOrderAndBuyingPays()
        {
            Host.Start();
            // This row is present before the plug-in runs, and the expected order shows it is kept
            // at the front.
            var axe = new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>(), m_price = 80 };
            Haldor.m_items.Add(axe);
            // This is a second trader, not Haldor, and opening it must leave its stock empty.
            var hildir = new GameObject("Hildir").AddComponent<Trader>();
            // Iron's required key is set to an empty quoted string, so it is sold without any boss
            // key. Copper is disabled, so it is missing from the expected list.
            EditTrading(("shop", "Iron", "price", "5"), ("shop", "Iron", "stack", "10"), ("shop", "Iron", "requiredGlobalKey", "\"\""), ("shop", "Copper", "enabled", "false"));
            hildir.Interact(Player.m_localPlayer, false, false);
            Assert.Empty(hildir.m_items);
            Store.Hide();

            // The key unlocks rows such as Tin. Rows like BowHelOath, whose defeated_goblinking
            // key is not set, do not appear in Listed.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            StandInWorld.OpenHaldorStore();
            string[] expected = { "AxeBronze", "Tin", "Iron", "Silver", "Feathers", "Gold", "Sap", "Eitr", "Softtissue", "FlametalNew",
                "BrisingamenRing", "NornThread", "CapeFracturedBreath", "CapeWoundedBeast", "CapePeltOfHelheim", "valrator_he_berserker_cloak",
                "valrator_he_berserker_helmet", "ArmorDelayedDoomChest", "ArmorPitKingChest", "valrator_he_berserker_axe", "Bone_crushers",
                "CrossbowSilentHunt", "BowHelOath", "Upgrader0Weapon", "valrator_he_idol", "valrator_he_adamantine_idol" };
            Assert.Equal(expected, Haldor.m_items.Select(i => i.m_prefab.name));
            var iron = Row("Iron");
            Assert.Equal((5, 10, ""), (iron.m_price, iron.m_stack, iron.m_requiredGlobalKey));
            Assert.Equal((200, 30, "defeated_eikthyr"), (Row("Tin").m_price, Row("Tin").m_stack, Row("Tin").m_requiredGlobalKey));
            Assert.Equal((3000, 1, "defeated_goblinking"), (Row("BowHelOath").m_price, Row("BowHelOath").m_stack, Row("BowHelOath").m_requiredGlobalKey));
            // A stack size above one adds an xN suffix to the name. The idols show display names,
            // while game items show their tokens in brackets.
            Assert.Equal(new[] { ("[item_axebronze]", "80"), ("[item_tin] x30", "200"), ("[item_iron] x10", "5"), ("[item_upgrader0weapon]", "1000"), ("Haldor Idol", "1000"), ("Haldor's Adamantine Idol", "4000") }, Listed());

            // Reopening must neither reorder nor rebuild the rows, so Iron is still the same
            // TradeItem object.
            Store.Hide();
            StandInWorld.OpenHaldorStore();
            Assert.Equal(expected, Haldor.m_items.Select(i => i.m_prefab.name));
            Assert.Same(iron, Row("Iron"));

            Bag.AddItem("Coins", 100, 1, 0, 0L, "");
            // Index 2 is Iron, the third listed row. Buying it costs 5 coins from 100 and gives
            // its stack of 10.
            Store.SelectItem(2, false);
            EngineLoop.Frame();
            Store.m_buyButton.Press();
            Assert.Equal(95, Coins);
            Assert.Equal(10, Bag.CountItems("$item_iron"));
        }

        [Fact]
        public void SellTableSetsWhatHaldorPays()
        {
            Host.Start();
            // Setting a sell price of 0 means Haldor does not buy that item.
            EditTrading(("sell", "TrophyDeer", "price", "25"), ("sell", "TrophyBoar", "price", "0"));
            var deer = Bag.AddItem("TrophyDeer", 3, 1, 0, 0L, "");
            var boar = Bag.AddItem("TrophyBoar", 2, 1, 0, 0L, "");
            StandInWorld.OpenHaldorStore();
            EngineLoop.Frame();
            // All three deer sell for 3x25=75. Afterwards only the zero-priced boar remains, and
            // the sell button is disabled.
            Store.m_sellButton.Press();
            Assert.Equal(75, Coins);
            Assert.False(Bag.ContainsItem(deer));
            EngineLoop.Frame();
            Assert.False(Store.m_sellButton.interactable);
            Assert.True(Bag.ContainsItem(boar));
        }

        [Fact]
        public void RegistrationRunsOnceHoweverOftenTheDatabaseAwakes()
        {
            Host.Start();
            var db = ObjectDB.instance;
            // A recipe that uses an upgrader as a resource is added before registration runs
            // again.
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_AxeBronze";
            recipe.m_item = db.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab("Upgrader0Weapon").GetComponent<ItemDrop>(), m_upgraderResource = true } };
            db.m_recipes.Add(recipe);
            var ring = BrisingamenItemRegistration.RingItemDrop;
            // Swaps the stored ring drop for another item. Awake must set it back to the instance
            // it held before.
            BrisingamenItemRegistration.RingItemDrop = db.GetItemPrefab("BeltStrength").GetComponent<ItemDrop>();

            db.Awake();
            Assert.Same(ring, BrisingamenItemRegistration.RingItemDrop);
            var items = db.m_items.Select(i => i.name).ToList();
            var recipes = db.m_recipes.Select(r => r.name).ToList();
            var effects = db.m_StatusEffects.Select(e => e.name).ToList();
            // Repeated Awake calls, a ZNetScene awake and copying the database onto itself must
            // add nothing. Item, recipe and effect names, and their order, must match the first
            // snapshot.
            db.Awake();
            ZNetScene.instance.Awake();
            db.CopyOtherDB(db);

            Assert.Equal(items, db.m_items.Select(i => i.name));
            Assert.Equal(recipes, db.m_recipes.Select(r => r.name));
            Assert.Equal(effects, db.m_StatusEffects.Select(e => e.name));
            // No item name appears twice.
            Assert.Equal(items.Distinct(), items);
            Assert.Contains("valrator_he_idol", items);
            Assert.Contains("recipe_CrossbowSilentHunt", recipes);
            Assert.Contains("SE_HelOathTouch", effects);
        }

        [Fact]
        public void EditingTradingYmlRefreshesTheOpenStore()
        {
            Host.Start();
            StandInWorld.OpenHaldorStore();
            Assert.Equal(("[item_upgrader0weapon]", "1000"), Listed()[0]);
            // The store stays open through the reload and shows the new price in the same row.
            EditTrading(("shop", "Upgrader0Weapon", "price", "7"));
            Assert.True(StoreGui.IsVisible());
            Assert.Equal(("[item_upgrader0weapon]", "7"), Listed()[0]);
        }

        [Fact]
        public void CustomOffersJoinHaldorsStoreUntilSwitchedOff()
        {
            Host.Start();
            // Resin asks for 99 but its row gets a stack of 50. Iron is a built-in item and
            // NoSuchItem has no prefab, and each of these gives one warning and no row.
            WriteCustomTrading("sells:\n  Resin:\n    price: 50\n    amount: 99\n    requiredGlobalKey: \"defeated_eikthyr\"\n  Iron:\n    price: 1\n  NoSuchItem:\n    price: 1\n");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            var warnings = Warnings(StandInWorld.OpenHaldorStore);
            var resin = Row("Resin");
            // The tooltip comes from the item's description token.
            Assert.Equal((50, 50, "defeated_eikthyr", "$item_resin_description"), (resin.m_price, resin.m_stack, resin.m_requiredGlobalKey, resin.m_tooltip));
            Assert.Contains(("[item_resin] x50", "50"), Listed());
            Assert.Equal(2, warnings.Count);
            Assert.Contains(warnings, w => w.Contains("built-in item: Iron"));
            Assert.Contains(warnings, w => w.Contains("Prefab not found; custom shop entry skipped: NoSuchItem"));

            // Custom rows are removed when the store hides. Reopening adds the same Resin object
            // back without warning again.
            Store.Hide();
            Assert.Null(Row("Resin"));
            Assert.Empty(Warnings(StandInWorld.OpenHaldorStore));
            Assert.Same(resin, Row("Resin"));

            // Switching custom trading off removes the row at once. Switching it on again lists
            // the row in the still-open store.
            SetGeneral("Enable Custom Trading", "false");
            Assert.Null(Row("Resin"));
            SetGeneral("Enable Custom Trading", "true");
            Assert.Contains(("[item_resin] x50", "50"), Listed());
        }

        [Fact]
        public void CustomSellPricePaysForTheStackAndLeavesTheItemAsItWas()
        {
            Host.Start();
            WriteCustomTrading("buys:\n  Wood:\n    price: 2\n");
            var wood = Bag.AddItem("Wood", 10, 1, 0, 0L, "");
            var shared = wood.m_shared;
            StandInWorld.OpenHaldorStore();
            EngineLoop.Frame();
            Store.m_sellButton.Press();
            // 10 wood at 2 each pays 20. The item keeps the same shared data with its value still
            // 0, so the custom price applies only during the sale.
            Assert.Equal(20, Coins);
            Assert.Same(shared, wood.m_shared);
            Assert.Equal(0, shared.m_value);
        }

        [Fact]
        public void SellScopeRestoresWhenSellingThrowsAndAnOverflowingPriceSellsForNothing()
        {
            Host.Start();
            // 2 Resin at 2,000,000,000 each comes to 4,000,000,000, beyond int.MaxValue.
            WriteCustomTrading("buys:\n  Wood:\n    price: 2\n  Resin:\n    price: 2000000000\n");
            Bag.AddItem("Resin", 2, 1, 0, 0L, "");
            StandInWorld.OpenHaldorStore();
            // Over five frames the overflow is warned about exactly once, and Resin cannot be
            // sold.
            var warnings = Warnings(() => EngineLoop.Run(5));
            Assert.Single(warnings, w => w.Contains("overflows int for Resin"));
            Assert.False(Store.m_sellButton.interactable);

            var wood = Bag.AddItem("Wood", 10, 1, 0, 0L, "");
            var shared = wood.m_shared;
            // Removing the coin prefab makes SellItem throw. The item's shared data must still be
            // the original afterwards.
            Store.m_coinPrefab = null;
            Assert.Throws<NullReferenceException>(Store.SellItem);
            Assert.Same(shared, wood.m_shared);
        }

        [Fact]
        public void EditedCustomTradingAppliesAfterThePollAndABadFileKeepsTheLastOffers()
        {
            Host.Start();
            StandInWorld.OpenHaldorStore();
            File.WriteAllText(Path.Combine(Folder, "custom-trading.yml"), "sells:\n  Resin:\n    price: 50\n");
            // Two seconds is too short for the change to apply, so nothing has changed yet. After
            // five more seconds the offer appears.
            Poll(2f);
            Assert.Null(Row("Resin"));
            Poll(5f);
            Assert.Contains(("[item_resin]", "50"), Listed());

            var warnings = Warnings(() => WriteCustomTrading("sells:\n\tResin:\n"));
            Assert.Single(warnings, w => w.Contains("custom-trading.yml line 2") && w.Contains("Last valid custom trading retained."));
            Store.Hide();
            StandInWorld.OpenHaldorStore();
            Assert.Equal(50, Row("Resin").m_price);
        }

        [Fact]
        public void OfferCategoryPicksTheStoreTab()
        {
            Host.Start();
            // An explicit category puts Resin on the Metals tab, while Auto lets FineWood be
            // classified into Wood.
            WriteCustomTrading("sells:\n  Resin:\n    price: 50\n    category: Metals\n  FineWood:\n    price: 9\n    category: Auto\n");
            StandInWorld.OpenHaldorStore();
            // Selecting a tab limits Listed to that tab's rows.
            HaldorTabsController.Select(ShopCategory.Metals);
            Assert.Equal(new[] { ("[item_resin]", "50") }, Listed());
            HaldorTabsController.Select(ShopCategory.Wood);
            Assert.Equal(new[] { ("[item_finewood]", "9") }, Listed());
        }

        /// <summary>
        /// Each malformed file throws a FormatException whose message contains the given text. The
        /// amount field is accepted under sells but not under buys.
        /// </summary>
        [Theory]
        [InlineData("sells:\n  Resin:\n    amount: 2\n", "missing sells/Resin/price")]
        [InlineData("sells:\n  Resin:\n    price: -1\n", "line 3")]
        [InlineData("sells:\n  Resin:\n    price: 1\n  Resin:\n    price: 2\n", "line 4: Duplicate item.")]
        [InlineData("buys:\n  Wood:\n    price: 1\n    amount: 3\n", "line 4: Unknown field: amount")]
        [InlineData("sells:\n  Resin:\n    price: 1\n    enabled: yes\n", "line 4: Expected true or false.")]
        public void CustomTradingFileRejectsMalformedEntries(string text, string message)
        {
            Assert.Contains(message, Assert.Throws<FormatException>(() => CustomTradingDocument.Parse(text)).Message);
        }
    }
}
