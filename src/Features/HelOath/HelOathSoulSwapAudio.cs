/*
 * Builds the teleport sound once from embedded base64 gzip chunks and plays it for each cast on a
 * short-lived GameObject. Local casts play as 2D sound at a higher volume. Remote casts play as 3D
 * sound, and only when they land within MaxDistance of the local player. A per-player Playback
 * entry replaces a sound that is still playing when the same player casts again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.HelOath
{
    /// <summary>
    /// The teleport sound, embedded as gzip-compressed 16-bit 44.1 kHz stereo PCM.
    /// The clip is uploaded once; every swap starts a transient AudioSource.
    /// </summary>
    internal static class HelOathSoulSwapAudio
    {
        /// <summary>
        /// Remote sounds farther than this from the local player are skipped. The same value is the
        /// AudioSource's rolloff limit.
        /// </summary>
        private const float MaxDistance = 48f;
        internal const float SoundDelay = 0f;
        internal const float LocalVolume = .95f;
        internal const float RemoteVolume = .78f;
        /// <summary>
        /// AudioClip.SetData(float[], int) is called by reflection, and its bool result decides
        /// whether the upload succeeded.
        /// </summary>
        private static readonly MethodInfo SetClipData = AccessTools.Method(typeof(AudioClip), "SetData", new Type[]{typeof(float[]), typeof(int)});
        private static readonly ConditionalWeakTable<Player, Playback> PlaybackByPlayer = new ConditionalWeakTable<Player, Playback>();
        private static AudioClip clip;
        private static bool loggedFailure;
        /// <summary>
        /// Limits loading to one try; after a failure the clip stays null and every Play returns
        /// early.
        /// </summary>
        private static bool attemptedLoad;

        private sealed class Playback
        {
            internal GameObject Root;
        }

        internal static void Prewarm() => EnsureClip();

        private static bool EnsureClip()
        {
            if (clip != null) return true;
            if (attemptedLoad || Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return false;
            attemptedLoad = true;
            try { clip = CreateClip(); }
            catch (Exception error) { LogFailure(error); }
            return clip != null;
        }

        private static void LogFailure(Exception error)
        {
            if (loggedFailure) return;
            loggedFailure = true;
            HaldorExpansionPlugin.Log?.LogWarning("[Hel Soul Swap Audio] " + error);
        }

        internal static void Play(Player player, Vector3 destination, float delay = SoundDelay)
        {
            if (player == null || Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            bool local = player == Player.m_localPlayer;
            if (!local && Player.m_localPlayer != null &&
                (destination - Player.m_localPlayer.transform.position).sqrMagnitude > MaxDistance * MaxDistance) return;
            if (!EnsureClip()) return;

            GameObject root = null;
            try
            {
                // The weak table creates a Playback the first time a player sounds, and each later
                // sound reuses it.
                Playback playback = PlaybackByPlayer.GetValue(player, _ => new Playback());
                // Re-casting while an earlier sound still plays must not stack another sound.
                if (playback.Root != null) UnityEngine.Object.Destroy(playback.Root);
                root = new GameObject("HelOath_SoulSwapSound");
                root.transform.position = destination + Vector3.up;
                playback.Root = root;
                AudioSource source = root.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.clip = clip;
                // A local sound is 2D, so it is heard equally wherever it sits; a remote sound is
                // positioned one unit above its landing point.
                source.spatialBlend = local ? 0f : 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 3f;
                source.maxDistance = MaxDistance;
                source.dopplerLevel = 0f;
                source.volume = (local ? LocalVolume : RemoteVolume) * AudioMan.GetSFXVolume();
                float outputDelay = Mathf.Max(0f, delay);
                // A negative delay starts the effect part-way through.
                int alignedStart = delay < 0f ? Mathf.Clamp(Mathf.RoundToInt(-delay * clip.frequency),
                                                            0, clip.samples - 1) : 0;
                if (alignedStart > 0) source.timeSamples = alignedStart;
                if (outputDelay > 0f) source.PlayDelayed(outputDelay);
                else source.Play();
                // Lifetime is the remaining clip length plus the delay plus a 0.25 s margin. A 1.0
                // s clip started 0.1 s in with no delay is destroyed after 1.15 s.
                float playLength = clip.length - alignedStart / (float)clip.frequency;
                UnityEngine.Object.Destroy(root, playLength + outputDelay + .25f);
            }
            catch (Exception error)
            {
                if (root != null) UnityEngine.Object.Destroy(root);
                LogFailure(error);
            }
        }

        /// <summary>
        /// Decompresses exactly payload.Length bytes. A stream that ends early or has bytes left
        /// over throws, so EnsureClip logs the error and the clip stays null.
        /// </summary>
        private static AudioClip CreateClip()
        {
            byte[] payload;
            using (MemoryStream source = new MemoryStream(Convert.FromBase64String(
                string.Concat(HelOathSoulSwapAudioData.GzipChunks)), false))
            using (GZipStream gzip = new GZipStream(source, CompressionMode.Decompress))
            {
                payload = new byte[294944]; int offset = 0;
                while (offset < payload.Length)
                {
                    int read = gzip.Read(payload, offset, payload.Length - offset);
                    if (read == 0) throw new InvalidDataException("Truncated embedded Soul Swap sound");
                    offset += read;
                }
                if (gzip.ReadByte() >= 0) throw new InvalidDataException("Oversized embedded Soul Swap sound");
            }

            // Each 16-bit sample takes two bytes, so there are half as many floats as payload
            // bytes.
            float[] samples = new float[294944/2];
            for (int i = 0, source = 0; i < samples.Length; i++, source += 2)
            {
                // Little-endian signed 16-bit values, divided by 32768 so they fall in [-1, 1).
                short pcm = (short)(payload[source] | (payload[source + 1] << 8));
                samples[i] = pcm / 32768f;
            }
            // Frames, channels and rate come from the data class, and the float array stays
            // interleaved by channel as SetData expects.
            AudioClip result = AudioClip.Create("HelOath_SoulSwap_Teleport", HelOathSoulSwapAudioData.Frames, HelOathSoulSwapAudioData.Channels, HelOathSoulSwapAudioData.SampleRate, false);
            try
            {
                if (SetClipData == null || !(bool)SetClipData.Invoke(result, new object[]{ samples, 0 }))
                    throw new InvalidOperationException("Unable to upload embedded Soul Swap audio samples");
                return result;
            }
            catch { if (result != null) UnityEngine.Object.Destroy(result); throw; }
        }
    }
}
