/*
 * Pushes new maximum health and stamina into the local player when the set of equipped awakened
 * health and stamina artifacts changes. Refresh compares the current signature with the last one
 * stored for that player. Only on a change does it recompute the food totals, which already
 * include the awakened bonuses, and apply them. It runs after equipment setup and before every
 * player update, the latter catching quality changes while an item stays equipped.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace HaldorExpansion.Features.Awakened
{
    // Recompute the same inputs the vanilla HUD reads whenever the applied
    // artifact signature changes; do not rely on Player.Update() postfix order.
    internal static class AwakenedStatRefresh
    {
        private static readonly ConditionalWeakTable<Player, AppliedState>
            Applied = new ConditionalWeakTable<Player, AppliedState>();
        private static readonly MethodInfo FoodValue =
            AccessTools.Method(typeof(Player), "GetTotalFoodValue");

        private sealed class AppliedState
        {
            internal int Signature;
        }

        internal static void Refresh(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
            {
                return;
            }
            int signature = AwakenedEquipment.StatRefreshSignature(player);
            // A new state starts at 0, so a player with neither artifact equipped returns early
            // without any recomputation.
            AppliedState state = Applied.GetOrCreateValue(player);
            if (state.Signature == signature)
            {
                return;
            }
            // Reflection writes the method's out values back into this array; the first two are
            // read below as health and stamina.
            object[] values = { 0f, 0f, 0f };
            FoodValue.Invoke(player, values);
            player.SetMaxHealth((float)values[0], flash: false);
            player.SetMaxStamina((float)values[1], flash: false);
            state.Signature = signature;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
    internal static class AwakenedEquipmentStatsRefreshPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            AwakenedStatRefresh.Refresh(__instance as Player);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class AwakenedQualityStatsRefreshPatch
    {
        private static void Prefix(Player __instance)
        {
            AwakenedStatRefresh.Refresh(__instance);
        }
    }
}
