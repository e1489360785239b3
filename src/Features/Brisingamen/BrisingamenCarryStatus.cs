/*
 * Adds a carry-weight bonus to the holder's maximum carry weight whenever the game queries carry
 * weight, and shows the same bonus in the tooltip text; both paths go through CarryBonus, which
 * reads the ring's quality from the inventory or falls back to the level stored by SetLevel.
 */
using System.Globalization;

namespace HaldorExpansion.Features.Brisingamen
{
    /// <summary>
    /// SE_Stats that adds max carry weight according to the quality of the equipped
    /// Brisingamen Ring. The bonus is recomputed against the current equipped ring each time
    /// ModifyMaxCarryWeight is queried.
    /// </summary>
    internal sealed class BrisingamenCarryStatus : SE_Stats
    {
        /// <summary>
        /// Starts at 1 and is read only when no character is attached.
        /// </summary>
        private int tooltipQuality = 1;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            tooltipQuality = itemLevel;
        }

        private float CarryBonus()
        {
            if (m_character == null)
            {
                // Tooltip-only fallback: no character to inspect, bonus from the recorded quality.
                return HaldorExpansion.Features.Upgrades.ItemUpgradeBalance.CarryWeight(tooltipQuality);
            }
            // A character that is not a Humanoid has no inventory to search, so it gets no bonus.
            if (!(m_character is Humanoid humanoid))
            {
                return 0f;
            }
            // The first equipped item whose drop prefab is named "BrisingamenRing" sets the bonus;
            // with none equipped the result is 0.
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                if (item.m_equipped && item.m_dropPrefab != null && item.m_dropPrefab.name == "BrisingamenRing")
                {
                    return HaldorExpansion.Features.Upgrades.ItemUpgradeBalance.CarryWeight(item.m_quality);
                }
            }
            return 0f;
        }

        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            // baseLimit is not used, so the bonus is added to whatever limit earlier modifiers
            // produced.
            limit += CarryBonus();
        }

        public override string GetTooltipString()
        {
            // The localized text must hold a {0} placeholder, and InvariantCulture fixes the
            // number format.
            return string.Format(CultureInfo.InvariantCulture,
                Localization.instance.Localize(BrisingamenIds.EffectDescriptionKey), CarryBonus());
        }
    }
}
