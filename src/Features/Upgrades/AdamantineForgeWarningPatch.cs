/*
 * Postfix on InventoryGui.UpdateRecipe that replaces the craft-type label with the localized forge
 * warning whenever the selected recipe counts as an adamantine alternative. The recipe is read by
 * reflection from a private field, and running after UpdateRecipe lets the new text override
 * whatever that method wrote.
 */
using HarmonyLib;

namespace HaldorExpansion.Features.Upgrades
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class AdamantineForgeWarningPatch
    {
        private static readonly System.Reflection.FieldInfo SelectedRecipe = typeof(InventoryGui).GetField("m_selectedRecipe", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Null when the private field is missing or its type has no Recipe property; the postfix
        /// then does nothing.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo RecipeProperty = SelectedRecipe?.FieldType.GetProperty("Recipe");

        private static void Postfix(InventoryGui __instance, TMPro.TMP_Text ___m_itemCraftType)
        {
            if (__instance == null || ___m_itemCraftType == null || RecipeProperty == null) return;
            if (AdamantineRefinement.IsAlternative(RecipeProperty.GetValue(SelectedRecipe.GetValue(__instance), null) as Recipe)) ___m_itemCraftType.text = global::Localization.instance.Localize(AdamantineIdolRegistration.ForgeWarningKey);
        }
    }
}
