/*
 * Provides three Ragnarok effect components, each driven only by its own Initialize call and
 * per-frame updates. The cast visual pulses a ring around the caster and draws a world-space pair
 * of target rings sized to the impact radius. The target rings follow the player's current
 * position, and all of it fades in over the first part of the cast. StopFx, or the caster dying or
 * being gone, starts a fade and schedules removal. The release visual expands one ring, emits a
 * burst and spawns lightning. The meteor visual orients and starts its flight effects from
 * frame-to-frame movement and stops them when destroyed.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker;

internal sealed class BerserkerRagnarokCastVisual : MonoBehaviour
{
    private Player player;
    private Vector3 targetPoint;
    private float targetRadius;
    private LineRenderer ring;
    private LineRenderer targetRing;
    private LineRenderer targetInnerRing;
    private ParticleSystem rise;
    private float bornAt;
    private float duration;
    /// <summary>
    /// A value of -1 means not stopping. StopFx sets it once, and the fade is measured from that
    /// time.
    /// </summary>
    private float stopAt = -1f;
    private float stopDuration;

    internal void Initialize(Player owner, float impactRadius, float castDuration, Material soft, Material solid)
    {
        player = owner;
        targetPoint = player != null ? player.transform.position : transform.position;
        targetRadius = Mathf.Max(0.5f, impactRadius);
        // The duration is clamped to 0.2–10 s. The object is destroyed 0.8 s after the duration
        // even if StopFx is never called.
        duration = Mathf.Clamp(castDuration, 0.2f, 10f);
        bornAt = Time.time;
        ring = BerserkerEffects.MakeLine(transform, solid, 0.045f, 49, worldSpace: false);
        ring.loop = true;
        targetRing = BerserkerEffects.MakeLine(transform, solid, 0.07f, 65, worldSpace: true);
        targetRing.loop = true;
        targetInnerRing = BerserkerEffects.MakeLine(transform, soft, 0.13f, 65, worldSpace: true);
        targetInnerRing.loop = true;
        rise = BerserkerEffects.MakeParticles(transform, soft, true, 0.48f, 0.045f, 0.12f, 0.05f, 0.28f, 280);
        var emission = rise.emission;
        emission.rateOverTime = 74f;
        var shape = rise.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.62f;
        var velocity = rise.velocityOverLifetime;
        velocity.enabled = true;
        velocity.y = new ParticleSystem.MinMaxCurve(2.2f, 5.2f);
        rise.Play();
        Destroy(gameObject, duration + 0.8f);
    }

    internal void StopFx(float fadeDuration)
    {
        // The guard makes the call idempotent, so the per-frame call from Update after death does
        // not restart the fade or reschedule removal.
        if (stopAt >= 0f) return;
        stopAt = Time.time;
        stopDuration = Mathf.Max(0.08f, fadeDuration);
        if (rise != null)
        {
            rise.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        // This adds a second timed destroy alongside the one scheduled in Initialize.
        Destroy(gameObject, stopDuration + 0.38f);
    }

    private void Update()
    {
        if (player == null || player.IsDead())
        {
            StopFx(0.08f);
            return;
        }
        // The intro fade completes at 18% of the cast. For a 2 s cast, that is 0.36 s.
        float progress = Mathf.Clamp01((Time.time - bornAt) / Mathf.Max(0.1f, duration));
        float intro = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.18f));
        float exit = 1f;
        if (stopAt >= 0f)
        {
            // Exit drops linearly from 1 to 0 over stopDuration after StopFx.
            exit = 1f - Mathf.Clamp01((Time.time - stopAt) / stopDuration);
        }
        float alpha = intro * exit;
        if (ring != null)
        {
            // This local ring breathes between radius 0.78 and 1.02.
            float radius = 0.9f + Mathf.Sin(Time.time * 7.5f) * 0.12f;
            ring.startColor = ring.endColor = new Color(0.88f, 0.025f, 0.012f, 0.6f * alpha);
            for (int i = 0; i < ring.positionCount; i++)
            {
                float angle = i / (float)(ring.positionCount - 1) * Mathf.PI * 2f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.1f, Mathf.Sin(angle) * radius));
            }
        }
        UpdateCastTelegraph(alpha, progress);
    }

    private void UpdateCastTelegraph(float alpha, float castProgress)
    {
        // The point is re-read every frame, so the telegraph tracks the player while casting.
        targetPoint = player.transform.position;
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6.5f);
        // Stays 0 until 18% progress, then rises smoothly to 1 at cast end, brightening both
        // rings. At full alpha, the outer ring goes from 0.45–0.55 to 0.87–0.97.
        float finalHold = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, 1f, castProgress));
        float outerAlpha = alpha * (0.45f + finalHold * 0.42f + pulse * 0.10f);
        float innerAlpha = alpha * (0.13f + finalHold * 0.18f + pulse * 0.08f);
        float y = targetPoint.y + 0.08f;
        if (targetRing != null)
        {
            targetRing.startColor = targetRing.endColor = new Color(0.98f, 0.035f, 0.012f, outerAlpha);
            SetWorldCircle(targetRing, targetPoint, y, targetRadius);
        }
        if (targetInnerRing != null)
        {
            // The inner ring wobbles between 70% and 73.5% of the target radius. For example, a
            // radius of 4 gives 2.8 to 2.94.
            float innerRadius = targetRadius * (0.70f + pulse * 0.035f);
            targetInnerRing.startColor = targetInnerRing.endColor = new Color(0.12f, 0.002f, 0.006f, innerAlpha);
            SetWorldCircle(targetInnerRing, targetPoint, y + 0.015f, innerRadius);
        }
    }

    /// <summary>
    /// Writes absolute coordinates because the target rings were created in world space. Height
    /// comes in separately so the two rings can be offset vertically.
    /// </summary>
    private static void SetWorldCircle(LineRenderer line, Vector3 center, float y, float radius)
    {
        for (int i = 0; i < line.positionCount; i++)
        {
            float angle = i / (float)(line.positionCount - 1) * Mathf.PI * 2f;
            line.SetPosition(i, new Vector3(center.x + Mathf.Cos(angle) * radius, y, center.z + Mathf.Sin(angle) * radius));
        }
    }
}

internal sealed class BerserkerRagnarokReleaseVisual : MonoBehaviour
{
    private LineRenderer ring;
    private float bornAt;
    private float intensity;

    internal void Initialize(float effectIntensity, Material soft, Material solid)
    {
        // Intensity is limited to 1–2, scaling line width, final ring size and the lightning.
        intensity = Mathf.Clamp(effectIntensity, 1f, 2f);
        bornAt = Time.time;
        ring = BerserkerEffects.MakeLine(transform, solid, 0.075f * intensity, 57, worldSpace: false);
        ring.loop = true;
        ParticleSystem burst = BerserkerEffects.MakeParticles(transform, soft, false, 0.82f, 0.06f, 0.19f, 1f, 5.8f, 380);
        var shape = burst.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.45f;
        burst.Play();
        burst.Emit(145);
        BerserkerRagnarokFx.SpawnReleaseLightning(transform, intensity);
        Destroy(gameObject, 0.78f);
    }

    private void Update()
    {
        float age = Mathf.Clamp01((Time.time - bornAt) / 0.62f);
        float alpha = 1f - age;
        if (ring != null)
        {
            // Eases the ring out from 0.55 to 4 × intensity over 0.62 s, while alpha falls
            // linearly to 0.
            float radius = Mathf.Lerp(0.55f, 4f * intensity, 1f - (1f - age) * (1f - age));
            ring.startColor = ring.endColor = new Color(0.95f, 0.04f, 0.012f, 0.78f * alpha);
            for (int i = 0; i < ring.positionCount; i++)
            {
                float angle = i / (float)(ring.positionCount - 1) * Mathf.PI * 2f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.08f, Mathf.Sin(angle) * radius));
            }
        }
    }
}

internal sealed class BerserkerMeteorVisual : MonoBehaviour
{
    private float intensity = 1f;
    private Transform flightRoot;
    private Vector3 previousPosition;
    private bool initialized;
    private bool flightStarted;

    /// <summary>
    /// Repeated calls are ignored, so the flight effects are configured only once.
    /// </summary>
    internal void Initialize(float effectIntensity)
    {
        if (initialized)
        {
            return;
        }
        initialized = true;
        intensity = Mathf.Clamp(effectIntensity, 1f, 1.8f);
        previousPosition = transform.position;
        flightRoot = BerserkerRagnarokMeteorFx.ConfigureFlight(gameObject, intensity);
    }

    /// <summary>
    /// Runs in LateUpdate so the frame's movement has already been applied before the delta is
    /// measured.
    /// </summary>
    private void LateUpdate()
    {
        Vector3 position = transform.position;
        Vector3 delta = position - previousPosition;

        if (flightRoot != null)
        {
            flightRoot.position = position;
        }

        // A squared distance of 0.000025 is 0.005 units per frame; smaller moves keep the previous
        // orientation.
        if (flightRoot != null && delta.sqrMagnitude > 0.000025f)
        {
            Vector3 trailDirection = -delta.normalized;
            // When the trail is nearly vertical, right is used as the up hint, because
            // LookRotation has no usable roll with up parallel to forward.
            Vector3 viewUp = Mathf.Abs(Vector3.Dot(trailDirection, Vector3.up)) > 0.94f
                ? Vector3.right
                : Vector3.up;
            flightRoot.rotation = Quaternion.LookRotation(trailDirection, viewUp);
            // The particles start on the first frame of real movement, not at spawn.
            if (!flightStarted)
            {
                foreach (ParticleSystem system in flightRoot.GetComponentsInChildren<ParticleSystem>())
                {
                    system.Play(false);
                }
                flightStarted = true;
            }
        }

        previousPosition = position;
    }

    private void OnDestroy()
    {
        BerserkerRagnarokMeteorFx.StopFlight(flightRoot);
    }
}
