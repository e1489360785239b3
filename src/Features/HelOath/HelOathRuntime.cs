/*
 * Tells whether a player holds Hel's Oath, and drives the feature every player frame: the soul
 * state and ghost companions, then the local Soul Swap key.
 */
using HaldorExpansion.Features.Awakened;
using HarmonyLib;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathRuntime
    {
        internal static bool Equipped(Player player) =>
            player != null && AwakenedEquipment.Identify(player.GetCurrentWeapon()) == Artifact.HelOath;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class HelOathPlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            HelOathGhostPreview.UpdatePlayer(__instance);
            HelOathSoulSwap.Update(__instance);
        }
    }
}
