/*
 * Keeps one darkening storm for each casting player and turns them into a single darkness level
 * each frame, which then dims the environment settings the game is about to apply. Begin opens a
 * storm that follows the caster. Release pins it to a fixed center and sets how many meteors to
 * expect. MeteorImpact and Stop decide when recovery starts. Update blends the fade-in, fade-out
 * and distance falloff into the shared darkness field, and Apply reads that field to return a
 * dimmed Clone of the environment.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerRagnarokWeather
    {
        /// <summary>
        /// Distance is measured on x and z only; darkness is full within 58 units and reaches zero
        /// at 70.
        /// </summary>
        internal const float WeatherRadius = 70f;
        private const float EdgeBlendWidth = 12f;
        private const float DarkenSeconds = 2.0f;
        private const float RecoverSeconds = 2.5f;
        /// <summary>
        /// After Stop, late impacts are awaited this long before Update forces recovery.
        /// </summary>
        private const float LateImpactGraceSeconds = 3.5f;
        private const float MaximumStormSeconds = 45.0f;
        /// <summary>
        /// One storm per caster; Begin replaces an entry only once it has been released or has
        /// started fading.
        /// </summary>
        private static readonly Dictionary<Player, Storm> Storms = new Dictionary<Player, Storm>();
        /// <summary>
        /// Reused buffer so that finished storms are removed after the loop over Storms, not during
        /// it.
        /// </summary>
        private static readonly List<Player> Expired = new List<Player>();
        /// <summary>
        /// If a lookup yields null, IncreaseCloudOpacity skips that field.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CloudNight = AccessTools.Field(typeof(EnvSetup), "m_cloudOpacityNight");
        private static readonly System.Reflection.FieldInfo CloudMorning = AccessTools.Field(typeof(EnvSetup), "m_cloudOpacityMorning");
        private static readonly System.Reflection.FieldInfo CloudDay = AccessTools.Field(typeof(EnvSetup), "m_cloudOpacityDay");
        private static readonly System.Reflection.FieldInfo CloudEvening = AccessTools.Field(typeof(EnvSetup), "m_cloudOpacityEvening");
        /// <summary>
        /// Smoothed strength in 0..1, written by Update and read by Apply.
        /// </summary>
        private static float darkness;

        internal static void Begin(Player caster)
        {
            if (!BerserkerEffects.CanRender || caster == null) return;
            Storm storm;
            // An unreleased storm that is not fading is kept, so repeated Begin calls don't
            // restart its fade-in.
            if (Storms.TryGetValue(caster, out storm) && !storm.Released && storm.FadeStartedAt < 0.0f) return;
            Storms[caster] = new Storm { Caster = caster, Center = caster.transform.position, StartedAt = Time.time };
        }

        internal static void Release(Player caster, Vector3 center, int meteorCount)
        {
            if (!BerserkerEffects.CanRender || caster == null) return;
            Storm storm;
            if (!Storms.TryGetValue(caster, out storm))
            {
                // A Release without an earlier Begin creates the storm here, so its fade-in starts
                // now.
                Begin(caster);
                if (!Storms.TryGetValue(caster, out storm)) return;
            }
            storm.Center = center;
            storm.Released = true;
            // Negative counts become 0, which lets Stop start recovery at once instead of waiting
            // for impacts.
            storm.ExpectedImpacts = Mathf.Max(0, meteorCount);
        }

        internal static void MeteorImpact(Player caster)
        {
            if (caster == null) return;
            Storm storm;
            if (!Storms.TryGetValue(caster, out storm) || !storm.Released) return;
            storm.ReceivedImpacts++;
            // Recovery starts here only after Stop has been called; impacts before Stop only add
            // to the count, which Stop then checks.
            if (storm.StoppedAt >= 0.0f && storm.ExpectedImpacts > 0 && storm.ReceivedImpacts >= storm.ExpectedImpacts)
                BeginRecovery(storm);
        }

        internal static void Stop(Player caster)
        {
            if (caster == null) return;
            Storm storm;
            if (!Storms.TryGetValue(caster, out storm)) return;
            // A storm that was never released has no meteors to wait for, so it fades at once.
            if (!storm.Released) { BeginRecovery(storm); return; }
            if (storm.StoppedAt < 0.0f) storm.StoppedAt = Time.time;
            // Example: with 5 expected and 3 received at Stop, it waits for two more impacts or
            // 3.5 seconds, whichever comes first.
            if (storm.ExpectedImpacts <= 0 || storm.ReceivedImpacts >= storm.ExpectedImpacts) BeginRecovery(storm);
        }

        private static void BeginRecovery(Storm storm)
        {
            // Only the first call sets the time, so later triggers don't restart the fade.
            if (storm.FadeStartedAt < 0.0f) storm.FadeStartedAt = Time.time;
        }

        internal static void Update()
        {
            // Without a local player or environment manager, all storms are dropped and darkness
            // is zeroed.
            if (!BerserkerEffects.CanRender || Player.m_localPlayer == null || EnvMan.instance == null) { Reset(); return; }
            Vector3 playerPosition = Player.m_localPlayer.transform.position;
            float target = 0.0f, time = Time.time;
            Expired.Clear();
            foreach (KeyValuePair<Player, Storm> pair in Storms)
            {
                Storm storm = pair.Value;
                // Forces recovery when the caster is gone, the storm is older than 45 s, or the
                // grace period after Stop has run out.
                if (storm.Caster == null || time - storm.StartedAt > MaximumStormSeconds
                    || (storm.StoppedAt >= 0.0f && time - storm.StoppedAt >= LateImpactGraceSeconds))
                    BeginRecovery(storm);
                // Fade-in over 2 s: at 1 s the ratio is 0.5 and SmoothStep gives 0.5.
                float strength = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((time - storm.StartedAt) / DarkenSeconds));
                if (storm.FadeStartedAt >= 0.0f)
                {
                    float fade = Mathf.Clamp01((time - storm.FadeStartedAt) / RecoverSeconds);
                    strength *= 1.0f - Mathf.SmoothStep(0.0f, 1.0f, fade);
                    // After 2.5 s of fading this storm adds nothing, so it is queued for removal.
                    if (fade >= 1.0f) { Expired.Add(pair.Key); continue; }
                }
                // Before release the area follows the caster; afterwards it stays at the center
                // given to Release.
                Vector3 center = storm.Released || storm.Caster == null ? storm.Center : storm.Caster.transform.position;
                float dx = center.x - playerPosition.x, dz = center.z - playerPosition.z;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                // Example: at distance 64, (64 - 58) / 12 = 0.5, SmoothStep gives 0.5, and falloff
                // is 0.5; at 58 or less it is 1, and at 70 or more it is 0.
                float falloff = 1.0f - Mathf.SmoothStep(0.0f, 1.0f,
                    Mathf.Clamp01((distance - (WeatherRadius - EdgeBlendWidth)) / EdgeBlendWidth));
                // Overlapping storms don't add up; the strongest one wins.
                target = Mathf.Max(target, strength * falloff);
            }
            foreach (Player caster in Expired) Storms.Remove(caster);
            // Moves by at most deltaTime / 0.65 per frame, so a full swing from 0 to 1 takes 0.65
            // s, which softens jumps such as crossing the edge.
            darkness = Mathf.MoveTowards(darkness, target, Time.deltaTime / 0.65f);
            // Snaps tiny leftovers to zero so Apply stops altering the environment.
            if (darkness < 0.0001f) darkness = 0.0f;
        }

        internal static void Reset() { Storms.Clear(); Expired.Clear(); darkness = 0.0f; }

        internal static void Apply(ref EnvSetup environment)
        {
            if (environment == null || darkness <= 0.0f || !BerserkerEffects.CanRender) return;
            // Changes are made on the Clone result, which then replaces the ref.
            EnvSetup weather = environment.Clone();
            float s = Mathf.Clamp01(darkness);
            // Raises the value toward at least 0.94 and never lowers it; for example, 0.5 at s =
            // 0.5 becomes 0.72.
            weather.m_rainCloudAlpha = Mathf.Lerp(weather.m_rainCloudAlpha, Mathf.Max(weather.m_rainCloudAlpha, 0.94f), s);
            IncreaseCloudOpacity(weather, CloudNight, s);
            IncreaseCloudOpacity(weather, CloudMorning, s);
            IncreaseCloudOpacity(weather, CloudDay, s);
            IncreaseCloudOpacity(weather, CloudEvening, s);
            // Factor runs from 1 at zero darkness to 0.46 at full.
            weather.m_lightIntensityDay *= Mathf.Lerp(1.0f, 0.46f, s);
            weather.m_lightIntensityNight *= Mathf.Lerp(1.0f, 0.60f, s);
            weather.m_ambColorDay = Dim(weather.m_ambColorDay, s, 0.40f);
            weather.m_ambColorNight = Dim(weather.m_ambColorNight, s, 0.50f);
            weather.m_sunColorMorning = Dim(weather.m_sunColorMorning, s, 0.45f);
            weather.m_sunColorDay = Dim(weather.m_sunColorDay, s, 0.43f);
            weather.m_sunColorEvening = Dim(weather.m_sunColorEvening, s, 0.45f);
            weather.m_sunColorNight = Dim(weather.m_sunColorNight, s, 0.55f);
            weather.m_fogColorMorning = Dim(weather.m_fogColorMorning, s, 0.78f);
            weather.m_fogColorDay = Dim(weather.m_fogColorDay, s, 0.75f);
            weather.m_fogColorEvening = Dim(weather.m_fogColorEvening, s, 0.78f);
            weather.m_fogColorNight = Dim(weather.m_fogColorNight, s, 0.82f);
            weather.m_fogColorSunMorning = Dim(weather.m_fogColorSunMorning, s, 0.72f);
            weather.m_fogColorSunDay = Dim(weather.m_fogColorSunDay, s, 0.70f);
            weather.m_fogColorSunEvening = Dim(weather.m_fogColorSunEvening, s, 0.72f);
            weather.m_fogColorSunNight = Dim(weather.m_fogColorSunNight, s, 0.78f);
            environment = weather;
        }

        private static void IncreaseCloudOpacity(EnvSetup environment, System.Reflection.FieldInfo field, float strength)
        {
            // Skips missing or non-float fields so the cast below cannot fail.
            if (field == null || field.FieldType != typeof(float)) return;
            float value = (float)field.GetValue(environment);
            field.SetValue(environment, Mathf.Lerp(value, Mathf.Max(value, 0.94f), strength));
        }

        private static Color Dim(Color color, float strength, float multiplier)
        {
            // Example: strength 0.5 with multiplier 0.40 gives 0.7; alpha is kept.
            float value = Mathf.Lerp(1.0f, multiplier, strength);
            return new Color(color.r * value, color.g * value, color.b * value, color.a);
        }

        /// <summary>
        /// Per-caster state; -1 in StoppedAt or FadeStartedAt means that step has not happened yet.
        /// </summary>
        private sealed class Storm
        {
            internal Player Caster;
            internal Vector3 Center;
            internal float StartedAt;
            internal bool Released;
            internal int ExpectedImpacts;
            internal int ReceivedImpacts;
            internal float StoppedAt = -1.0f;
            internal float FadeStartedAt = -1.0f;
        }
    }
}
