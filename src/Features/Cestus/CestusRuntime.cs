/*
 * The local player's Cestus state and its per-frame tick. A state is active while the local player
 * holds the Cestus: it carries the charge shown in the adrenaline bar, the shield that absorbs
 * damage and the Cestus cast lock. The Player.Update postfix keeps the state in step with the held
 * weapon and drives Facebreaker through CestusFacebreaker.UpdateLocal.
 */
using System.Collections.Generic;
using HaldorExpansion.Features.Berserker;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Cestus
{
    internal static class CestusStateStore
    {
        internal sealed class CestusState
        {
            // Charge on the 0..100 scale of the mirrored adrenaline bar.
            internal float Charge;
            // Shield points that AbsorbCestusShield spends before damage lands.
            internal float Shield;
            // True while a Cestus cast runs; input and attacks stay locked for as long.
            internal bool Casting;
            // Whether the shield currently carries the awakened Pit King multiplier.
            internal bool AwakenedShield;
        }

        internal static readonly Dictionary<long, CestusState> ActiveCestusStates = new();

        internal static long GetCestusStateKey(Player player) => player.GetPlayerID();

        internal static bool TryGet(Player player, out CestusState state)
        {
            state = null;
            return player != null && ActiveCestusStates.TryGetValue(GetCestusStateKey(player), out state);
        }
    }

    internal static class CestusRuntime
    {
        internal static bool IsCestusCasting(Player player) =>
            CestusStateStore.TryGet(player, out var state) && state.Casting;

        internal static bool IsCestusInputLocked(Player player) => IsCestusCasting(player);

        // The Cestus owns the adrenaline bar while its state is active; an empty charge hides the
        // bar instead of showing an empty one.
        internal static bool ShouldMirrorCestusToAdrenaline(Player player) =>
            CestusStateStore.TryGet(player, out _);

        internal static bool ShouldForceHideCestusHudBar(Player player) =>
            CestusStateStore.TryGet(player, out var state) && state.Charge <= 0f;

        /// <summary>
        /// Opens a state when the local player takes the Cestus in hand and drops it when the
        /// weapon is put away, then runs Facebreaker with the known equip state.
        /// </summary>
        internal static void Update(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            bool equipped = CestusEquipment.HasCestusEquipped(player);
            long key = CestusStateStore.GetCestusStateKey(player);
            if (!equipped)
            {
                CestusStateStore.ActiveCestusStates.Remove(key);
            }
            else if (!CestusStateStore.ActiveCestusStates.ContainsKey(key))
            {
                var state = new CestusStateStore.CestusState();
                CestusStateStore.ActiveCestusStates[key] = state;
                CestusShieldRuntime.RefreshAwakenedShield(player, state, null);
            }

            CestusFacebreaker.UpdateLocal(player, equipped);
        }
    }

    internal static class CestusChargeRuntime
    {
        internal static float GetCestusCharge(Player player) =>
            CestusStateStore.TryGet(player, out var state) ? Mathf.Clamp(state.Charge, 0f, 100f) : 0f;
    }

    // The same clearing the Ragnarok cast uses.
    internal static class CestusAbility
    {
        internal static void ClearHumanoidAttackState(Humanoid humanoid) =>
            BerserkerRagnarokRuntime.ClearHumanoidAttackState(humanoid);

        internal static void ClearHumanoidBlockState(Humanoid humanoid) =>
            BerserkerRagnarokRuntime.ClearHumanoidBlockState(humanoid);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class CestusPlayerUpdatePatch
    {
        private static void Postfix(Player __instance) => CestusRuntime.Update(__instance);
    }
}
