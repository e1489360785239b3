/*
 * Checks TradingDocument. Parse overlays YAML-style text onto a defaults document keyed by item
 * ID. Serialize writes the result back, so a second Parse gives the same values. Malformed lines
 * raise a FormatException that names trading.yml and the 1-based line.
 */
using System;
using HaldorExpansion.Configuration;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class TradingDocumentTests
    {
        /// <summary>
        /// The known IDs are Wood in the shop and TrophyDeer in the sell table. The error cases
        /// show that Parse rejects a shop ID absent here.
        /// </summary>
        private static TradingDocument Defaults()
        {
            var d = new TradingDocument();
            d.Shop.Add("Wood", new TradeSetting { Id = "Wood", Label = "Wood", Category = "Resources", Price = 10, Stack = 0 });
            d.Sell.Add("TrophyDeer", new TradeSetting { Id = "TrophyDeer", Label = "Deer trophy", Category = "Trophies", Price = 25 });
            return d;
        }

        [Fact]
        public void Valid_document_parses_into_values_and_round_trips()
        {
            TradingDocument defaults = Defaults();
            // A trailing # comment after a key is allowed, and requiredGlobalKey is read from a
            // quoted string.
            const string text = "shop:\n  Wood: # logs\n    price: 15\n    enabled: false\n    stack: 50\n"
                + "    requiredGlobalKey: \"defeated_eikthyr\"\nsell:\n  TrophyDeer:\n    price: 30\n";
            TradingDocument doc = TradingDocument.Parse(text, defaults);
            TradeSetting wood = doc.Shop["Wood"];
            Assert.Equal((15, false, 50, "defeated_eikthyr"), (wood.Price, wood.Enabled, wood.Stack, wood.RequiredKey));
            Assert.Equal(30, doc.Sell["TrophyDeer"].Price);
            // Parsing must not alter the defaults passed in, so Wood there keeps its price of 10.
            Assert.Equal(10, defaults.Shop["Wood"].Price);
            // Serializing and then parsing again must preserve every edited field.
            TradingDocument again = TradingDocument.Parse(doc.Serialize(), defaults);
            Assert.Equal((15, false, 50, "defeated_eikthyr"), (again.Shop["Wood"].Price, again.Shop["Wood"].Enabled, again.Shop["Wood"].Stack, again.Shop["Wood"].RequiredKey));
            Assert.Equal(30, again.Sell["TrophyDeer"].Price);
        }

        [Theory]
        [InlineData("shop:\n\tWood:\n", "trading.yml line 2: Use spaces, not tabs.")]
        [InlineData("shop:\n  Wood:\n    price: 1\n  Wood:\n", "trading.yml line 4: Duplicate item.")]
        [InlineData("# header\nshop:\n  Stone:\n", "trading.yml line 3: Unknown item ID: Stone")]
        [InlineData("shop:\n  Wood:\n    price: -5\n", "trading.yml line 3: Expected integer 0..2147483647.")]
        public void Bad_line_throws_naming_its_line(string text, string message)
        {
            Assert.Equal(message, Assert.Throws<FormatException>(() => TradingDocument.Parse(text, Defaults(), false)).Message);
        }
    }
}
