/*
 * Reorders an item tooltip to show its stats first, then any description text after the lore, then
 * the lore itself, but only when the description begins with the lore; otherwise the tooltip is
 * returned unchanged.
 */
namespace HaldorExpansion.Presentation
{
  internal static class ItemLoreTooltip
  {
    internal static string MoveToEnd(string tooltip, string descriptionKey,
        string description, string lore)
    {
      if (string.IsNullOrEmpty(tooltip) ||
          string.IsNullOrEmpty(descriptionKey) ||
          string.IsNullOrEmpty(description) ||
          string.IsNullOrEmpty(lore) ||
          !description.StartsWith(lore,
              System.StringComparison.Ordinal))
        return tooltip;

      int prefix;
      if (tooltip.StartsWith(descriptionKey,
          System.StringComparison.Ordinal)) {
        prefix = descriptionKey.Length;
      } else if (tooltip.StartsWith(description,
          System.StringComparison.Ordinal)) {
        prefix = description.Length;
      } else {
        return tooltip;
      }

      // For example, the key followed by "\n\nArmor 5", with description "Lore\nMore" and lore
      // "Lore", gives "Armor 5\n\nMore\n\nLore".
      var stats = tooltip.Substring(prefix).Trim('\r', '\n');
      var remainder = description.Substring(lore.Length)
          .Trim('\r', '\n');
      var text = stats;
      if (remainder.Length > 0)
        text += (text.Length > 0 ? "\n\n" : "") + remainder;
      return text + (text.Length > 0 ? "\n\n" : "") + lore;
    }
  }
}
