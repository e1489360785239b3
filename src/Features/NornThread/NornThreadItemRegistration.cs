/*
 * Registers the Thread of the Norns (NornThread), cloned from vanilla linen thread: a carried,
 * stackable thread that NornThreadRuntime spends to turn a lethal hit into a grace period. It is
 * not an upgradeable artifact, so it has no forge recipe.
 */
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.NornThread;

internal static class NornThreadItemRegistration
{
    internal const string Name = "NornThread";
    internal static GameObject Prefab;
    internal static ItemDrop NornThreadItemDrop;
    internal static bool _readyLogged;

    internal static bool EnsureReady()
    {
        bool ready = ExpansionItemRegistration.EnsureReady(Name, "LinenThread", "$item_norn_thread", ref Prefab, ref NornThreadItemDrop, null);
        if (ready && !_readyLogged) { _readyLogged = true; HaldorExpansionPlugin.Log?.LogInfo("[Norn Thread] Ready: " + Name); }
        return ready;
    }
}
