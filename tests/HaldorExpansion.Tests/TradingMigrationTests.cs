/*
 * Checks the two one-time ID migrations for trading.yml. Each reads an old file with
 * LegacyDefaults, built from the current catalog, so that the old ID parses. Upgrade then moves
 * the old entry's settings onto the new ID in the result, dropping the old key and keeping the
 * other entries. NeedsUpgrade on the serialized result must be false so the migration does not run
 * again.
 */
using HaldorExpansion.Configuration;
using HaldorExpansion.Trading;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class TradingMigrationTests
    {
        /// <summary>
        /// Builds a current catalog with every shop ID at price 500, so untouched entries are easy
        /// to tell apart from migrated ones.
        /// </summary>
        private static TradingDocument Catalog(params string[] shopIds)
        {
            var d = new TradingDocument();
            foreach (string id in shopIds) d.Shop.Add(id, new TradeSetting { Id = id, Label = id, Category = "Shop", Price = 500 });
            return d;
        }

        [Fact]
        public void Flametal_shop_entry_becomes_FlametalNew_once()
        {
            TradingDocument current = Catalog("FlametalNew", "Wood");
            const string old = "shop:\n  Flametal:\n    price: 77\n  Wood:\n    price: 12\nsell:\n";
            Assert.True(FlametalTradingMigration.NeedsUpgrade(old));
            // Only a shop entry counts: Flametal in the sell table, with FlametalNew in the shop,
            // needs no upgrade.
            Assert.False(FlametalTradingMigration.NeedsUpgrade("shop:\n  FlametalNew:\n    price: 1\nsell:\n  Flametal:\n    price: 1\n"));

            TradingDocument previous = TradingDocument.Parse(old, FlametalTradingMigration.LegacyDefaults(current), false);
            TradingDocument upgraded = FlametalTradingMigration.Upgrade(previous, current);

            // The old price 77 moves to FlametalNew with its Id updated, the old key is gone, and
            // other entries keep their own values.
            Assert.Equal((77, "FlametalNew"), (upgraded.Shop["FlametalNew"].Price, upgraded.Shop["FlametalNew"].Id));
            Assert.False(upgraded.Shop.ContainsKey("Flametal"));
            Assert.Equal(12, upgraded.Shop["Wood"].Price);
            Assert.False(FlametalTradingMigration.NeedsUpgrade(upgraded.Serialize()));
        }

        [Fact]
        public void Berserker_legacy_ids_become_mod_ids_once()
        {
            TradingDocument current = Catalog("valrator_he_berserker_axe", "valrator_he_berserker_cloak", "Wood");
            const string old = "shop:\n  BattleaxeBerserker:\n    price: 1234\n  Wood:\n    price: 12\nsell:\n";
            Assert.True(BerserkerTradingMigration.NeedsUpgrade(old));

            TradingDocument previous = TradingDocument.Parse(old, BerserkerTradingMigration.LegacyDefaults(current), false);
            // BattleaxeBerserker's price of 1234 is carried to valrator_he_berserker_axe, whose Id
            // is set to the new key.
            TradingDocument upgraded = BerserkerTradingMigration.Upgrade(previous, current);

            TradeSetting axe = upgraded.Shop["valrator_he_berserker_axe"];
            Assert.Equal((1234, "valrator_he_berserker_axe"), (axe.Price, axe.Id));
            Assert.False(upgraded.Shop.ContainsKey("BattleaxeBerserker"));
            // The cloak had no legacy entry, so it keeps the catalog price of 500 rather than
            // taking the axe's.
            Assert.Equal(500, upgraded.Shop["valrator_he_berserker_cloak"].Price);
            Assert.Equal(12, upgraded.Shop["Wood"].Price);
            Assert.False(BerserkerTradingMigration.NeedsUpgrade(upgraded.Serialize()));
        }
    }
}
