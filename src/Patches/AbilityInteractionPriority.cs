/*
 * The sample is stored with its frame number and player, so ShouldSuppress ignores a press from an
 * earlier frame or another player. It also returns false once the player is attacking or dodging,
 * so an attack or dodge already running is not given up for the interaction.
 */
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.HelOath;
using HarmonyLib;
using JetBrains.Annotations;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HaldorExpansion.Patches;

// Samples once per frame whether the local player pressed the Use key while
// an interactable is under the crosshair, so abilities can yield to the
// interaction instead of swallowing it.
[UsedImplicitly]
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class AbilityInteractionPriority
{
    private static readonly FieldInfo HoveringCreature = AccessTools.Field(typeof(Player), "m_hoveringCreature");
    private static int sampledFrame = -1;
    private static Player sampledPlayer;
    private static bool interactionPressed;

    /// <summary>
    /// Running first lets other Update prefixes read this frame's sample.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Player __instance)
    {
        if (!__instance || __instance != Player.m_localPlayer)
        {
            return;
        }

        sampledFrame = Time.frameCount;
        sampledPlayer = __instance;
        interactionPressed = ZInput.instance is not null &&
            ZInput.GetButtonDown("Use") &&
            HasInteractableUnderCrosshair(__instance);
    }

    internal static bool ShouldSuppress(Player player)
    {
        return player &&
            player == sampledPlayer &&
            sampledFrame == Time.frameCount &&
            interactionPressed &&
            !player.InAttack() &&
            !player.InDodge();
    }

    private static bool HasInteractableUnderCrosshair(Player player)
    {
        if (ContainsInteractable(player.GetHoverObject()))
        {
            return true;
        }

        // Falls back to the privately held hovered creature, read by reflection; if the field is
        // absent, the null-conditional gives null and the check is false.
        Component hovering = HoveringCreature?.GetValue(player) as Component;
        return hovering &&
            ContainsInteractable(hovering.gameObject);
    }

    private static bool ContainsInteractable(GameObject target)
    {
        // Searches the target and its parents, inactive components included, for any behaviour
        // that implements Interactable.
        return target &&
            target.GetComponentsInParent<MonoBehaviour>(true)
                .Any(behaviour => behaviour && behaviour is Interactable);
    }
}
