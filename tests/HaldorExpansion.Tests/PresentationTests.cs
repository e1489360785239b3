/*
 * Checks the category tabs the plug-in adds to Haldor's store, its item tooltips and its language
 * switching, each test starting a fresh host and most opening the store through OpenStore. Tests
 * read StoreGui's private row list and selection by reflection, press keys across frames with
 * Press, and change settings by editing general.cfg on disk with EditGeneral before running
 * frames. The tab strip is found as the first child of the store's root panel, named by TabsRoot,
 * and its absence is checked by looking up that name.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class PresentationTests
    {
        private const string TabsRoot = "valrator_he_haldor_tabs";

        [Fact]
        public void Haldors_store_gets_category_tabs_that_filter_the_list()
        {
            Host.Start();
            var gui = OpenStore();

            // The tab strip must be inserted as the very first child of the root panel.
            Transform tabs = gui.m_rootPanel.transform.GetChild(0);
            Assert.Equal(TabsRoot, tabs.name);
            Button[] buttons = tabs.GetComponentsInChildren<Button>();
            // Buttons come in this order, so indexes used below mean 0 All, 1 Equipment, 3 Metals
            // and 5 Other.
            Assert.Equal(new[] { "All", "Equipment", "Wood", "Metals", "Resources", "Other" }, buttons.Select(b => b.name));
            Assert.Equal("$valrator_he_shop_metals", buttons[3].GetComponent<UITooltip>().m_text);
            Assert.All(buttons, b => Assert.NotNull(b.transform.Find("CategoryIcon").GetComponent<Image>().sprite));
            Assert.True(Rows(gui).Count > 10);

            // Selecting iron and scrolling to 0.3 first shows that the tab switch resets both.
            Row(gui, "$item_iron").GetComponent<Button>().Press();
            Assert.Equal("$item_iron", Selected(gui).m_prefab.m_itemData.m_shared.m_name);
            gui.m_listScroll.value = 0.3f;
            // Metals filters the list to these six rows in this order, selects the first, sets the
            // scroll back to 1 and tints its button gold.
            buttons[3].Press();
            Assert.Equal(new[] { "$item_copper", "$item_tin", "$item_iron", "$item_silver", "$item_gold", "$item_flametalnew" }, Rows(gui).Select(r => r.GetComponent<UITooltip>().m_topic));
            Assert.Equal("$item_copper", Selected(gui).m_prefab.m_itemData.m_shared.m_name);
            Assert.Equal(1f, gui.m_listScroll.value);
            Assert.Equal(new Color(1f, 0.77f, 0.31f, 1f), buttons[3].colors.normalColor);
        }

        [Fact]
        public void Gamepad_cycles_tabs_and_a_tab_turned_off_in_general_cfg_hides_with_its_items()
        {
            Host.Start();
            var gui = OpenStore();
            Button[] buttons = gui.m_rootPanel.transform.GetChild(0).GetComponentsInChildren<Button>();
            Color gold = new Color(1f, 0.77f, 0.31f, 1f);

            // JoystickButton5 steps right from All to Equipment; two JoystickButton4 presses step
            // left to All and then wrap round to Other at index 5.
            Press(KeyCode.JoystickButton5);
            Assert.Equal(gold, buttons[1].colors.normalColor);
            Press(KeyCode.JoystickButton4);
            Press(KeyCode.JoystickButton4);
            Assert.Equal(gold, buttons[5].colors.normalColor);

            buttons[3].Press();
            // With Metals active, turning that tab off falls back to All and hides the button's
            // parent; its items stay listed until hiding them is also turned on, after which
            // copper goes while sap, not in the Metals list, stays.
            EditGeneral("Show Metals tab = true", "Show Metals tab = false");
            Assert.Equal(gold, buttons[0].colors.normalColor);
            Assert.False(buttons[3].transform.parent.gameObject.activeSelf);
            Assert.Contains(Rows(gui), r => r.GetComponent<UITooltip>().m_topic == "$item_copper");
            EditGeneral("Hide items from disabled tabs = false", "Hide items from disabled tabs = true");
            Assert.DoesNotContain(Rows(gui), r => r.GetComponent<UITooltip>().m_topic == "$item_copper");
            Assert.Contains(Rows(gui), r => r.GetComponent<UITooltip>().m_topic == "$item_sap");
        }

        [Fact]
        public void Hiding_the_store_removes_the_tabs_and_other_traders_get_none()
        {
            Host.Start();
            var gui = OpenStore();
            Transform tabs = gui.m_rootPanel.transform.GetChild(0);
            tabs.GetComponentsInChildren<Button>()[3].Press();

            // Hiding destroys the strip, which then compares equal to null; reopening starts again
            // on All, not on the Metals tab pressed before.
            gui.Hide();
            Assert.True(tabs == null);
            StandInWorld.OpenHaldorStore();
            Assert.Equal(new Color(1f, 0.77f, 0.31f, 1f), gui.m_rootPanel.transform.GetChild(0).GetComponentsInChildren<Button>()[0].colors.normalColor);
            Assert.Contains(Rows(gui), r => r.GetComponent<UITooltip>().m_topic == "$item_brisingamen");

            gui.Hide();
            // Another trader with one Wood row opens the same StoreGui with no tab strip and only
            // that row.
            var hildir = new GameObject("Hildir").AddComponent<Trader>();
            hildir.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>() });
            hildir.Interact(Player.m_localPlayer, false, false);
            Assert.True(StoreGui.IsVisible());
            Assert.Null(gui.m_rootPanel.transform.Find(TabsRoot));
            Assert.Single(Rows(gui));
        }

        [Fact]
        public void A_store_layout_the_tabs_cannot_use_logs_one_warning_and_keeps_the_plain_store()
        {
            Host.Start();
            var warnings = new List<string>();
            // Keeps only warnings; other levels are ignored.
            void Record(BepInEx.Logging.ManualLogSource source, BepInEx.Logging.LogLevel level, object data) { if (level == BepInEx.Logging.LogLevel.Warning) warnings.Add(data.ToString()); }
            // The handler is removed in finally because the event is static and would keep
            // recording in later tests.
            BepInEx.Logging.ManualLogSource.LogWritten += Record;
            try
            {
                // Moving the sell button under the root panel gives a layout the tabs cannot use;
                // after three frames the store has no strip, exactly one matching warning and its
                // full list.
                StoreGui.instance.m_sellButton.transform.SetParent(StoreGui.instance.m_rootPanel.transform, false);
                var gui = OpenStore();
                EngineLoop.Run(3);

                Assert.Null(gui.m_rootPanel.transform.Find(TabsRoot));
                Assert.Single(warnings, w => w.Contains("Haldor tabs unavailable"));
                Assert.True(Rows(gui).Count > 10);
            }
            finally { BepInEx.Logging.ManualLogSource.LogWritten -= Record; }
        }

        [Fact]
        public void Selecting_past_the_end_of_a_tab_selects_its_last_row()
        {
            Host.Start();
            var gui = OpenStore();
            gui.m_rootPanel.transform.GetChild(0).GetComponentsInChildren<Button>()[3].Press();

            // Metals holds six rows, so index 10 is past the end and lands on the last one,
            // flametal.
            gui.SelectItem(10, false);

            Assert.Equal("$item_flametalnew", Selected(gui).m_prefab.m_itemData.m_shared.m_name);
        }

        [Fact]
        public void Hovering_the_plugins_own_row_shows_its_lore_and_brisingamen_its_carry_weight()
        {
            Host.Start();
            var gui = OpenStore();
            GameObject row = Row(gui, "$item_brisingamen");

            // Hovering the row shows the lore, a blank line and then the carry bonus.
            row.GetComponent<UITooltip>().OnHoverStart(row);

            Assert.Equal("A corrupted necklace that lets its wearer carry more.\n\nCarry weight +150", Utils.FindChild(UITooltip.m_tooltip.transform, "Text").GetComponent<TMPro.TMP_Text>().text);
        }

        [Fact]
        public void Switching_the_game_language_switches_the_plugins_texts()
        {
            Host.Start();
            try
            {
                // finally restores English even when an assertion fails, because later tests share
                // the localization; the check after it proves the switch back also takes effect.
                Localization.SetupLanguage("Russian");
                Assert.Equal("Осквернённый Бризингамен", Localization.instance.Localize("$item_brisingamen"));
            }
            finally { Localization.SetupLanguage("English"); }
            Assert.Equal("Corrupted Brisingamen", Localization.instance.Localize("$item_brisingamen"));
        }

        [Fact]
        public void Item_tooltip_ends_with_the_awakened_text_and_then_the_lore()
        {
            Host.Start();
            ItemDrop.ItemData cloak = ObjectDB.instance.GetItemPrefab("valrator_he_berserker_cloak").GetComponent<ItemDrop>().m_itemData;

            string text = cloak.GetTooltip();

            // The awakened text at level 0 is escaped since it may hold regex characters; the
            // pattern needs, after the last closing colour tag, an "Incoming damage" line, the
            // awakened text and the lore at the very end, each after a blank line.
            string awakened = Features.Awakened.AwakenedDescriptions.ForItem(cloak, 0);
            Assert.StartsWith("$item_weight", text);
            Assert.Matches("</color>\n\nIncoming damage [^\n]+\n\n" + System.Text.RegularExpressions.Regex.Escape(awakened) + "\n\nWorn by warriors who trade their safety for fury.$", text);
        }

        [Fact]
        public void A_tooltip_taller_than_the_screen_becomes_a_scrollable_panel_until_the_setting_is_turned_off()
        {
            Host.Start();
            // At 1280×720 with the store scaled 2×, the axe tooltip is taller than the screen;
            // finally restores 1920×1080 for later tests.
            Screen.width = 1280;
            Screen.height = 720;
            try
            {
                StoreGui.instance.transform.localScale = new Vector3(2f, 2f, 2f);
                var slot = new GameObject("Slot", typeof(RectTransform));
                slot.transform.SetParent(StoreGui.instance.transform, false);
                var tip = slot.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = StoreGui.instance.m_listElement.GetComponent<UITooltip>().m_tooltipPrefab;
                ItemDrop.ItemData axe = ObjectDB.instance.GetItemPrefab("valrator_he_berserker_axe").GetComponent<ItemDrop>().m_itemData;
                tip.Set(axe.m_shared.m_name, axe.GetTooltip());
                // Places the mouse on the slot so the tooltip opens beside it.
                Input.mousePosition = slot.transform.position;

                tip.OnHoverStart(slot);
                EngineLoop.Frame();

                Transform native = UITooltip.m_tooltip.transform.GetChild(0);
                var panel = (RectTransform)Utils.FindChild(UITooltip.m_tooltip.transform, "HE_LongItemTooltip");
                var body = (RectTransform)Utils.FindChild(panel, "HE_Description");
                // The native tooltip is hidden, the panel is 324 tall with its scroll hint, and it
                // sits at least 100 units right of the slot.
                Assert.False(native.gameObject.activeSelf);
                Assert.Equal(324f, panel.sizeDelta.y);
                Assert.Equal("Mouse wheel or PageUp/PageDown to scroll", Utils.FindChild(panel, "HE_ScrollHint").GetComponent<TMPro.TMP_Text>().text);
                Assert.True(panel.position.x >= slot.transform.position.x + 100f);

                // One wheel notch down moves the body to 64; the delta is set back to zero so
                // later frames stop scrolling, and PageDown then moves it further.
                Input.mouseScrollDelta = new Vector2(0f, -1f);
                EngineLoop.Frame();
                Input.mouseScrollDelta = Vector2.zero;
                Assert.Equal(64f, body.anchoredPosition.y);
                Press(KeyCode.PageDown);
                Assert.True(body.anchoredPosition.y > 64f);

                // Turning the setting off brings back the native tooltip and destroys the panel.
                EditGeneral("Enable long item tooltips = true", "Enable long item tooltips = false");
                Assert.True(native.gameObject.activeSelf);
                Assert.True(panel == null);
            }
            finally
            {
                Screen.width = 1920;
                Screen.height = 1080;
            }
        }

        /// <summary>
        /// Down for one frame and up for the next, so a frame reading the key sees one press and
        /// then one release.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.Press(key);
            EngineLoop.Frame();
            Input.Release(key);
            EngineLoop.Frame();
        }

        private static void EditGeneral(string from, string to)
        {
            // Edits the file under the plug-in's folder in this run's config directory.
            string path = System.IO.Path.Combine(Host.ConfigFolder, "valrator-HaldorExpansion", "general.cfg");
            // String.Replace leaves the text unchanged when from is absent, so a mistyped setting
            // only shows up as a later failed assertion.
            System.IO.File.WriteAllText(path, System.IO.File.ReadAllText(path).Replace(from, to));
            // Eight seconds of frames pass before returning, so callers assert on state after the
            // edited setting has had time to apply.
            EngineLoop.RunSeconds(8f);
        }

        private static StoreGui OpenStore()
        {
            // Sets these six global keys before the store opens; the row counts and the metal list
            // the tests expect are checked in a world holding all of them.
            foreach (var key in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" })
                ZoneSystem.instance.SetGlobalKey(key);
            StandInWorld.OpenHaldorStore();
            return StoreGui.instance;
        }

        /// <summary>
        /// Returns null when no row has that topic.
        /// </summary>
        private static GameObject Row(StoreGui gui, string topic) => Rows(gui).FirstOrDefault(r => r.GetComponent<UITooltip>().m_topic == topic);
        /// <summary>
        /// Reads private fields by name; if a field is missing AccessTools.Field gives null and
        /// GetValue throws.
        /// </summary>
        private static List<GameObject> Rows(StoreGui gui) => (List<GameObject>)AccessTools.Field(typeof(StoreGui), "m_itemList").GetValue(gui);
        private static Trader.TradeItem Selected(StoreGui gui) => (Trader.TradeItem)AccessTools.Field(typeof(StoreGui), "m_selectedItem").GetValue(gui);
    }
}
