/*
 * Shows a wrath aura on each player, driven by two values stored on the player's network object: a
 * wrath stage and an inferno level. The owning client writes these values. Register resets them,
 * Sync stores a clamped stage, and UpdatePlayer works out the inferno level for the local player.
 * Every client with a graphics device reads both values back in UpdatePlayer to build, replace or
 * fade out an aura object parented to the player. A rise in stage also fires a one-shot particle
 * pulse and a sound. Materials, textures and the fallback clip are built lazily and shared.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerWrathEffects
    {
        /// <summary>
        /// Keyed weakly by player, so an entry is dropped with its Player object without explicit
        /// removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, VisualState> Visuals =
            new ConditionalWeakTable<Player, VisualState>();
        /// <summary>
        /// If Character has no m_nview field, this is null and View returns null, so Sync and
        /// UpdatePlayer skip all network work.
        /// </summary>
        private static readonly FieldInfo NetworkViewField =
            AccessTools.Field(typeof(Character), "m_nview");
        /// <summary>
        /// Stored value is -1 for no inferno, or the level of 0 or more from CalculateInfernoLevel.
        /// </summary>
        private const string InfernoLevelZdoKey = "valrator_he_berserker_inferno_level";

        /// <summary>
        /// Records what is currently shown for one player; UpdatePlayer compares it with the
        /// networked values to decide whether to rebuild.
        /// </summary>
        private sealed class VisualState
        {
            internal GameObject Root;
            internal bool Inferno;
            internal BerserkerWrathAura Aura;
            /// <summary>
            /// Starts at -1 so a new state never matches, and its first stage counts as a rise that
            /// plays the pulse and sound.
            /// </summary>
            internal int Stage = -1;
        }

        /// <summary>
        /// Null until first requested, then reused by every aura, line and pulse.
        /// </summary>
        private static Material auraMaterial;
        private static Material lineMaterial;
        private static Texture2D auraTexture;
        private static Texture2D lineTexture;
        /// <summary>
        /// Built on the first stage sound; if building fails it stays null and is retried on the
        /// next sound.
        /// </summary>
        private static AudioClip stageFallback;

        /// <summary>
        /// False when Unity runs with no graphics device; UpdatePlayer then still writes the
        /// inferno level but creates no visuals.
        /// </summary>
        internal static bool CanRender
        {
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        internal static void Register(Player player, ZNetView view)
        {
            if (player == null || view == null || !view.IsValid()) return;
            // Only the owner writes, so clients that merely observe this player never overwrite
            // the owner's values.
            if (view.IsOwner())
            {
                view.GetZDO().Set("valrator_he_berserker_wrath_stage", 0);
                view.GetZDO().Set(InfernoLevelZdoKey, -1);
            }
        }

        internal static void Sync(Player player, int stage)
        {
            ZNetView view = View(player);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Clamped to 0..MaxWrathStage so readers never see an out-of-range stage; the ZDO is
            // written only when the value differs, then visuals refresh at once.
            stage = Mathf.Clamp(stage, 0, BerserkerState.MaxWrathStage);
            if (view.GetZDO().GetInt("valrator_he_berserker_wrath_stage", 0) != stage)
                view.GetZDO().Set("valrator_he_berserker_wrath_stage", stage);
            UpdatePlayer(player);
        }

        internal static void UpdatePlayer(Player player)
        {
            if (player == null) return;
            ZNetView view = View(player);
            // Only the owning local player computes the level, because the inputs come from local
            // runtime state; other clients receive it through the ZDO.
            if (view != null && view.IsValid() && view.IsOwner() && player == Player.m_localPlayer)
            {
                // A false result makes CalculateInfernoLevel return -1, clearing the inferno.
                bool ready = !player.IsDead() && BerserkerRuntime.State.Frenzy &&
                    BerserkerEquipment.Equipped(player) && BerserkerCloakRuntime.HasEquipped(player);
                int level = CalculateInfernoLevel(
                    BerserkerRuntime.Debt.Amount, BerserkerConfiguration.RagnarokMinimumDebtValue, ready);
                if (view.GetZDO().GetInt(InfernoLevelZdoKey, -1) != level)
                    view.GetZDO().Set(InfernoLevelZdoKey, level);
            }

            if (!CanRender) return;
            // A dead player or an invalid view counts as stage 0, which tears the aura down.
            int stage = view != null && view.IsValid() && !player.IsDead()
                ? Mathf.Clamp(view.GetZDO().GetInt("valrator_he_berserker_wrath_stage", 0), 0, BerserkerState.MaxWrathStage) : 0;
            // Inferno applies only at the maximum stage; below it the level is treated as -1
            // whatever the ZDO holds.
            int inferno = stage == BerserkerState.MaxWrathStage && view != null && view.IsValid()
                ? view.GetZDO().GetInt(InfernoLevelZdoKey, -1) : -1;
            bool isInferno = inferno >= 0;
            // At stage 0 with no existing entry there is nothing to remove, so no state is
            // allocated.
            if (stage <= 0 && !Visuals.TryGetValue(player, out _)) return;

            VisualState state = Visuals.GetValue(player, ignored => new VisualState());
            // Unchanged stage and inferno flag with a live root means nothing structural changed.
            // A root destroyed elsewhere compares equal to null and forces a rebuild. Only the
            // level can vary here, and the existing aura takes it directly.
            if (state.Stage == stage && state.Inferno == isInferno &&
                (stage <= 0 || state.Root != null))
            {
                if (isInferno && state.Aura != null) state.Aura.SetInfernoLevel(inferno);
                return;
            }

            // Captured before being overwritten so the pulse and sound fire only on a rise, not on
            // a drop or an inferno toggle at the same stage.
            int previousStage = state.Stage;
            // An old aura is handed to its 0.45 s fade-out; a root without an aura component is
            // destroyed at once.
            if (state.Root != null)
            {
                BerserkerWrathAura oldAura = state.Root.GetComponent<BerserkerWrathAura>();
                if (oldAura != null) oldAura.BeginFadeOut(0.45f);
                else UnityEngine.Object.Destroy(state.Root);
            }
            // Cleared even while the old object fades, so the fading object is no longer tracked
            // and a new one can exist beside it.
            state.Root = null;
            state.Aura = null;
            state.Stage = stage;
            state.Inferno = isInferno;
            if (stage <= 0) return;

            GameObject root = new GameObject("Berserker_WrathAura_" + stage);
            // With worldPositionStays false and a zero local position, the aura sits at the
            // player's origin and moves with it.
            root.transform.SetParent(player.transform, false);
            root.transform.localPosition = Vector3.zero;
            state.Aura = root.AddComponent<BerserkerWrathAura>();
            state.Aura.Initialize(stage, GetAuraMaterial(), GetLineMaterial(), inferno);
            state.Root = root;
            // Example: going from 2 to 3 plays both; going from 3 to 2, or toggling inferno at
            // stage 5, rebuilds silently.
            if (stage > previousStage)
            {
                PlayStagePulse(player.GetCenterPoint(), stage);
                PlayStageSound(player, stage);
            }
        }

        internal static float CaptureInfernoStrength(Player player)
        {
            // Prefers the live strength of the current inferno aura. Otherwise it computes one
            // from the current debt as if ready, passing -1 through when the debt is below the
            // minimum.
            if (player != null && Visuals.TryGetValue(player, out VisualState state) &&
                state.Inferno && state.Aura != null)
                return state.Aura.CurrentInfernoStrength;
            return BerserkerWrathAura.StrengthForLevel(
                CalculateInfernoLevel(BerserkerRuntime.Debt.Amount,
                    BerserkerConfiguration.RagnarokMinimumDebtValue, ready: true));
        }

        internal static int CalculateInfernoLevel(double debt, double minimumDebt, bool ready)
        {
            // Returns -1 when not ready, on NaN or infinite input, or on a non-positive minimum.
            // It also returns -1 when the debt falls short of the minimum by more than a 0.0001
            // tolerance.
            if (!ready || double.IsNaN(debt) || double.IsInfinity(debt) ||
                double.IsNaN(minimumDebt) || double.IsInfinity(minimumDebt) ||
                minimumDebt <= 0d || debt + 0.0001d < minimumDebt) return -1;
            // One level per full 100 above the minimum, capped so the cast cannot overflow.
            // Example: minimum 1000 and debt 1250 give floor(250/100) = 2. A debt of 999.99995
            // passes the tolerance and Max clamps to level 0.
            return (int)Math.Min(int.MaxValue,
                Math.Floor(Math.Max(0d, debt - minimumDebt) / 100d));
        }

        internal static LineRenderer MakeSoftLine(Transform parent, float width, int count, bool loop)
        {
            // Positions are local, so the line follows its parent; the caller must fill all count
            // points. Looped lines get no end caps because their ends join.
            GameObject go = new GameObject("Berserker_WrathLine");
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false; line.positionCount = count; line.loop = loop;
            line.sharedMaterial = GetLineMaterial();
            line.widthMultiplier = width;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCornerVertices = 4;
            line.numCapVertices = loop ? 0 : 5;
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }

        private static ZNetView View(Character character)
        {
            // Returns null for a null character, a missing field, or a value that is not a
            // ZNetView.
            return character == null || NetworkViewField == null
                ? null : NetworkViewField.GetValue(character) as ZNetView;
        }

        private static Material GetAuraMaterial()
        {
            if (auraMaterial != null) return auraMaterial;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            // Nothing is cached when no shader is found, so the next call tries again.
            if (shader == null) return null;
            auraTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { name = "Berserker_WrathParticle", filterMode = FilterMode.Bilinear,
              wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixels 0..63 onto -1..1 around 31.5, so the four central pixels sit
                    // symmetrically.
                    float nx = (x - 31.5f) / 31.5f;
                    float ny = (y - 31.5f) / 31.5f;
                    float radius = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha falls from 1 at the centre to 0 at radius 1 and stays 0 in the
                    // corners.
                    float alpha = Mathf.Clamp01(1f - radius);
                    // Smoothstep 3a² - 2a³ softens the falloff: 0.5 stays 0.5 and 0.25 becomes
                    // 0.15625.
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
                }
            auraTexture.SetPixels(pixels);
            auraTexture.Apply();
            auraMaterial = new Material(shader)
            { name = "Berserker_WrathAuraMaterial", mainTexture = auraTexture };
            return auraMaterial;
        }

        private static Material GetLineMaterial()
        {
            if (lineMaterial != null) return lineMaterial;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            // The aura material uses the same shader lookup, so in this case it also yields null.
            if (shader == null) return GetAuraMaterial();
            lineTexture = new Texture2D(64, 16, TextureFormat.RGBA32, false)
            { name = "Berserker_WrathRibbon", filterMode = FilterMode.Bilinear,
              wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[64 * 16];
            for (int y = 0; y < 16; y++)
            {
                // Alpha varies only across the 16-pixel height, giving a soft-edged ribbon when
                // stretched along a line. Row 0 gets 0, and row 7 gives 0.933, which becomes 0.987
                // after smoothstep.
                float edge = Mathf.Abs((y - 7.5f) / 7.5f);
                float alpha = Mathf.Clamp01(1f - edge);
                alpha = alpha * alpha * (3f - 2f * alpha);
                for (int x = 0; x < 64; x++) pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
            }
            lineTexture.SetPixels(pixels);
            lineTexture.Apply();
            lineMaterial = new Material(shader)
            { name = "Berserker_WrathLineMaterial", mainTexture = lineTexture };
            return lineMaterial;
        }

        private static void PlayStagePulse(Vector3 point, int stage)
        {
            // Fire-and-forget burst that scales with stage, with fixed brighter values from stage
            // 5. Example at stage 3: size 0.142, speed 0.94, alpha 0.70, shape radius 0.415, and
            // 26 particles emitted.
            GameObject go = new GameObject("Berserker_WrathStagePulse_" + stage);
            go.transform.position = point;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Cleared right after creation so nothing emits before the settings below are applied.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false;
            main.startLifetime = stage >= 5 ? 0.9f : 0.72f;
            main.startSize = 0.1f + stage * 0.014f;
            main.startSpeed = 0.7f + stage * 0.08f;
            main.startColor = stage >= 5
                ? new Color(1f, 0.26f, 0.08f, 0.88f) : new Color(0.86f, 0.10f, 0.04f, 0.46f + stage * 0.08f);
            main.maxParticles = 72;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.28f + stage * 0.045f;
            var color = ps.colorOverLifetime; color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[]
            {
                new GradientColorKey(stage >= 5 ? new Color(1f, 0.72f, 0.34f) : new Color(1f, 0.38f, 0.10f), 0f),
                new GradientColorKey(new Color(0.18f, 0.01f, 0.01f), 1f)
            }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(stage >= 5 ? 0.95f : 0.75f, 0.18f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = GetAuraMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            ps.Play(); ps.Emit(stage >= 5 ? 34 : 14 + stage * 4);
            // Destroyed shortly after the longest particle lifetime: 1.1 s against 0.9 s, or 0.95
            // s against 0.72 s.
            UnityEngine.Object.Destroy(go, stage >= 5 ? 1.1f : 0.95f);
        }

        /// <summary>
        /// Puts up to three sources on one temporary object fixed at the start point. The local
        /// player hears the body unspatialised and louder; other players hear it spatialised and
        /// quieter.
        /// </summary>
        private static void PlayStageSound(Player player, int stage)
        {
            if (player == null) return;
            if (stageFallback == null) stageFallback = BuildStageFallback();
            AudioClip bodyClip = stageFallback;
            AudioClip voiceClip = FindStageSound();
            if (bodyClip == null && voiceClip == null) return;
            bool local = player == Player.m_localPlayer;
            Vector3 point = player.GetCenterPoint() + Vector3.up * 0.55f;
            GameObject go = new GameObject("Berserker_WrathSound_" + stage);
            go.transform.position = point;
            // A muted SFX setting still yields a factor of 0.01.
            float globalVolume = Mathf.Max(0.01f, AudioMan.GetSFXVolume());
            float duration = 1.25f;

            if (bodyClip != null)
            {
                AudioSource body = go.AddComponent<AudioSource>();
                body.playOnAwake = false;
                body.clip = bodyClip;
                body.spatialBlend = local ? 0f : 0.72f;
                body.rolloffMode = AudioRolloffMode.Logarithmic;
                body.minDistance = 3f;
                body.maxDistance = 26f;
                body.dopplerLevel = 0f;
                // Example at stage 3: pitch 1.08 - 0.10 = 0.98, volume 0.97 locally or 0.345 for
                // others, before the SFX factor.
                body.pitch = stage >= 5 ? 0.76f : 1.08f - (stage - 1) * 0.05f;
                body.volume = Mathf.Min(1f, (local ? stage >= 5 ? 1f : 0.88f + stage * 0.03f :
                    stage >= 5 ? 0.48f : 0.24f + stage * 0.035f) * globalVolume);
                body.Play();
                // Lower pitch lengthens playback, so duration is length/pitch plus 0.25 s, never
                // under 1.25 s. The 0.58 s fallback at pitch 0.76 gives about 1.01 s, so 1.25 s
                // holds.
                duration = Mathf.Max(duration, bodyClip.length / Mathf.Max(0.01f, body.pitch) + 0.25f);
            }

            if (voiceClip != null)
            {
                AudioSource voice = go.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.clip = voiceClip;
                voice.spatialBlend = local ? 0.12f : 0.9f;
                voice.rolloffMode = AudioRolloffMode.Logarithmic;
                voice.minDistance = 3f;
                voice.maxDistance = 32f;
                voice.dopplerLevel = 0f;
                voice.pitch = stage >= 5 ? 0.84f : 0.96f - (stage - 1) * 0.035f;
                voice.volume = Mathf.Min(1f, (local ? stage >= 5 ? 0.68f : 0.48f + stage * 0.04f :
                    stage >= 5 ? 0.32f : 0.16f + stage * 0.03f) * globalVolume);
                // Starts 15 ms after the body when both play, and the duration adds that delay.
                voice.PlayDelayed(bodyClip != null ? 0.015f : 0f);
                duration = Mathf.Max(duration,
                    (bodyClip != null ? 0.015f : 0f) + voiceClip.length / Mathf.Max(0.01f, voice.pitch) + 0.25f);
            }

            if (stage >= 5)
            {
                AudioClip accent = FindAwakenedAccent();
                if (accent != null)
                {
                    AudioSource source = go.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.clip = accent;
                    source.spatialBlend = local ? 0.08f : 0.92f;
                    source.rolloffMode = AudioRolloffMode.Logarithmic;
                    source.minDistance = 3f;
                    source.maxDistance = 34f;
                    source.dopplerLevel = 0f;
                    source.pitch = 0.86f;
                    source.volume = Mathf.Min(1f, (local ? 0.58f : 0.24f) * globalVolume);
                    source.PlayDelayed(0.05f);
                    duration = Mathf.Max(duration, 0.05f + accent.length / source.pitch + 0.25f);
                }
            }
            // Removed only after the longest source, with its delay and pitch, has finished.
            UnityEngine.Object.Destroy(go, duration);
        }

        private static AudioClip FindStageSound()
        {
            // The first name whose prefab yields a clip wins; the result is null if none do or
            // ZNetScene is not yet available.
            string[] names = { "sfx_fenring_alerted", "sfx_abomination_alerted", "sfx_blob_attack", "sfx_surtling_idle" };
            foreach (string name in names)
            {
                AudioClip clip = FromPrefab(ZNetScene.instance?.GetPrefab(name));
                if (clip != null) return clip;
            }
            return null;
        }

        private static AudioClip FindAwakenedAccent()
        {
            string[] names = { "sfx_gdking_alerted", "sfx_wraith_alerted", "sfx_dragon_hurt" };
            foreach (string name in names)
            {
                AudioClip clip = FromPrefab(ZNetScene.instance?.GetPrefab(name));
                if (clip != null) return clip;
            }
            return null;
        }

        private static AudioClip FromPrefab(GameObject prefab)
        {
            if (prefab == null) return null;
            // Prefers sources on ZSFX components, then any AudioSource, including inactive
            // children, and returns the first clip found.
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                AudioSource source = sfx != null ? sfx.GetComponent<AudioSource>() : null;
                if (source != null && source.clip != null) return source.clip;
            }
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (source != null && source.clip != null) return source.clip;
            }
            return null;
        }

        private static AudioClip BuildStageFallback()
        {
            // 0.58 s of mono audio at 22050 Hz is 12789 samples.
            int count = Mathf.RoundToInt(22050 * 0.58f);
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / 22050f;
                float noise = Mathf.PerlinNoise(t * 34f, 0.17f) * 2f - 1f;
                // The phase term (92 - 30t)·t makes the low tone's pitch sink over time.
                float low = Mathf.Sin(2f * Mathf.PI * (92f - t * 30f) * t);
                float flesh = Mathf.Sin(2f * Mathf.PI * 184f * t) * 0.26f;
                // Rises linearly over 0.12 s, then falls to 0 at 0.58 s, the clip's end.
                float envelope = t < 0.12f ? t / 0.12f : Mathf.Clamp01(1f - (t - 0.12f) / 0.46f);
                // Peak magnitude stays under (0.58 + 0.0468 + 0.12) × 0.55 ≈ 0.41, so samples
                // never clip.
                samples[i] = (low * 0.58f + flesh * 0.18f + noise * 0.12f) * envelope * 0.55f;
            }
            AudioClip clip = AudioClip.Create("BerserkerWrathFallback", count, 1, 22050, false);
            // SetData is looked up with a (float[], int) signature. If it is missing or throws,
            // the clip is destroyed and null is returned, leaving only prefab clips.
            MethodInfo setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
            if (setData == null) { UnityEngine.Object.Destroy(clip); return null; }
            try { setData.Invoke(clip, new object[] { samples, 0 }); return clip; }
            catch (Exception) { UnityEngine.Object.Destroy(clip); return null; }
        }
    }
}
