/*
 * Two jobs live here: rebuilding the trader's stock each time it is interacted with, and
 * registering the expansion's items, status effects and recipes with the object database.
 * Initialize subscribes CompleteRegistration to both item-registered events, and the
 * ObjectDB.Awake postfix also calls it, so it can run several times per session. Each pass readies
 * items first, then status effects and trophy values, and only then recipes, which wait until the
 * database has any. Upgrade recipes and the adamantine idol come last and depend on the idol
 * registering. The shared initialized flag pairs Initialize with Shutdown.
 */
using HarmonyLib;
using HaldorExpansion.Features.Awakened;
using HaldorExpansion.Features.Brisingamen;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.ShadowCrossbow;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.DelayedDoom;
using HaldorExpansion.Features.HelOath;
using HaldorExpansion.Features.NornThread;
using HaldorExpansion.Features.PeltOfHelheim;
using HaldorExpansion.Features.PitKing;
using HaldorExpansion.Features.StaminaCape;
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Features.WoundedBeast;
using HaldorExpansion.Integration;
using HaldorExpansion.Presentation;
using HaldorExpansion.Trading;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HaldorExpansion.Patches;

[HarmonyPatch]
internal static class HaldorShopExpansionPatch
{
    /// <summary>
    /// Picks the Interact overload whose first parameter is a Humanoid or a subtype of it. If none
    /// has that shape, the first method named Interact found is used, and if there is none at all,
    /// null is returned.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        MethodInfo fallback = null;
        foreach (MethodInfo candidate in typeof(Trader).GetMethods(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (candidate.Name != nameof(Trader.Interact))
            {
                continue;
            }

            // Only the first Interact found is kept as the fallback; later ones don't overwrite
            // it.
            fallback ??= candidate;
            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length >= 1 && typeof(Humanoid).IsAssignableFrom(parameters[0].ParameterType))
            {
                return candidate;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Running before every interaction rebuilds the stock each time the trader is used, so config
    /// changes reach the shop without a restart.
    /// </summary>
    private static void Prefix(Trader __instance)
    {
        Refresh(__instance);
    }

    /// <summary>
    /// Returns at once for any trader that HaldorShopUpdater does not treat as Haldor.
    /// applyTrophyValues lets a caller skip the trophy value pass when it has just been run.
    /// </summary>
    internal static void Refresh(Trader __instance, bool applyTrophyValues = true)
    {
        if (!HaldorShopUpdater.IsHaldor(__instance))
        {
            return;
        }

        if (applyTrophyValues)
        {
            TrophyValueUpdater.ApplyTrophyValues(ObjectDB.instance);
        }

        // The list is created when missing, so every step below always receives a list.
        __instance.m_items ??= new List<Trader.TradeItem>();
        // Disabled items are removed before any adds. RestoreOrder runs last so it sees the final
        // set of items.
        HaldorShopUpdater.RemoveDisabledItems(__instance);
        HaldorShopUpdater.TryAddConfiguredItems(__instance);
        HaldorShopUpdater.TryAddRing(__instance);
        HaldorShopUpdater.TryAddNornThread(__instance);
        HaldorShopUpdater.TryAddStaminaCape(__instance);
        HaldorShopUpdater.TryAddWoundedBeastCape(__instance);
        HaldorShopUpdater.TryAddPeltOfHelheim(__instance);
        HaldorShopUpdater.TryAddBerserkerCloak(__instance);
        HaldorShopUpdater.TryAddBerserkerHelmet(__instance);
        HaldorShopUpdater.TryAddDelayedDoomChest(__instance);
        HaldorShopUpdater.TryAddPitKingChest(__instance);
        HaldorShopUpdater.TryAddBerserkerAxe(__instance);
        HaldorShopUpdater.TryAddCestus(__instance);
        HaldorShopUpdater.TryAddShadowCrossbow(__instance);
        HaldorShopUpdater.TryAddHelOath(__instance);
        HaldorShopUpdater.RestoreOrder(__instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class ObjectDB_Awake_Patch
{
    /// <summary>
    /// Guards Initialize and Shutdown so the three handlers are subscribed at most once and only
    /// removed when they were added.
    /// </summary>
    private static bool initialized;

    internal static void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        // Items are readied as soon as vanilla prefabs exist, while full registration waits for
        // either item-registered event.
        PrefabManager.OnVanillaPrefabsAvailable += EnsureItemsReady;
        ItemManager.OnItemsRegisteredFejd += CompleteRegistration;
        ItemManager.OnItemsRegistered += CompleteRegistration;
    }

    internal static void Shutdown()
    {
        if (!initialized)
        {
            return;
        }

        PrefabManager.OnVanillaPrefabsAvailable -= EnsureItemsReady;
        ItemManager.OnItemsRegisteredFejd -= CompleteRegistration;
        ItemManager.OnItemsRegistered -= CompleteRegistration;
        initialized = false;
    }

    /// <summary>
    /// After every ObjectDB.Awake the item caches are reset before registration runs again against
    /// the new database.
    /// </summary>
    private static void Postfix()
    {
        ItemCacheReset.ResetItemCaches();
        CompleteRegistration();
    }

    private static void EnsureItemsReady()
    {
        BrisingamenItemRegistration.EnsureRingReady();
        NornThreadItemRegistration.EnsureReady();
        DelayedDoomItemRegistration.EnsureDelayedDoomChestReady();
        PitKingItemRegistration.EnsurePitKingChestReady();
        CestusItemRegistration.EnsureCestusReady();
        ShadowCrossbowItemRegistration.EnsureShadowCrossbowReady();
        HelOathItemRegistration.EnsureHelOathReady();
        BerserkerItemRegistration.EnsureReady();
        BerserkerCloakItemRegistration.EnsureReady();
        BerserkerHelmetItemRegistration.EnsureReady();
        WoundedBeastItemRegistration.EnsureWoundedBeastCapeReady();
        PeltOfHelheimItemRegistration.EnsureReady();
        StaminaCapeItemRegistration.EnsureReady();
    }

    private static void CompleteRegistration()
    {
        // Nothing runs until the object database holds items, since status effects and trophy
        // values are applied to it.
        if (ObjectDB.instance?.m_items == null ||
            ObjectDB.instance.m_items.Count == 0)
        {
            return;
        }

        EnsureItemsReady();
        HelOathTouchStatus.EnsureRegistered();
        BerserkerWrathStatus.EnsureRegistered();
        BerserkerRagnarokExhaustion.EnsureRegistered();
        CestusFacebreakerSlow.EnsureRegistered();
        PeltOfHelheimStatus.EnsureRegistered();
        TrophyValueUpdater.ApplyTrophyValues(ObjectDB.instance);

        // Recipes are skipped while the recipe list is empty. Items and status effects above are
        // still readied on such a pass.
        if (ObjectDB.instance.m_recipes == null ||
            ObjectDB.instance.m_recipes.Count == 0)
        {
            return;
        }

        ShadowCrossbowItemRegistration.RegisterShadowCrossbowRecipe();
        HelOathItemRegistration.RegisterHelOathRecipe();
        CestusItemRegistration.RegisterCestusRecipe();
        DelayedDoomItemRegistration.RegisterDelayedDoomChestRecipe();
        PitKingItemRegistration.RegisterPitKingChestRecipe();
        WoundedBeastItemRegistration.RegisterWoundedBeastCapeRecipe();
        PeltOfHelheimItemRegistration.RegisterRecipe();
        BerserkerItemRegistration.RegisterRecipe();
        BerserkerCloakItemRegistration.RegisterRecipe();
        BerserkerHelmetItemRegistration.RegisterRecipe();
        StaminaCapeItemRegistration.RegisterRecipe();
        // Upgrade recipes and the adamantine idol both depend on IdolRegistration.EnsureReady
        // returning true. When it returns false, both wait for a later pass.
        if (IdolRegistration.EnsureReady())
        {
            UpgradeRecipes.Register();
            AdamantineIdolRegistration.EnsureReady();
        }
    }
}
