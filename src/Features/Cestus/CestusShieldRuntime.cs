/*
 * The Cestus shield: AbsorbCestusShield spends shield points on an incoming hit and returns how much
 * it absorbed; RefreshAwakenedShield cuts the shield back when the awakened Pit King chest, which
 * doubles it, is taken off. CestusHudView lays the shield over the HUD health bar as a share of
 * maximum health.
 */
using HaldorExpansion.Features.Awakened;
using UnityEngine;
using UnityEngine.UI;

namespace HaldorExpansion.Features.Cestus
{
    internal static class CestusShieldRuntime
    {
        internal static float AbsorbCestusShield(Player player, float damage)
        {
            if (!CestusStateStore.TryGet(player, out var state))
            {
                return 0f;
            }

            float absorbed = Mathf.Min(state.Shield, damage);
            state.Shield -= absorbed;
            return absorbed;
        }

        /// <summary>
        /// normalSetMultiplier is the shield multiplier the set gives without the awakened chest;
        /// null means none (1).
        /// </summary>
        internal static void RefreshAwakenedShield(Player player, CestusStateStore.CestusState state, float? normalSetMultiplier)
        {
            bool awakened = AwakenedEquipment.Has(player, Artifact.PitKingChest);
            if (state.AwakenedShield && !awakened)
            {
                state.Shield *= AwakenedAbilityMath.ShieldRetainedFraction(normalSetMultiplier ?? 1f);
            }

            state.AwakenedShield = awakened;
        }
    }

    internal static class CestusHudView
    {
        private static Hud attachedHud;
        private static RectTransform overlay;

        internal static Component FindReferenceHealthBarComponent(Hud hud) =>
            hud != null ? hud.m_healthBarFast : null;

        internal static void UpdateCestusShieldOverlay(Hud hud, Player player)
        {
            float shield = player != null && !player.IsDead() && CestusStateStore.TryGet(player, out var state)
                ? state.Shield : 0f;
            if (shield > 0f && (overlay == null || attachedHud != hud))
            {
                Attach(hud);
            }

            if (overlay == null)
            {
                return;
            }

            overlay.gameObject.SetActive(shield > 0f);
            if (shield > 0f)
            {
                overlay.anchorMax = new Vector2(Mathf.Clamp01(shield / player.GetMaxHealth()), 1f);
            }
        }

        // A plain coloured child of the health bar, laid over it from the bar's start along its own
        // axis; its right anchor is the shield's share.
        private static void Attach(Hud hud)
        {
            if (overlay != null)
            {
                Object.Destroy(overlay.gameObject);
            }

            overlay = null;
            attachedHud = hud;
            Component reference = FindReferenceHealthBarComponent(hud);
            if (reference == null)
            {
                return;
            }

            var root = new GameObject("HaldorExpansion_CestusShield", typeof(RectTransform));
            overlay = root.GetComponent<RectTransform>();
            overlay.SetParent(reference.transform, false);
            overlay.anchorMin = Vector2.zero;
            overlay.offsetMin = Vector2.zero;
            overlay.offsetMax = Vector2.zero;
            Image image = root.AddComponent<Image>();
            image.color = new Color(0.62f, 0.82f, 1f, 0.55f);
            image.raycastTarget = false;
        }
    }
}
