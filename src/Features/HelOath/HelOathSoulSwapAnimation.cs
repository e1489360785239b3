/*
 * Loads the soul swap animation clip from an asset bundle embedded in the assembly and passes it
 * to CestusFacebreakerAnimation for local and remote casts. Loading is tried once per process and
 * never in batch mode or without a graphics device. If that first try fails, clip stays null,
 * TryBegin returns false and the caller falls back to an instant swap. TeleportDelay and Duration
 * set the timing that the swap coroutine waits on.
 */
using UnityEngine;
using System;
using HaldorExpansion.Features.Cestus;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathSoulSwapAnimation
    {
        private const string Resource = "HaldorExpansion.Assets.haldor_soulswap";
        /// <summary>
        /// Seconds from cast start to the teleport; Duration is the full cast length in seconds.
        /// </summary>
        internal const float TeleportDelay = 0.125f;
        internal const float Duration = 0.33333334f;
        /// <summary>
        /// Set on the first LoadClip call, so a failed load is not retried.
        /// </summary>
        private static bool attempted;
        private static bool warned;
        private static AssetBundle bundle;
        private static AnimationClip clip;

        internal static void Prewarm()
        {
            if (!Application.isBatchMode && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) LoadClip();
        }

        internal static bool TryBegin(Player player)
            => LoadClip() && CestusFacebreakerAnimation.TryBeginSoulSwap(player, clip);

        internal static void BeginRemote(Player player)
        {
            // When the clip is unavailable, a remote start shows no animation.
            if (LoadClip()) CestusFacebreakerAnimation.BeginRemoteSoulSwap(player, clip, Duration);
        }

        internal static void End(Player player) => CestusFacebreakerAnimation.EndSoulSwap(player);
        internal static void EndRemote(Player player) => CestusFacebreakerAnimation.EndRemoteSoulSwap(player);

        /// <summary>
        /// Clips are searched in this order: one named "SoulSwap" or "valrator_soulswap"; then a
        /// "Scene" clip between 0.28 and 0.39 s long, a range that contains Duration; then the only
        /// clip, if there is just one. If none of these matches, loading fails.
        /// </summary>
        private static bool LoadClip()
        {
            if (attempted) return clip != null;
            attempted = true;
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || Application.isBatchMode)
                return false;
            try
            {
                using (System.IO.Stream stream = System.Reflection.Assembly
                    .GetExecutingAssembly().GetManifestResourceStream(Resource))
                {
                    if (stream == null) throw new System.IO.FileNotFoundException(Resource);
                    using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
                    {
                        // The resource stream is copied in full because LoadFromMemory takes a
                        // byte array.
                        stream.CopyTo(buffer);
                        bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                    }
                }
                if (bundle == null) throw new InvalidOperationException("Cannot open Soul Swap AssetBundle");
                AnimationClip[] clips = bundle.LoadAllAssets<AnimationClip>();
                // If the bundle lists no top-level clips, they are read as sub-assets of the
                // embedded FBX asset.
                if (clips == null || clips.Length == 0)
                    clips = bundle.LoadAssetWithSubAssets<AnimationClip>("assets/valrator_soulswap.fbx");
                if (clips != null) for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] != null && (clips[i].name == "SoulSwap"
                        || clips[i].name == "valrator_soulswap")) { clip = clips[i]; break; }
                }
                if (clip == null && clips != null) for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] != null && clips[i].name == "Scene" &&
                        clips[i].length > 0.28f && clips[i].length < 0.39f) { clip = clips[i]; break; }
                }
                if (clip == null && clips != null && clips.Length == 1) clip = clips[0];
                if (clip == null) throw new InvalidOperationException("SoulSwap AnimationClip was not found");
                return true;
            }
            catch (Exception error)
            {
                // Warns only once; each later call returns early through attempted.
                if (!warned) { warned = true; HaldorExpansionPlugin.Log?.LogWarning("[Soul Swap Animation] Clip unavailable; using instant swap: " + error.Message); }
                return false;
            }
        }
    }
}
