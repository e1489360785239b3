/*
 * Plays an embedded two-variant sound for a player's Facebreaker cast and mirrors it on other
 * clients through a per-player RPC. The local caster calls StartCast, which starts playback
 * locally and broadcasts a start cue. SelectStagger later crossfades to the stagger variant and
 * broadcasts a stagger cue. Register hooks the RPC once per network view. Remote handlers replay a
 * cue only when it comes from the view's owner and concerns someone other than the local player.
 * Both clips are decoded on first use from gzip-compressed base64 PCM and shared by all players,
 * while playback state is kept per player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Cestus
{
    internal static class CestusFacebreakerAudio
    {
        /// <summary>
        /// Reflected private view field; if it is not found, GetView returns null, so nothing is
        /// registered or broadcast.
        /// </summary>
        private static readonly FieldInfo CharacterView = AccessTools.Field(typeof(Character), "m_nview");
        /// <summary>
        /// Looked up once by reflection; MakeClip throws if it is missing rather than creating a
        /// silent clip.
        /// </summary>
        private static readonly MethodInfo SetClipData = AccessTools.Method(typeof(AudioClip), "SetData",
            new[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Weak-keyed marker set that makes Register idempotent per view without keeping destroyed
        /// views alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetView, object> RegisteredViews =
            new ConditionalWeakTable<ZNetView, object>();
        /// <summary>
        /// One Playback per player, dropped along with the player object once it is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Playback> PlaybackByPlayer =
            new ConditionalWeakTable<Player, Playback>();
        /// <summary>
        /// Decoded on the first StartSound and reused by every later cast.
        /// </summary>
        private static AudioClip normalClip;
        private static AudioClip staggerClip;

        /// <summary>
        /// Every client registers and invokes the same name; the int payload is one of the two cue
        /// constants below.
        /// </summary>
        private const string SoundRpc = "valrator_he_cestus_facebreaker_sound_v2";
        private const int StartCue = 1;
        private const int StaggerCue = 2;
        private const float SoundMaxDistance = 48f;
        private const float SwitchFadeSeconds = 0.035f;

        internal const float SoundStartDelaySeconds = 0.1f;
        internal const float SoundVolume = 1f;

        /// <summary>
        /// Both sources start on the same scheduled time, with the stagger source silent, so
        /// switching variants is only a volume change and the two stay sample-aligned.
        /// </summary>
        private sealed class Playback
        {
            internal GameObject Root;
            internal AudioSource Normal;
            internal AudioSource Stagger;
            internal float Volume;
            internal Coroutine Transition;
            internal bool StaggerSelected;
        }

        private static ZNetView GetView(Player player)
        {
            return player == null || CharacterView == null ? null : CharacterView.GetValue(player) as ZNetView;
        }

        internal static void Register(Character character, ZNetView view = null)
        {
            Player player = character as Player;
            if (player == null)
            {
                return;
            }

            if (view == null)
            {
                view = GetView(player);
            }

            if (view == null || !view.IsValid() || RegisteredViews.TryGetValue(view, out _))
            {
                return;
            }

            view.Register<int>(SoundRpc, (sender, cue) =>
            {
                if (cue != StartCue && cue != StaggerCue)
                {
                    return;
                }

                // Cues count only if sent by the ZDO owner; the local player's own cues are
                // ignored, because StartCast and SelectStagger already played them before
                // broadcasting.
                if (view == null || !view.IsValid() || view.GetZDO() == null ||
                    view.GetZDO().GetOwner() != sender || player == Player.m_localPlayer)
                {
                    return;
                }

                if (cue == StartCue)
                {
                    StartSound(player, false);
                }
                else
                {
                    SwitchToStagger(player);
                }
            });
            RegisteredViews.Add(view, new object());
        }

        internal static void StartCast(Player caster)
        {
            // Only the living local player may start a cast sound; remote copies arrive through
            // the RPC instead.
            if (caster == null || caster != Player.m_localPlayer || caster.IsDead())
            {
                return;
            }

            StartSound(caster, true);
            Broadcast(caster, StartCue);
        }

        internal static void SelectStagger(Player caster)
        {
            if (caster == null || caster != Player.m_localPlayer || caster.IsDead())
            {
                return;
            }

            SwitchToStagger(caster);
            Broadcast(caster, StaggerCue);
        }

        private static void Broadcast(Player caster, int cue)
        {
            ZNetView view = GetView(caster);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, SoundRpc, cue);
            }
        }

        private static void StartSound(Player player, bool local)
        {
            if (player == null || Application.isBatchMode)
            {
                return;
            }

            // Remote casts more than 48 units away are skipped, and the check is bypassed when
            // there is no local player yet.
            if (!local && Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position, player.transform.position) > SoundMaxDistance)
            {
                return;
            }

            try
            {
                if (normalClip == null)
                {
                    normalClip = MakeClip("HE_Facebreaker_NoStagger_ExtraClean",
                        CestusFacebreakerAudioData.NoStaggerGzip, CestusFacebreakerAudioData.NoStaggerFrames);
                }

                if (staggerClip == null)
                {
                    staggerClip = MakeClip("HE_Facebreaker_WithStagger_ExtraClean",
                        CestusFacebreakerAudioData.WithStaggerGzip, CestusFacebreakerAudioData.WithStaggerFrames);
                }

                // A new cast cancels any running fade and destroys the previous root, so repeated
                // casts never stack sources.
                Playback playback = PlaybackByPlayer.GetValue(player, _ => new Playback());
                if (playback.Transition != null && HaldorExpansionPlugin.Instance != null)
                {
                    HaldorExpansionPlugin.Instance.StopCoroutine(playback.Transition);
                }

                playback.Transition = null;
                if (playback.Root != null)
                {
                    UnityEngine.Object.Destroy(playback.Root);
                }

                GameObject root = new GameObject("HE_Facebreaker_EmbeddedAudio");
                // Parenting keeps the 3D sound following the player as they move.
                root.transform.SetParent(player.transform, true);
                root.transform.position = player.GetCenterPoint();
                float volume = SoundVolume * AudioMan.GetSFXVolume();

                playback.Root = root;
                playback.Volume = volume;
                playback.StaggerSelected = false;
                playback.Normal = MakeSource(root, normalClip, local, volume);
                playback.Stagger = MakeSource(root, staggerClip, local, 0f);

                // Both sources are scheduled on the DSP clock 0.1 s ahead, with a floor of 0.02 s,
                // so they begin on the same sample.
                double start = AudioSettings.dspTime + Math.Max(0.02f, SoundStartDelaySeconds);
                playback.Normal.PlayScheduled(start);
                playback.Stagger.PlayScheduled(start);

                // Lifetime is the delay plus the stagger clip length plus 0.5 s; for example, a 2
                // s clip gives the root 2.6 s.
                UnityEngine.Object.Destroy(root, SoundStartDelaySeconds + staggerClip.length + 0.5f);
            }
            catch (Exception exception)
            {
                // Any decode or audio error only logs a warning; a clip that failed stays null and
                // is retried on the next cast.
                HaldorExpansionPlugin.Log?.LogWarning("[Facebreaker Audio] " + exception.Message);
            }
        }

        private static void SwitchToStagger(Player player)
        {
            if (player == null || Application.isBatchMode)
            {
                return;
            }

            Playback playback;
            // This runs at most once per StartSound; it does nothing when there is no playback,
            // when the root has already been destroyed, or when stagger is already selected.
            if (!PlaybackByPlayer.TryGetValue(player, out playback) || playback.Root == null ||
                playback.StaggerSelected || playback.Normal == null || playback.Stagger == null)
            {
                return;
            }

            playback.StaggerSelected = true;
            // Without a plugin instance to host the coroutine, the switch becomes an immediate
            // hard cut.
            if (HaldorExpansionPlugin.Instance != null)
            {
                playback.Transition = HaldorExpansionPlugin.Instance.StartCoroutine(FadeToStagger(playback));
            }
            else
            {
                playback.Normal.volume = 0f;
                playback.Stagger.volume = playback.Volume;
            }
        }

        private static IEnumerator FadeToStagger(Playback playback)
        {
            float elapsed = 0f;
            // Unscaled time keeps the 35 ms fade running under time scaling. At 60 fps, alpha goes
            // 0.48, then 0.95, then clamps to 1 on the third frame. The loop stops early if the
            // root is destroyed.
            while (elapsed < SwitchFadeSeconds && playback.Root != null)
            {
                elapsed += Time.unscaledDeltaTime;
                float alpha = Mathf.Clamp01(elapsed / SwitchFadeSeconds);
                playback.Normal.volume = playback.Volume * (1f - alpha);
                playback.Stagger.volume = playback.Volume * alpha;
                yield return null;
            }

            // Sets exact final volumes, unless the root is gone and the sources with it.
            if (playback.Root != null)
            {
                playback.Normal.volume = 0f;
                playback.Stagger.volume = playback.Volume;
            }

            playback.Transition = null;
        }

        private static AudioSource MakeSource(GameObject root, AudioClip clip, bool local, float volume)
        {
            AudioSource source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.loop = false;
            source.pitch = 1f;
            // The caster hears the sound in 2D; others hear it in 3D with logarithmic rolloff
            // between 3.5 and 48 units.
            source.spatialBlend = local ? 0f : 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 3.5f;
            source.maxDistance = SoundMaxDistance;
            source.dopplerLevel = 0f;
            source.volume = volume;
            return source;
        }

        private static AudioClip MakeClip(string name, string[] gzipChunks, int frameCount)
        {
            // 16-bit PCM takes two bytes per sample per channel, so 48000 stereo frames need
            // 192000 bytes.
            int byteCount = frameCount * CestusFacebreakerAudioData.Channels * 2;
            byte[] pcm = new byte[byteCount];
            using (MemoryStream encoded = new MemoryStream(Convert.FromBase64String(string.Concat(gzipChunks)), false))
            using (System.IO.Compression.GZipStream gzip =
                new System.IO.Compression.GZipStream(encoded, System.IO.Compression.CompressionMode.Decompress))
            {
                int offset = 0;
                // Reads loop because a single Read may return fewer bytes than requested; a zero
                // read before the buffer is full means the data is truncated.
                while (offset < byteCount)
                {
                    int read = gzip.Read(pcm, offset, byteCount - offset);
                    if (read == 0)
                    {
                        throw new InvalidDataException("Truncated embedded Facebreaker audio: " + name);
                    }

                    offset += read;
                }

                // Any byte left after the declared length means the payload does not match the
                // frame count.
                if (gzip.ReadByte() != -1)
                {
                    throw new InvalidDataException("Oversized embedded Facebreaker audio: " + name);
                }
            }

            float[] samples = new float[byteCount / 2];
            for (int i = 0, b = 0; i < samples.Length; ++i, b += 2)
            {
                // Little-endian signed 16-bit samples are scaled into [-1, 1). Bytes 00 80 give
                // -32768, which maps to -1.0, and FF 7F give 32767, which maps to about 0.99997.
                short value = unchecked((short)(pcm[b] | (pcm[b + 1] << 8)));
                samples[i] = value / 32768f;
            }

            // A non-streamed clip of frameCount frames, interleaved across the data's channel
            // count.
            AudioClip clip = AudioClip.Create(name, frameCount, CestusFacebreakerAudioData.Channels, CestusFacebreakerAudioData.SampleRate, false);
            if (SetClipData == null)
            {
                throw new MissingMethodException("AudioClip.SetData(float[], int) was not found");
            }

            // Data is written at offset 0, and a false result is treated as a failure.
            if (!(bool)SetClipData.Invoke(clip, new object[] { samples, 0 }))
            {
                throw new InvalidOperationException("AudioClip.SetData failed for " + name);
            }

            return clip;
        }
    }
}
