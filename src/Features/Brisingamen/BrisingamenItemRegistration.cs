/*
 * Registers the Corrupted Brisingamen (BrisingamenRing), cloned from Megingjord, the vanilla
 * utility item whose 150 carry weight the ring's base bonus matches. Its equip status is a
 * BrisingamenCarryStatus named SE_BrisingamenCarryWeight in place of Megingjord's own, so the bonus
 * follows the ring's quality. It has no recipe here: UpgradeRecipes builds the ring's refinement.
 */
using HaldorExpansion.Integration;
using HaldorExpansion.Presentation;
using UnityEngine;

namespace HaldorExpansion.Features.Brisingamen;

internal static class BrisingamenItemRegistration
{
    internal static GameObject RingPrefab;
    internal static ItemDrop RingItemDrop;
    internal static bool _ringReadyLogged;

    internal static bool EnsureRingReady()
    {
        bool ready = ExpansionItemRegistration.EnsureReady("BrisingamenRing", "BeltStrength", BrisingamenIds.ItemKey, ref RingPrefab, ref RingItemDrop, (_, shared) =>
        {
            shared.m_maxQuality = 2;
            EmbeddedIconLoader.TrySetEmbeddedIcon(shared, "brisingamen.png");
            BrisingamenCarryStatus carry = ScriptableObject.CreateInstance<BrisingamenCarryStatus>();
            carry.name = BrisingamenIds.CarryStatus; carry.m_name = BrisingamenIds.ItemKey; carry.m_icon = ExpansionItemRegistration.Icon(shared);
            shared.m_equipStatusEffect = carry;
        });
        if (ready && !_ringReadyLogged) { _ringReadyLogged = true; HaldorExpansionPlugin.Log?.LogInfo("[Brisingamen] Ready: BrisingamenRing"); }
        return ready;
    }
}
