/*
 * Wires Facebreaker network, animation, audio and effects into every character: once at Awake with
 * no view, and again when its ZNetView wakes with the view supplied. A third postfix runs the
 * network movement and cast facing after each fixed update.
 */
using HaldorExpansion.Features.Cestus;
using HarmonyLib;
using JetBrains.Annotations;

namespace HaldorExpansion.Patches;

[UsedImplicitly]
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class CestusFacebreakerNetworkPatch
{
    [UsedImplicitly]
    private static void Postfix(Character __instance)
    {
        // Registered with a null view here; the ZNetView Awake postfix repeats the registration
        // with the view when one exists on the same object.
        CestusFacebreakerNetwork.Register(__instance, null);
        CestusFacebreakerAnimation.Register(__instance, null);
        CestusFacebreakerAudio.Register(__instance, null);
        CestusFacebreakerFx.Register(__instance, null);
    }
}

[UsedImplicitly]
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
internal static class CestusFacebreakerViewReadyPatch
{
    [UsedImplicitly]
    private static void Postfix(ZNetView __instance)
    {
        if (!__instance)
        {
            return;
        }

        // Only objects that also carry a Character are registered.
        var character = __instance.GetComponent<Character>();
        if (character)
        {
            CestusFacebreakerNetwork.Register(character, __instance);
            CestusFacebreakerAnimation.Register(character, __instance);
            CestusFacebreakerAudio.Register(character, __instance);
            CestusFacebreakerFx.Register(character, __instance);
        }
    }
}

// After each character fixed update, lets the Facebreaker network layer
// apply its movement and keeps the player facing the cast direction.
[UsedImplicitly]
[HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
internal static class CestusFacebreakerPullMovementPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance)
    {
        CestusFacebreakerNetwork.AfterCharacterFixedUpdate(__instance);
        // The cast gives null for non-player characters, so MaintainCastFacing receives null for
        // them.
        CestusFacebreaker.MaintainCastFacing(__instance as Player);
    }
}
