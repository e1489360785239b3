/*
 * Clears the cached prefab and ItemDrop references held by the feature registration classes, so no
 * stale object survives a reset. Features that expose fields are nulled here directly, and the
 * others are reset through their own reset methods. Nothing is rebuilt by this method, so each
 * cache stays null until its feature fills it again.
 */
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.Brisingamen;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.DelayedDoom;
using HaldorExpansion.Features.HelOath;
using HaldorExpansion.Features.NornThread;
using HaldorExpansion.Features.PeltOfHelheim;
using HaldorExpansion.Features.PitKing;
using HaldorExpansion.Features.ShadowCrossbow;
using HaldorExpansion.Features.StaminaCape;
using HaldorExpansion.Features.WoundedBeast;

namespace HaldorExpansion.Integration
{
    internal static class ItemCacheReset
    {
        internal static void ResetItemCaches()
        {
            // Prefab and ItemDrop fields are cleared in pairs, so no feature keeps a drop
            // component whose prefab reference is gone.
            HelOathItemRegistration.HelOathPrefab = null;
            HelOathItemRegistration.HelOathItemDrop = null;
            BerserkerItemRegistration.Prefab = null;
            BerserkerItemRegistration.ItemDrop = null;
            StaminaCapeItemRegistration.ResetCaches();
            BerserkerCloakItemRegistration.ResetCaches();
            BerserkerHelmetItemRegistration.ResetCaches();
            BrisingamenItemRegistration.RingPrefab = null;
            BrisingamenItemRegistration.RingItemDrop = null;
            NornThreadItemRegistration.Prefab = null;
            NornThreadItemRegistration.NornThreadItemDrop = null;
            DelayedDoomItemRegistration.DelayedDoomChestPrefab = null;
            DelayedDoomItemRegistration.DelayedDoomChestItemDrop = null;
            PitKingItemRegistration.PitKingChestPrefab = null;
            PitKingItemRegistration.PitKingChestItemDrop = null;
            CestusItemRegistration.GritCestusPrefab = null;
            CestusItemRegistration.GritCestusItemDrop = null;
            ShadowCrossbowItemRegistration.ShadowCrossbowPrefab = null;
            ShadowCrossbowItemRegistration.ShadowCrossbowItemDrop = null;
            WoundedBeastRuntime.ResetWoundedBeastCapeState();
            PeltOfHelheimItemRegistration.ResetCaches();
            PeltOfHelheimStatus.ResetRegistration();
            // The two logged flags are set back to false together with the caches they accompany,
            // so the ring and Norn Thread logging runs again after the next registration.
            BrisingamenItemRegistration._ringReadyLogged = false;
            NornThreadItemRegistration._readyLogged = false;
        }
    }
}
