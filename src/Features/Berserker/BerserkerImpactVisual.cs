/*
 * Draws a short-lived ground impact made of two expanding rings, six jittered spokes and two
 * one-shot particle bursts. Initialize builds every renderer once and records the spawn time.
 * Update then eases the ring radii, spoke scale and all colors from that time until the rings fade
 * out at Lifetime. The object removes itself shortly afterward. The meteor flag selects larger
 * bursts and wider rings, and a positive visual radius overrides the intensity-based ring size.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker;

internal sealed class BerserkerImpactVisual : MonoBehaviour
{
    private const float Lifetime = 0.72f;
    private LineRenderer[] rings;
    private LineRenderer[] spokes;
    private float bornAt;
    private float intensity;
    private bool meteor;
    private float exactRadius;

    internal void Initialize(float effectIntensity, bool meteorImpact, Material soft, Material solid, float visualRadius = 0f)
    {
        bornAt = Time.time;
        // Intensity is kept within 0.45 to 2 because it scales line widths, spoke length and ring
        // radius together.
        intensity = Mathf.Clamp(effectIntensity, 0.45f, 2f);
        meteor = meteorImpact;
        exactRadius = Mathf.Max(0f, visualRadius);
        rings = new LineRenderer[2];
        for (int i = 0; i < rings.Length; i++)
        {
            // The outer ring is thinner. At intensity 1, ring 0 gets 0.055 and ring 1 gets 0.039.
            rings[i] = BerserkerEffects.MakeLine(transform, solid, (0.055f - i * 0.016f) * intensity, 49, worldSpace: false);
            rings[i].loop = true;
        }
        spokes = new LineRenderer[6];
        for (int i = 0; i < spokes.Length; i++)
        {
            LineRenderer spoke = BerserkerEffects.MakeLine(transform, solid, 0.028f * intensity, 5, worldSpace: false);
            spokes[i] = spoke;
            // Spokes sit 60 degrees apart, each shifted up to 10 degrees so the pattern varies per
            // impact.
            float angle = 360f / spokes.Length * i + Random.Range(-10f, 10f);
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            for (int j = 0; j < spoke.positionCount; j++)
            {
                float t = j / (float)(spoke.positionCount - 1);
                // t runs from 0 to 1 across the points, so each spoke reaches 2.4 × intensity
                // along its direction with up to 0.16 of random sideways wobble per point.
                spoke.SetPosition(j, dir * t * 2.4f * intensity + side * Random.Range(-0.16f, 0.16f));
            }
        }
        ParticleSystem burst = BerserkerEffects.MakeParticles(transform, soft, false, meteor ? 0.7f : 0.5f, 0.045f, meteor ? 0.18f : 0.13f, meteor ? 2f : 1.5f, meteor ? 6.8f : 5.2f, 320);
        var main = burst.main;
        // World simulation keeps emitted particles where they spawned instead of following this
        // transform.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var shape = burst.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.16f;
        burst.Play();
        burst.Emit(meteor ? 118 : 82);
        ParticleSystem smoke = BerserkerEffects.MakeParticles(transform, soft, false, 0.86f, 0.1f, 0.28f, 0.25f, 1.1f, 160);
        var smokeMain = smoke.main;
        smokeMain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.004f, 0.006f, 0.62f), new Color(0.34f, 0.015f, 0.008f, 0.45f));
        smokeMain.simulationSpace = ParticleSystemSimulationSpace.World;
        var smokeShape = smoke.shape;
        smokeShape.shapeType = ParticleSystemShapeType.Sphere;
        smokeShape.radius = 0.32f;
        smoke.Play();
        smoke.Emit(meteor ? 48 : 30);
        // The rings are fully transparent at 0.72 s, so the object lingers 0.25 s longer before
        // removal.
        Destroy(gameObject, 0.97f);
    }

    private void Update()
    {
        // Update can run before Initialize has built the renderers, so it does nothing until then.
        if (rings == null) return;
        float age = Mathf.Clamp01((Time.time - bornAt) / Lifetime);
        // Ease-out curve: age 0.5 gives 0.75, so the rings expand fast and then slow down.
        float eased = 1f - (1f - age) * (1f - age);
        float alpha = 1f - age;
        // An explicit radius maps to a final outer-ring size near that radius. For example, 3.2
        // gives range 1 and a final ring 0 radius of 2.65.
        float visualRange = exactRadius > 0f ? exactRadius / 3.2f : (meteor ? 1.2f : 0.85f) * intensity;
        for (int ringIndex = 0; ringIndex < rings.Length; ringIndex++)
        {
            LineRenderer line = rings[ringIndex];
            if (line == null) continue;
            // Without a radius, a non-meteor impact at intensity 1 grows ring 0 from 0.2975 to
            // 2.2525 and ring 1 to 2.72.
            float radius = visualRange * (0.35f + eased * (2.3f + ringIndex * 0.55f));
            Color color = ringIndex == 0
                ? new Color(1f, 0.055f, 0.018f, alpha * 0.88f)
                : new Color(0.08f, 0.002f, 0.005f, alpha * 0.72f);
            line.startColor = line.endColor = color;
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i / (float)(line.positionCount - 1) * Mathf.PI * 2f;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.05f + ringIndex * 0.035f, Mathf.Sin(angle) * radius));
            }
        }
        if (spokes == null) return;
        for (int i = 0; i < spokes.Length; i++)
        {
            if (spokes[i] == null) continue;
            Color color = i % 2 == 0
                ? new Color(0.95f, 0.04f, 0.015f, alpha * 0.82f)
                : new Color(0.09f, 0.002f, 0.005f, alpha * 0.72f);
            spokes[i].startColor = spokes[i].endColor = color;
            // Spoke scale grows from 0.58 at spawn to 1.43 at Lifetime.
            spokes[i].transform.localScale = Vector3.one * (0.58f + eased * 0.85f);
        }
    }
}
