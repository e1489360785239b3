/*
 * Checks the pure shop-tab logic. Classify maps an item's type, prefab name and display token to a
 * ShopCategory. Filter narrows a list to one tab through a classifier the caller supplies, plus an
 * optional predicate for enabled categories. ClampSelection keeps a selected index valid once the
 * list has shrunk.
 */
using System.Collections.Generic;
using HaldorExpansion.Trading;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class ShopCategoryFilterTests
    {
        [Fact]
        public void Classify_sorts_items_into_categories()
        {
            // The type decides first: a weapon or a tool is Equipment even when its prefab or
            // token names wood.
            Assert.Equal(ShopCategory.Equipment, ShopCategoryFilter.Classify("TwoHandedWeapon", "SwordIron", "$item_sword_iron"));
            Assert.Equal(ShopCategory.Equipment, ShopCategoryFilter.Classify("Tool", "Wood", "$item_wood"));
            Assert.Equal(ShopCategory.Wood, ShopCategoryFilter.Classify("Material", "Wood", "$item_wood"));
            // The token matches regardless of case, so $ITEM_FINEWOOD still lands in Wood although
            // the prefab is Other. A null token is accepted, and the prefab alone then gives
            // Metals.
            Assert.Equal(ShopCategory.Wood, ShopCategoryFilter.Classify("Material", "Other", "$ITEM_FINEWOOD"));
            Assert.Equal(ShopCategory.Metals, ShopCategoryFilter.Classify("Material", "bronze", null));
            Assert.Equal(ShopCategory.Resources, ShopCategoryFilter.Classify("Material", "Resin", "$item_resin"));
            Assert.Equal(ShopCategory.Other, ShopCategoryFilter.Classify("Consumable", "Mead", "$item_mead"));
            // The type is compared with case, so a lowercase material type is Other.
            Assert.Equal(ShopCategory.Other, ShopCategoryFilter.Classify("material", "Wood", "$item_wood"));
            // Upgrader prefabs are Other under both an armour type and Material.
            Assert.Equal(ShopCategory.Other, ShopCategoryFilter.Classify("Helmet", "Upgrader0Armor", "$item_idol"));
            Assert.Equal(ShopCategory.Other, ShopCategoryFilter.Classify("Material", "Upgrader3Weapon", "$item_wood"));
        }

        [Fact]
        public void Filter_keeps_the_tab_and_hides_disabled_categories()
        {
            var items = new List<(string type, string prefab)> { ("Material", "Wood"), ("Material", "CopperOre"), ("Bow", "BowFineWood") };
            ShopCategory Classify((string type, string prefab) i) => ShopCategoryFilter.Classify(i.type, i.prefab, null);

            // With the All tab and no predicate, the very same list instance comes back rather
            // than a copy.
            Assert.Same(items, ShopCategoryFilter.Filter(items, ShopCategory.All, Classify));
            Assert.Equal(new[] { items[0] }, ShopCategoryFilter.Filter(items, ShopCategory.Wood, Classify));
            // The predicate hides disabled categories even on the All tab and keeps the rest in
            // input order. A selected tab whose category is disabled yields nothing.
            Assert.Equal(new[] { items[1], items[2] }, ShopCategoryFilter.Filter(items, ShopCategory.All, Classify, c => c != ShopCategory.Wood));
            Assert.Empty(ShopCategoryFilter.Filter(items, ShopCategory.Wood, Classify, c => c != ShopCategory.Wood));
        }

        [Fact]
        public void Selection_is_clamped_to_the_filtered_list()
        {
            // A selection past the end clamps to the last index, so 5 of 3 gives 2. An empty list
            // or a negative selection gives -1, meaning no selection.
            Assert.Equal(2, ShopCategoryFilter.ClampSelection(5, 3));
            Assert.Equal(1, ShopCategoryFilter.ClampSelection(1, 3));
            Assert.Equal(-1, ShopCategoryFilter.ClampSelection(0, 0));
            Assert.Equal(-1, ShopCategoryFilter.ClampSelection(-1, 3));
        }
    }
}
