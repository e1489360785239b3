/*
 * Plays the soul swap visuals: an aura flash on a player or ghost, and a short spiralling line
 * between the old and new foot points. Each entry point returns early when no graphics device
 * exists and catches exceptions, logging only the first, so an effect failure never escapes to the
 * caller. The player aura is a component reused on the player, and each line effect is its own
 * GameObject that destroys itself.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathSoulSwapEffects
    {
        /// <summary>
        /// Set after the first logged failure, so later failures stay silent for the rest of the
        /// session.
        /// </summary>
        private static bool loggedRenderFailure;
        /// <summary>
        /// A Null device type means nothing can render, so every effect is skipped.
        /// </summary>
        private static bool CanRender => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        // A swapped ghost's aura is requested by the swap path itself.
        internal static void PlayGhostAura(HelOathGhostVisual ghost)
        {
            if (!CanRender || ghost == null) return;
            try { ghost.PlaySoulSwapAura(); }
            catch (Exception error) { LogFailure(error); }
        }

        /// <summary>
        /// Reuses the aura component already on the player and adds one only when missing; inactive
        /// players are skipped.
        /// </summary>
        internal static void BeginAura(Player player)
        {
            if (!CanRender) return;
            try
            {
                if (player == null || !player.gameObject.activeInHierarchy) return;
                var aura = player.GetComponent<HelOathSoulSwapPlayerAura>();
                if (aura == null) aura = player.gameObject.AddComponent<HelOathSoulSwapPlayerAura>();
                aura.Begin(player);
            }
            catch (Exception error) { LogFailure(error); }
        }

        /// <summary>
        /// Endpoints must be finite and at least 0.2 m apart (0.04 is 0.2 squared); the line is
        /// raised 0.95 m and its root sits at the midpoint.
        /// </summary>
        internal static void PlayVisuals(Player player, Vector3 fromFoot, Vector3 toFoot, bool startAura = true)
        {
            if (!CanRender) return;
            if (startAura) BeginAura(player);
            try
            {
                if (!Finite(fromFoot) || !Finite(toFoot) || (fromFoot - toFoot).sqrMagnitude < 0.04f) return;
                var root = new GameObject("HelOath_SoulSwapFx");
                Vector3 from = fromFoot + Vector3.up * 0.95f;
                Vector3 to = toFoot + Vector3.up * 0.95f;
                root.transform.position = (from + to) * 0.5f;
                root.AddComponent<HelOathSoulSwapFx>().Initialize(from, to, HelOathEffects.GetMaterial());
            }
            catch (Exception error) { LogFailure(error); }
        }

        private static void LogFailure(Exception error)
        {
            if (loggedRenderFailure) return;
            loggedRenderFailure = true;
            HaldorExpansionPlugin.Log?.LogWarning("[Hel Soul Swap FX] Visual-only error: " + error);
        }

        private static bool Finite(Vector3 point) => !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
    }

    /// <summary>
    /// Flashes the aura around a player, holds it for 0.16 seconds, fades it over 0.84 seconds,
    /// then disables itself; disabling suspends the aura and a later Begin resumes it.
    /// </summary>
    internal sealed class HelOathSoulSwapPlayerAura : MonoBehaviour
    {
        private const float Hold = 0.16f;
        private const float FadeSeconds = 0.84f;
        private HelOathGhostAura aura;
        private float beganAt;

        /// <summary>
        /// The aura is created once and reused; each call restarts the timer at full strength.
        /// </summary>
        internal void Begin(Player player)
        {
            if (aura == null)
            {
                aura = new HelOathGhostAura();
                aura.Initialize(player.transform, player.transform);
            }
            enabled = true;
            aura.Resume();
            beganAt = Time.time;
            aura.FlashSwap(1f, 0.05f);
            aura.SetFade(1f, false);
        }

        private void Update()
        {
            if (aura == null) return;
            // At 0.58 seconds after Begin, progress is (0.58 - 0.16) / 0.84 = 0.5 and the
            // smoothstep leaves half strength.
            float progress = Mathf.Clamp01((Time.time - beganAt - Hold) / FadeSeconds);
            float remaining = 1f - Mathf.SmoothStep(0f, 1f, progress);
            aura.SetFade(remaining, false);
            if (progress >= 1f) enabled = false;
        }

        private void OnDisable() { aura?.Suspend(); }
        private void OnDestroy() { DisposeAura(); }
        private void DisposeAura() { if (aura != null) { aura.Dispose(); aura = null; } }
    }

    // A brief line travels between the old and new foot point at chest height.
    internal sealed class HelOathSoulSwapFx : MonoBehaviour
    {
        private const int BeamPoints = 24;
        private const float Duration = 0.44f;
        private readonly Vector3[] beamPoints = new Vector3[BeamPoints];
        private Vector3 from;
        private Vector3 to;
        private Vector3 side;
        private Vector3 normal;
        private LineRenderer beam;
        private float bornAt;

        /// <summary>
        /// Endpoints are stored relative to the root, and side and normal are built at right angles
        /// to the line so the spiral can bend it sideways.
        /// </summary>
        internal void Initialize(Vector3 fromWorld, Vector3 toWorld, Material material)
        {
            bornAt = Time.time;
            from = transform.InverseTransformPoint(fromWorld);
            to = transform.InverseTransformPoint(toWorld);
            Vector3 direction = (to - from).sqrMagnitude > 0.0001f ? (to - from).normalized : Vector3.forward;
            side = Vector3.Cross(direction, Vector3.up);
            // A vertical line makes the cross product with up vanish, so right is used instead.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(direction, Vector3.right);
            side.Normalize();
            normal = Vector3.Cross(direction, side).normalized;
            beam = HelOathEffects.Line(transform, material, 0.085f, BeamPoints);
            beam.numCornerVertices = 5;
            beam.numCapVertices = 4;
            beam.textureMode = LineTextureMode.Stretch;
            beam.alignment = LineAlignment.View;
        }

        private void Update()
        {
            float age = Time.time - bornAt;
            float progress = Mathf.Clamp01(age / Duration);
            if (progress >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
            // Strength stays full for the first 12 percent of the 0.44 seconds, then eases to
            // zero.
            float energy = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Clamp01((progress - 0.12f) / 0.88f));
            float spiral = Mathf.Lerp(0.34f, 0.05f, progress);
            float width = Mathf.Lerp(1.15f, 0.35f, progress);
            for (int index = 0; index < BeamPoints; index++)
            {
                float along = index / (float)(BeamPoints - 1);
                Vector3 point = Vector3.Lerp(from, to, along);
                float phase = age * 28f;
                float first = Mathf.Sin(along * Mathf.PI * 3f + phase) * spiral;
                float second = Mathf.Cos(along * Mathf.PI * 2f - age * 22f) * spiral * 0.45f;
                // The arc weight is zero at both ends, so the spiral never moves the endpoints,
                // and it peaks at the middle.
                float arc = Mathf.Sin(along * Mathf.PI);
                point += side * first * arc * width;
                point += normal * second * arc;
                beamPoints[index] = point;
            }
            beam.SetPositions(beamPoints);
            // Width narrows from 0.16 to 0.025 and flickers by 8 percent.
            beam.widthMultiplier = Mathf.Lerp(0.16f, 0.025f, progress) * (0.92f + 0.08f * Mathf.Sin(age * 45f));
            Color color = new Color(0.56f, 0.94f, 1f, energy * 0.95f);
            beam.startColor = beam.endColor = color;
        }
    }
}
