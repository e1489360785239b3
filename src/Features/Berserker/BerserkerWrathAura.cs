/*
 * Builds and animates a layered fire-and-smoke aura of child particle systems around its object,
 * scaled by a wrath stage that Initialize clamps to 1 through BerserkerState.MaxWrathStage.
 * Initialize picks one of three looks in order: a strength-driven inferno when a debt level is
 * given and the torn flame material exists; clones of the Thunderblood battleaxe cloud effect when
 * that prefab path resolves; otherwise procedural smoke, embers, flame jets and line wisps. After
 * setup, Update runs a short fade-in, eases the inferno toward the strength set by
 * SetInfernoLevel, pulses the inferno light and redraws the wisps. BeginFadeOut stops all
 * emission, fades the light and wisps, and destroys the object once the remaining particles have
 * had time to die.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.Berserker;

/// <summary>
/// Lives on the aura's root object; every emitter and light it builds is parented here, so
/// destroying this object removes the whole effect.
/// </summary>
internal sealed class BerserkerWrathAura : MonoBehaviour
{
    /// <summary>
    /// Each Inferno Min/Max pair is the value at inferno strength 0 and at strength 1, blended
    /// linearly by the strength from StrengthForLevel.
    /// </summary>
    private const float InfernoBrightnessMin = 0.62f;
    private const float InfernoBrightnessMax = 1.0f;
    private const float InfernoSaturationMin = 0.8f;
    private const float InfernoSaturationMax = 1.0f;
    private const float InfernoOpacityMin = 0.42f;
    private const float InfernoOpacityMax = 0.68f;
    /// <summary>
    /// Debt level at which StrengthForLevel returns exactly 0.5.
    /// </summary>
    private const float InfernoHalfStrengthExtraStacks = 5.0f;
    private const float InfernoSizeMin = 0.85f;
    private const float InfernoSizeMax = 1.25f;
    private const float InfernoEmissionMin = 11.0f;
    private const float InfernoEmissionMax = 20.0f;
    private const float InfernoLightMin = 0.24f;
    private const float InfernoLightMax = 0.7f;
    /// <summary>
    /// Point count requested for each wisp line; UpdateWisp spreads these points evenly from the
    /// root to the top of the spiral.
    /// </summary>
    private const int WispPoints = 32;

    /// <summary>
    /// Only the procedural look at stages below 5 fills these two slots; in every other case they
    /// stay null, and UpdateWisp skips null entries.
    /// </summary>
    private readonly LineRenderer[] wisps = new LineRenderer[2];
    /// <summary>
    /// Holds only the inferno emitters, so ApplyInfernoStrength can retune them together; the other
    /// looks never add to it.
    /// </summary>
    private readonly List<ParticleSystem> infernoFlames = new List<ParticleSystem>(13);
    /// <summary>
    /// Clamped once in Initialize, then read by every builder and by UpdateWisp to scale rates,
    /// sizes, alphas and wisp height.
    /// </summary>
    private int stage;
    /// <summary>
    /// Time of Initialize; Update measures the 0.22 second fade-in from it.
    /// </summary>
    private float bornAt;
    /// <summary>
    /// Set by BeginFadeOut and never cleared, so a second fade request is ignored and inferno
    /// strength stops changing.
    /// </summary>
    private bool fadingOut;
    private float fadeStarted;
    private float fadeDuration;
    /// <summary>
    /// Non-null only when the inferno look was built; Update uses this as the sign that inferno
    /// strength must be eased and the glow pulsed.
    /// </summary>
    private Light infernoGlow;
    /// <summary>
    /// Starts at -1 so that the first SetInfernoLevel call with any non-negative level computes a
    /// target instead of returning early.
    /// </summary>
    private int infernoLevel = -1;
    /// <summary>
    /// The eased strength that drives the glow; it moves toward infernoTargetStrength in Update,
    /// while infernoTargetStrength is set at once by SetInfernoLevel.
    /// </summary>
    private float infernoStrength;
    private float infernoTargetStrength;
    /// <summary>
    /// The last strength pushed into the emitters, so Update can skip rebuilding the gradient for
    /// changes smaller than 0.015.
    /// </summary>
    private float appliedInfernoStrength;

    /// <summary>
    /// A negative debtLevel, the default, skips the inferno. With a debt level the inferno starts
    /// at its target strength without easing in. Whichever look is built first returns, so only one
    /// look is ever created.
    /// </summary>
    internal void Initialize(int wrathStage, Material particleMaterial, Material lineMaterial, int debtLevel = -1)
    {
        // Stages outside the range are clamped, so stage is at least 1 from here on; a stage of 0
        // becomes 1.
        stage = Mathf.Clamp(wrathStage, 1, BerserkerState.MaxWrathStage);
        bornAt = Time.time;
        if (debtLevel >= 0 && TryCreateAwakenedInferno())
        {
            SetInfernoLevel(debtLevel);
            // Copies the target into the current strength so the inferno appears at full strength
            // for its level, rather than ramping up from 0 in Update.
            infernoStrength = infernoTargetStrength;
            // Must run here: the inferno emitters are created with color-over-lifetime enabled but
            // without a gradient, and this call sets the gradient, sizes, rates and glow color.
            ApplyInfernoStrength(infernoStrength);
            return;
        }
        if (TryCreateThunderbloodCloudAura())
        {
            return;
        }
        // Maps stage to a 0 to 1 blend, for example stage 3 gives 0.6, smokeRate 6 + 6.5 * 0.6 =
        // 9.9, smokeSize 0.996 and emberRate 4.76. Mathf.Lerp clamps its blend, so stages above 5
        // use the stage 5 values.
        float stageProgress = stage / 5f;
        float smokeRate = Mathf.Lerp(6f, 12.5f, stageProgress);
        float smokeSize = Mathf.Lerp(0.72f, 1.18f, stageProgress);
        float emberRate = Mathf.Lerp(2.6f, 6.2f, stageProgress);
        // In this procedural look, awakened is fixed at stage 5 or above, not tied to
        // MaxWrathStage as in the Thunderblood look.
        bool awakened = stage >= 5;

        // Eight smoke pockets are placed from the feet to above the head and mirrored left and
        // right. Each one scales the shared stage rate and size by its own factor, with the lower
        // and mid-body pockets a little denser than the top one.
        CreateSmokePocket(
            particleMaterial,
            new Vector3(0f, 0.18f, 0f),
            smokeRate * 1.10f,
            smokeSize * 1.08f,
            0.52f,
            awakened);
        CreateSmokePocket(
            particleMaterial,
            new Vector3(-0.42f, 0.46f, 0.06f),
            smokeRate * 1.05f,
            smokeSize,
            0.42f,
            awakened);
        CreateSmokePocket(
            particleMaterial,
            new Vector3(0.42f, 0.46f, 0.06f),
            smokeRate * 1.05f,
            smokeSize,
            0.42f,
            awakened);
        CreateSmokePocket(
            particleMaterial,
            new Vector3(0f, 0.86f, 0.36f),
            smokeRate * 1.12f,
            smokeSize * 1.16f,
            0.50f,
            awakened);
        CreateSmokePocket(
            particleMaterial,
            new Vector3(0f, 0.94f, -0.36f),
            smokeRate * 1.12f,
            smokeSize * 1.16f,
            0.50f,
            awakened);
        CreateSmokePocket(
            particleMaterial,
            new Vector3(-0.38f, 1.30f, 0f),
            smokeRate,
            smokeSize * 1.02f,
            0.36f,
            awakened);
        CreateSmokePocket(
            particleMaterial,
            new Vector3(0.38f, 1.30f, 0f),
            smokeRate,
            smokeSize * 1.02f,
            0.36f,
            awakened);
        CreateSmokePocket(
            particleMaterial,
            new Vector3(0f, 1.58f, 0f),
            smokeRate * 0.94f,
            smokeSize * 0.94f,
            0.40f,
            awakened);
        // The ember radius is fixed per pocket. Alpha grows with stage: at stage 3 this pocket
        // gets 0.16 + 0.09 = 0.25.
        CreateEmberPocket(
            particleMaterial,
            new Vector3(0f, 0.32f, 0f),
            emberRate * 0.8f,
            0.052f + stage * 0.004f,
            0.28f,
            0.16f + stage * 0.030f);
        CreateEmberPocket(
            particleMaterial,
            new Vector3(0f, 1.00f, 0f),
            emberRate * 0.95f,
            0.06f + stage * 0.004f,
            0.34f,
            0.18f + stage * 0.030f);
        // From stage 3 on, two more ember pockets are added near the shoulders, so stages 1 and 2
        // have two ember emitters and higher stages have four.
        if (stage >= 3)
        {
            CreateEmberPocket(
                particleMaterial,
                new Vector3(-0.22f, 1.24f, 0f),
                emberRate * 0.8f,
                0.066f,
                0.18f,
                0.18f + stage * 0.028f);
            CreateEmberPocket(
                particleMaterial,
                new Vector3(0.22f, 1.24f, 0f),
                emberRate * 0.8f,
                0.066f,
                0.18f,
                0.18f + stage * 0.028f);
        }
        // When awakened, the stage blend is replaced by fixed, stronger values. Otherwise, for
        // example at stage 2: 0.4 blend, flameRate 5.4 and brightness 0.892.
        float flameRate = awakened ? 10.5f : Mathf.Lerp(4.2f, 7.2f, stageProgress);
        // brightness scales each jet's minimum size, maximum size and emitter radius together, not
        // its color.
        float brightness = awakened ? 1.18f : Mathf.Lerp(0.82f, 1.00f, stageProgress);
        // Ten flame jets run from the feet to the crown, mirrored in pairs, with lower rate
        // factors toward the top so the upper body burns thinner.
        CreateFlameJet(
            particleMaterial,
            new Vector3(0f, 0f, 0f),
            flameRate * 1.00f,
            0.24f * brightness,
            0.46f * brightness,
            0.46f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(-0.34f, 0.18f, 0f),
            flameRate * 0.88f,
            0.18f * brightness,
            0.34f * brightness,
            0.26f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(0.34f, 0.18f, 0f),
            flameRate * 0.88f,
            0.18f * brightness,
            0.34f * brightness,
            0.26f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(-0.24f, 0.76f, 0.08f),
            flameRate * 0.82f,
            0.16f * brightness,
            0.30f * brightness,
            0.18f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(0.24f, 0.76f, 0.08f),
            flameRate * 0.82f,
            0.16f * brightness,
            0.30f * brightness,
            0.18f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(0f, 0.94f, 0.24f),
            flameRate * 0.92f,
            0.20f * brightness,
            0.38f * brightness,
            0.24f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(0f, 1.00f, -0.24f),
            flameRate * 0.92f,
            0.20f * brightness,
            0.38f * brightness,
            0.24f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(-0.18f, 1.38f, 0f),
            flameRate * 0.72f,
            0.15f * brightness,
            0.28f * brightness,
            0.16f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(0.18f, 1.38f, 0f),
            flameRate * 0.72f,
            0.15f * brightness,
            0.28f * brightness,
            0.16f * brightness,
            awakened);
        CreateFlameJet(
            particleMaterial,
            new Vector3(0f, 1.64f, 0f),
            flameRate * 0.62f,
            0.14f * brightness,
            0.26f * brightness,
            0.14f * brightness,
            awakened);
        // The extra crown emitter above the head exists only in the awakened procedural look.
        if (awakened)
        {
            CreateFlameCrown(particleMaterial);
        }
        // Because stage is clamped to at least 1, this reduces to stage below 5; awakened auras
        // get the crown instead of wisps.
        if (stage >= 1 && stage < 5)
        {
            for (int index = 0; index < wisps.Length; index++)
            {
                // Width steps with stage: 0.016 for stage 1, 0.019 for stages 2 and 3, and 0.022
                // for stage 4.
                float width = stage >= 4 ? 0.022f : stage >= 2 ? 0.019f : 0.016f;
                wisps[index] = BerserkerWrathEffects.MakeSoftLine(transform, width, WispPoints, false);
                // Starts fully transparent; UpdateWisp sets the real alpha every frame, keeping
                // the red-brown RGB set here.
                wisps[index].startColor = wisps[index].endColor = new Color(0.58f, 0.12f, 0.12f, 0f);
            }
        }
    }

    /// <summary>
    /// Returns false, having built nothing, when the torn flame material is missing, so Initialize
    /// falls through to the other looks. On success it creates 13 flame emitters and one point
    /// light whose intensity starts at 0 and is set each frame by Update.
    /// </summary>
    private bool TryCreateAwakenedInferno()
    {
        Material flameMaterial = BerserkerRagnarokMeteorFx.TornFlameMaterial();
        if (flameMaterial == null)
        {
            return false;
        }

        // Thirteen anchor points roughly outline a standing figure from the feet to above the
        // head. Each point's horizontal offset also sets which way its flames lean in
        // CreateInfernoFlames.
        Vector3[] flamePositions =
        {
            new Vector3(-0.25f, 0.12f, 0.02f),
            new Vector3(0.25f, 0.12f, 0.02f),
            new Vector3(-0.28f, 0.54f, 0f),
            new Vector3(0.28f, 0.54f, 0f),
            new Vector3(0f, 0.85f, 0.32f),
            new Vector3(0f, 0.85f, -0.32f),
            new Vector3(-0.53f, 1.03f, 0.02f),
            new Vector3(0.53f, 1.03f, 0.02f),
            new Vector3(-0.40f, 1.43f, 0f),
            new Vector3(0.40f, 1.43f, 0f),
            new Vector3(0f, 1.38f, 0.30f),
            new Vector3(0f, 1.38f, -0.30f),
            new Vector3(0f, 1.78f, 0f)
        };
        for (int index = 0; index < flamePositions.Length; index++)
        {
            // The index only makes the child names unique.
            CreateInfernoFlames(flameMaterial, flamePositions[index], index);
        }

        GameObject glowObject = new GameObject("Wrath_InfernoGlow");
        glowObject.transform.SetParent(transform, false);
        // The light sits near the chest height of the flame anchors; its color is replaced by
        // ApplyInfernoStrength.
        glowObject.transform.localPosition = Vector3.up * 1.05f;
        infernoGlow = glowObject.AddComponent<Light>();
        infernoGlow.type = LightType.Point;
        infernoGlow.color = new Color(1f, 0.18f, 0.045f);
        infernoGlow.range = 3.2f;
        infernoGlow.intensity = 0f;
        infernoGlow.shadows = LightShadows.None;
        return true;
    }

    /// <summary>
    /// Builds one looping, stretched flame emitter at center. Its start size, emission rate and
    /// color gradient set here are only defaults: ApplyInfernoStrength overwrites all three.
    /// </summary>
    private void CreateInfernoFlames(Material material, Vector3 center, int index)
    {
        GameObject emitter = new GameObject("Wrath_InfernoFlames_" + index);
        emitter.transform.SetParent(transform, false);
        emitter.transform.localPosition = center;
        ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
        // A newly added ParticleSystem is stopped and cleared first, so it is configured while
        // stopped and only starts at the Play call at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.48f, 0.82f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.30f, 0.52f);
        // Start speed is zero, so all motion comes from the velocity-over-lifetime and noise
        // modules below.
        main.startSpeed = 0f;
        main.startColor = Color.white;
        main.startRotation = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
        main.maxParticles = 24;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Local;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 16f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.20f;
        // This is the unit horizontal direction from the aura's axis to the emitter, so flames
        // drift outward. For center (-0.25, 0.12, 0.02), lateral is about (-0.997, 0, 0.08), which
        // gives an x velocity of about -0.50 to -0.26. An anchor on the axis, such as (0, 1.78,
        // 0), normalizes to zero and drifts only within ±0.12.
        Vector3 lateral = new Vector3(center.x, 0f, center.z).normalized;
        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = new ParticleSystem.MinMaxCurve(lateral.x * 0.38f - 0.12f, lateral.x * 0.38f + 0.12f);
        velocity.y = new ParticleSystem.MinMaxCurve(0.65f, 1.25f);
        velocity.z = new ParticleSystem.MinMaxCurve(lateral.z * 0.38f - 0.12f, lateral.z * 0.38f + 0.12f);

        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        noise.strength = new ParticleSystem.MinMaxCurve(0.23f);
        noise.frequency = 2.1f;
        noise.scrollSpeed = new ParticleSystem.MinMaxCurve(1.6f);
        noise.octaveCount = 2;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.damping = true;
        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.enabled = true;
        // Flames start at 55% of their start size, swell to full size at 18% of their life, then
        // shrink to 8% by death.
        size.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.55f),
                new Keyframe(0.18f, 1.0f),
                new Keyframe(1f, 0.08f)));

        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        // Stretch mode with these scales draws each particle as a tall tongue; a camera velocity
        // scale of 0 keeps camera motion from stretching it.
        renderer.lengthScale = 1.85f;
        renderer.velocityScale = 0.035f;
        renderer.cameraVelocityScale = 0f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        infernoFlames.Add(ps);
        // false plays only this system, not any child systems.
        ps.Play(false);
    }

    /// <summary>
    /// May be called again after Initialize to change the level; it only sets the target, and
    /// Update eases the visible strength toward it at 0.65 per second. Repeating the current level
    /// does nothing.
    /// </summary>
    internal void SetInfernoLevel(int level)
    {
        if (infernoLevel == level)
        {
            return;
        }

        infernoLevel = level;
        infernoTargetStrength = StrengthForLevel(level);
    }

    /// <summary>
    /// The eased strength, which can lag behind the target set by the last SetInfernoLevel call.
    /// </summary>
    internal float CurrentInfernoStrength => infernoStrength;

    /// <summary>
    /// Saturating curve level / (level + 5): level 0 gives 0, level 5 gives 0.5, level 15 gives
    /// 0.75, and it approaches but never reaches 1. Negative levels count as 0.
    /// </summary>
    internal static float StrengthForLevel(int level)
    {
        float clamped = Mathf.Max(0, level);
        // The 0.01 floor keeps the denominator positive at level 0 even if the half-strength
        // constant is set to 0 or less.
        float halfConcentration = Mathf.Max(0.01f, InfernoHalfStrengthExtraStacks);
        return clamped / (clamped + halfConcentration);
    }

    /// <summary>
    /// Dims and desaturates a color in HSV while keeping its hue. At strength 0, saturation is
    /// multiplied by 0.8 and brightness by 0.62; at strength 1, both are unchanged. Results are
    /// clamped to 0 to 1.
    /// </summary>
    private static Color TuneInfernoColor(Color color, float strength)
    {
        Color.RGBToHSV(color, out float hue, out float saturation, out float brightness);
        saturation = Mathf.Clamp01(saturation * Mathf.Lerp(InfernoSaturationMin, InfernoSaturationMax, strength));
        brightness = Mathf.Clamp01(brightness * Mathf.Lerp(InfernoBrightnessMin, InfernoBrightnessMax, strength));
        return Color.HSVToRGB(hue, saturation, brightness);
    }

    /// <summary>
    /// Builds the color-over-lifetime gradient for a strength clamped to 0 to 1. Higher strength
    /// moves the first two keys from deep red toward pale yellow and orange, and raises the peak
    /// alpha.
    /// </summary>
    internal static Gradient InfernoGradient(float strength)
    {
        strength = Mathf.Clamp01(strength);
        Color cherry = TuneInfernoColor(Color.Lerp(new Color(1f, 0.22f, 0.08f), new Color(1f, 0.88f, 0.48f), strength), strength);
        Color orange = TuneInfernoColor(Color.Lerp(new Color(0.85f, 0.055f, 0.025f), new Color(1f, 0.38f, 0.065f), strength), strength);
        // The peak alpha, for example 0.42 + 0.26 * 0.5 = 0.55 at strength 0.5. The curve holds
        // 70% of that, 0.385, at mid-life.
        float fadeInAlpha = Mathf.Clamp01(Mathf.Lerp(InfernoOpacityMin, InfernoOpacityMax, strength));
        Gradient gradient = new Gradient();
        // The last color key is not tuned by strength, so every flame dies to the same dark red at
        // any strength.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(cherry, 0f),
                new GradientColorKey(orange, 0.30f),
                new GradientColorKey(TuneInfernoColor(new Color(0.52f, 0.025f, 0.035f), strength), 0.75f),
                new GradientColorKey(new Color(0.18f, 0.005f, 0.012f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(fadeInAlpha, 0.10f),
                new GradientAlphaKey(fadeInAlpha * 0.7f, 0.48f),
                new GradientAlphaKey(0f, 1f)
            });
        return gradient;
    }

    /// <summary>
    /// Pushes one strength into every inferno emitter and the glow, and records it in
    /// appliedInfernoStrength for Update's threshold check. At strength 0.5, sizes are multiplied
    /// by 1.05, giving 0.315 to 0.546, and emission is 15.5 per second.
    /// </summary>
    private void ApplyInfernoStrength(float strength)
    {
        appliedInfernoStrength = strength;
        Gradient gradient = InfernoGradient(strength);
        float size = Mathf.Lerp(InfernoSizeMin, InfernoSizeMax, strength);
        foreach (ParticleSystem ps in infernoFlames)
        {
            // Emitters destroyed from outside leave null entries that are skipped, not removed.
            if (ps == null)
            {
                continue;
            }
            ParticleSystem.MainModule main = ps.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.30f * size, 0.52f * size);
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = Mathf.Lerp(InfernoEmissionMin, InfernoEmissionMax, strength);
        }
        if (infernoGlow != null)
        {
            // Samples the gradient at 0.30, where its orange key sits, so the light color tracks
            // the flame body.
            infernoGlow.color = gradient.Evaluate(0.30f);
        }
    }

    /// <summary>
    /// Clones the cloud effect of the game's BattleaxeGold_BloodLightning prefab, found through
    /// ZNetScene and the child path attach/battleaxe/VFX (1)/Clouds. If the scene, any path step or
    /// the source ParticleSystem is missing, it returns false before creating anything.
    /// </summary>
    private bool TryCreateThunderbloodCloudAura()
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject thunderbloodPrefab = scene != null
            ? scene.GetPrefab("BattleaxeGold_BloodLightning")
            : null;
        Transform attach = thunderbloodPrefab != null ? thunderbloodPrefab.transform.Find("attach") : null;
        Transform battleaxe = attach != null ? attach.Find("battleaxe") : null;
        Transform vfx = battleaxe != null ? battleaxe.Find("VFX (1)") : null;
        Transform sourceCloud = vfx != null ? vfx.Find("Clouds") : null;
        if (sourceCloud == null || sourceCloud.GetComponent<ParticleSystem>() == null)
        {
            return false;
        }

        // Uses equality with the maximum stage, so after clamping this is the same as stage being
        // at the maximum.
        bool awakened = stage == BerserkerState.MaxWrathStage;
        // Twelve puff anchors. Indices 0 and 1 are the feet, index 2 is a wider lower-torso puff,
        // 10 and 11 are the upper stack, and index 11 is the highest point.
        Vector3[] localPositions =
        {
            new Vector3(-0.23f, 0.09f, 0.02f),
            new Vector3(0.23f, 0.09f, 0.02f),
            new Vector3(0f, 0.22f, 0f),
            new Vector3(-0.36f, 0.58f, 0f),
            new Vector3(0.36f, 0.58f, 0f),
            new Vector3(0f, 0.88f, 0.30f),
            new Vector3(0f, 0.88f, -0.30f),
            new Vector3(-0.29f, 1.32f, 0f),
            new Vector3(0.29f, 1.32f, 0f),
            new Vector3(0f, 1.54f, 0f),
            new Vector3(0f, 1.80f, 0f),
            new Vector3(0f, 2.06f, 0f)
        };
        for (int index = 0; index < localPositions.Length; index++)
        {
            bool foot = index < 2;
            bool upper = index >= 10;
            bool crownApex = index == 11;
            // Instantiate parents the copy under this object; position, rotation and scale are
            // reset so the source prefab's local transform does not carry over.
            GameObject clone = Object.Instantiate(sourceCloud.gameObject, transform);
            clone.name = foot
                ? "Wrath_ThunderbloodFootCloud_" + index
                : "Wrath_ThunderbloodCloud_" + index;
            clone.transform.localPosition = localPositions[index];
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            clone.SetActive(true);

            ParticleSystem ps = clone.GetComponent<ParticleSystem>();
            // Clears any particles copied from the source and stops the clone so its modules are
            // reconfigured before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = upper
                ? new ParticleSystem.MinMaxCurve(0.78f, 1.18f)
                : new ParticleSystem.MinMaxCurve(0.88f, 1.38f);
            main.startSpeed = upper
                ? new ParticleSystem.MinMaxCurve(0.03f, 0.11f)
                : new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            // Shrinks start size for feet, upper puffs and the apex. For example, a body puff at
            // stage 2 gets (0.76 to 1.20) * 0.7 = 0.532 to 0.84.
            float verticalScale = foot ? 0.76f : crownApex ? 0.54f : upper ? 0.76f : 1.0f;
            main.startSize = new ParticleSystem.MinMaxCurve(
                (0.56f + stage * 0.10f) * 0.7f * verticalScale,
                (0.88f + stage * 0.16f) * 0.7f * verticalScale);
            // Below the top stage, the grey tint's alpha grows with stage, for example 0.31 at
            // stage 2. Upper puffs are then made more transparent, to 82%, or to 60% at the apex.
            Color smokeTint = awakened
                ? new Color(1.0f, 0.34f, 0.29f, 0.44f)
                : new Color(0.61f, 0.54f, 0.54f, 0.24f + stage * 0.035f);
            if (upper)
            {
                smokeTint.a *= crownApex ? 0.60f : 0.82f;
            }
            main.startColor = smokeTint;
            main.maxParticles = foot ? 60 : crownApex ? 35 : upper ? 48 : 75;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            // Base rate per anchor: at stage 2 the feet get 6.8 and the body 9.5. Upper puffs
            // scale the body rate, giving 6.175 at index 10 and 3.8 at the apex.
            float smokeRate = foot ? (awakened ? 10.0f : 4.8f + stage * 1.0f) : (awakened ? 14.0f : 6.5f + stage * 1.5f);
            emission.rateOverTime = upper
                ? smokeRate * (crownApex ? 0.40f : 0.65f)
                : smokeRate;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Every radius is scaled by 0.7; index 2 gets the largest, 0.35, to fill the lower
            // torso.
            shape.radius = upper
                ? (crownApex ? 0.18f : 0.25f) * 0.7f
                : (foot ? 0.32f : index == 2 ? 0.50f : 0.37f) * 0.7f;

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.x = new ParticleSystem.MinMaxCurve(upper ? -0.035f : -0.075f, upper ? 0.035f : 0.075f);
            velocity.y = upper
                ? new ParticleSystem.MinMaxCurve(0.32f, 0.72f)
                : new ParticleSystem.MinMaxCurve(0.18f, 0.48f);
            velocity.z = new ParticleSystem.MinMaxCurve(upper ? -0.035f : -0.075f, upper ? 0.035f : 0.075f);

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = upper
                ? new ParticleSystem.MinMaxCurve(0.10f, 0.19f)
                : new ParticleSystem.MinMaxCurve(0.12f, 0.23f);
            noise.frequency = 0.7f;
            noise.scrollSpeed = 0.46f;

            ParticleSystemRenderer renderer = clone.GetComponent<ParticleSystemRenderer>();
            // Guarded because the clone's renderer comes from the source prefab rather than being
            // added here.
            if (renderer != null)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            ps.Play();
        }
        // The ground mist is built from the same source object, after the twelve main clouds.
        CreateThunderbloodFootMist(sourceCloud.gameObject, awakened);

        if (awakened)
        {
            // This light is not stored in a field, so Update neither pulses nor fades it; its
            // intensity stays at 0.48 until the object is destroyed.
            GameObject glowObject = new GameObject("Wrath_RedGlow");
            glowObject.transform.SetParent(transform, false);
            glowObject.transform.localPosition = Vector3.up * 1.02f;
            Light glow = glowObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1.00f, 0.29f, 0.24f);
            glow.range = 2.65f;
            glow.intensity = 0.48f;
            glow.shadows = LightShadows.None;
        }
        return true;
    }

    /// <summary>
    /// Adds three low, slow clouds at the feet: two over the boots and one wider ground patch in
    /// the center. They rise only 0.015 to 0.085 per second, so they hug the floor.
    /// </summary>
    private void CreateThunderbloodFootMist(GameObject sourceCloud, bool awakened)
    {
        Vector3[] localPositions =
        {
            new Vector3(-0.27f, 0.09f, 0.08f),
            new Vector3(0.27f, 0.09f, 0.08f),
            new Vector3(0f, 0.06f, 0.06f)
        };
        for (int index = 0; index < localPositions.Length; index++)
        {
            bool centerMist = index == 2;
            GameObject clone = Object.Instantiate(sourceCloud, transform);
            clone.name = centerMist
                ? "Wrath_ThunderbloodGroundMist"
                : "Wrath_ThunderbloodBootMist_" + index;
            clone.transform.localPosition = localPositions[index];
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            clone.SetActive(true);

            ParticleSystem ps = clone.GetComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.01f, 0.05f);
            // Size grows slightly with stage: at stage 2 the multiplier is 0.91, so the boot mist
            // starts at 0.291 to 0.473.
            float size = 0.85f + stage * 0.03f;
            main.startSize = new ParticleSystem.MinMaxCurve(
                (centerMist ? 0.30f : 0.32f) * size,
                (centerMist ? 0.48f : 0.52f) * size);
            main.startColor = awakened
                ? new Color(1f, 0.38f, 0.32f, 0.46f)
                : new Color(0.61f, 0.54f, 0.54f, 0.22f + stage * 0.035f);
            main.maxParticles = 45;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            // Below the top stage the rate grows with stage: at stage 2 the center gets 3.9 and
            // each boot gets 5.3.
            emission.rateOverTime = centerMist
                ? (awakened ? 7f : 2.5f + stage * 0.7f)
                : (awakened ? 10f : 3.5f + stage * 0.9f);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = centerMist ? 0.21f : 0.15f;

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.075f, 0.075f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.015f, 0.085f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.075f, 0.075f);

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            noise.frequency = 0.65f;
            noise.scrollSpeed = 0.35f;

            ParticleSystemRenderer renderer = clone.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            ps.Play();
        }
    }

    /// <summary>
    /// Calls after the first do nothing. The duration is floored at 0.15 seconds and controls how
    /// fast Update fades the light and wisps; particles already alive play out.
    /// </summary>
    internal void BeginFadeOut(float duration)
    {
        if (fadingOut)
        {
            return;
        }
        fadingOut = true;
        fadeStarted = Time.time;
        fadeDuration = Mathf.Max(0.15f, duration);
        // StopEmitting leaves live particles to finish their lifetimes instead of clearing them,
        // so the aura dies away rather than vanishing.
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
        {
            ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
        // The extra 1.15 seconds exceeds every start lifetime set by this class, up to 1.38 for
        // the Thunderblood clouds, so that emitted particles can expire before destruction. The
        // cloned prefab lifetimes are all replaced here.
        Destroy(gameObject, fadeDuration + 1.15f);
    }

    /// <summary>
    /// Builds one looping, billboarded smoke emitter at localPos. rate, size and radius come from
    /// the caller, while lifetime, color and motion depend on stage and awakened.
    /// </summary>
    private void CreateSmokePocket(
        Material material,
        Vector3 localPos,
        float rate,
        float size,
        float radius,
        bool awakened)
    {
        GameObject emitter = new GameObject(awakened ? "WrathInfernoSmoke" : "WrathSmokePocket");
        emitter.transform.SetParent(transform, false);
        emitter.transform.localPosition = localPos;
        ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // Lifetime grows with stage when not awakened, for example 2.11 seconds at stage 3, and is
        // a fixed 2.15 seconds when awakened.
        main.startLifetime = awakened ? 2.15f : 1.78f + stage * 0.11f;
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.04f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, awakened ? 0.20f : 0.13f);
        main.startColor = awakened
            ? new Color(0.66f, 0.14f, 0.12f, 0.20f)
            : new Color(0.28f, 0.28f, 0.28f, 0.16f + stage * 0.02f);
        main.maxParticles = awakened ? 145 : 120;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = rate;
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = radius;
        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.x = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);
        velocity.y = new ParticleSystem.MinMaxCurve(0.03f, awakened ? 0.18f : 0.12f);
        velocity.z = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);
        ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
        force.enabled = true;
        force.x = new ParticleSystem.MinMaxCurve(-0.015f, 0.015f);
        force.z = new ParticleSystem.MinMaxCurve(-0.015f, 0.015f);
        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        // Separate axes let horizontal turbulence be stronger than vertical, so the smoke spreads
        // sideways more than it bobs.
        noise.separateAxes = true;
        noise.strengthX = new ParticleSystem.MinMaxCurve(awakened ? 0.12f : 0.08f, awakened ? 0.26f : 0.16f);
        noise.strengthY = new ParticleSystem.MinMaxCurve(awakened ? 0.06f : 0.04f, awakened ? 0.14f : 0.10f);
        noise.strengthZ = new ParticleSystem.MinMaxCurve(awakened ? 0.12f : 0.08f, awakened ? 0.26f : 0.16f);
        noise.frequency = awakened ? 0.64f : 0.52f;
        noise.scrollSpeed = awakened ? 0.54f : 0.36f;
        noise.octaveCount = 2;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.damping = true;
        ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-22f, 22f);
        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(
                    awakened ? new Color(1f, 0.24f, 0.14f) : new Color(0.42f, 0.40f, 0.40f),
                    0f),
                new GradientColorKey(
                    awakened ? new Color(0.20f, 0.03f, 0.03f) : new Color(0.10f, 0.1f, 0.10f),
                    1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(awakened ? 0.28f : 0.24f + stage * 0.02f, 0.16f),
                new GradientAlphaKey(awakened ? 0.10f : 0.09f, 0.66f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = gradient;
        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
    }

    /// <summary>
    /// Builds one small, rising ember emitter. alpha sets its start opacity and peak opacity, and
    /// stage 5 and above switches to gold embers with a fixed 0.95 peak.
    /// </summary>
    private void CreateEmberPocket(
        Material material,
        Vector3 localPos,
        float rate,
        float size,
        float radius,
        float alpha)
    {
        GameObject emitter = new GameObject("WrathEmberPocket");
        emitter.transform.SetParent(transform, false);
        emitter.transform.localPosition = localPos;
        ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // At stage 3: lifetime 1.04 seconds and start speed 0.128.
        main.startLifetime = 0.86f + stage * 0.06f;
        main.startSize = size;
        main.startSpeed = 0.08f + stage * 0.016f;
        main.startColor = stage >= 5
            ? new Color(1.0f, 0.72f, 0.22f, Mathf.Clamp01(alpha + 0.02f))
            : new Color(0.72f, 0.34f, 0.24f, alpha * 0.72f);
        main.maxParticles = 110;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = rate;
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = radius;
        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.y = new ParticleSystem.MinMaxCurve(
            stage >= 5 ? 0.16f : 0.08f,
            stage >= 5 ? 0.30f : 0.16f);
        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(
                    stage >= 5 ? new Color(1.0f, 0.94f, 0.48f) : new Color(1f, 0.34f, 0.14f),
                    0f),
                new GradientColorKey(new Color(0.22f, 0.03f, 0.02f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(stage >= 5 ? 0.95f : Mathf.Clamp01(alpha + 0.18f), 0.18f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = gradient;
        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
    }

    /// <summary>
    /// Builds one upward cone-shaped flame jet with stretched particles. When not awakened it is
    /// grey and smoky rather than fiery; awakened jets are faster, longer and hotter in color.
    /// </summary>
    private void CreateFlameJet(
        Material material,
        Vector3 localPos,
        float rate,
        float sizeMin,
        float sizeMax,
        float radius,
        bool awakened)
    {
        GameObject emitter = new GameObject(awakened ? "WrathInfernoTongue" : "WrathSmokeTongue");
        emitter.transform.SetParent(transform, false);
        emitter.transform.localPosition = localPos;
        ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.56f, awakened ? 1.02f : 0.92f);
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
        main.startSpeed = new ParticleSystem.MinMaxCurve(awakened ? 0.60f : 0.44f, awakened ? 1.35f : 1.00f);
        main.startColor = awakened
            ? new Color(1f, 0.30f, 0.14f, 0.44f)
            : new Color(0.34f, 0.34f, 0.34f, 0.26f + stage * 0.01f);
        main.maxParticles = awakened ? 110 : 84;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = rate;

        ParticleSystem.ShapeModule shape = ps.shape;
        // A narrow cone (10° or 12°) with a short length launches particles mostly upward at start
        // speed, and the vertical velocity below adds more lift.
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = radius;
        shape.angle = awakened ? 12f : 10f;
        shape.length = 0.05f;
        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
        velocity.y = new ParticleSystem.MinMaxCurve(awakened ? 0.55f : 0.36f, awakened ? 1.45f : 1.10f);
        velocity.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

        ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
        force.enabled = true;
        force.x = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);
        force.z = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);
        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        noise.separateAxes = true;
        noise.strengthX = new ParticleSystem.MinMaxCurve(awakened ? 0.18f : 0.14f, awakened ? 0.32f : 0.24f);
        noise.strengthY = new ParticleSystem.MinMaxCurve(awakened ? 0.08f : 0.06f, awakened ? 0.18f : 0.14f);
        noise.strengthZ = new ParticleSystem.MinMaxCurve(awakened ? 0.18f : 0.14f, awakened ? 0.32f : 0.24f);
        noise.frequency = awakened ? 1.0f : 0.82f;
        noise.scrollSpeed = awakened ? 0.72f : 0.56f;
        noise.octaveCount = 2;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.damping = true;
        ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-45f, 45f);
        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.enabled = true;
        AnimationCurve sizeCurve = new AnimationCurve();
        // Particles start at 28% size, reach full size at 18% of their life, hold 62% (72% when
        // awakened) at 72% of their life, then shrink to 8%.
        sizeCurve.AddKey(0f, 0.28f);
        sizeCurve.AddKey(0.18f, 1.0f);
        sizeCurve.AddKey(0.72f, awakened ? 0.72f : 0.62f);
        sizeCurve.AddKey(1f, 0.08f);
        size.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(
                    awakened ? new Color(1.0f, 0.92f, 0.54f) : new Color(0.56f, 0.56f, 0.56f),
                    0f),
                new GradientColorKey(
                    awakened ? new Color(1f, 0.28f, 0.10f) : new Color(0.34f, 0.34f, 0.34f),
                    0.4f),
                new GradientColorKey(
                    awakened ? new Color(0.26f, 0.03f, 0.02f) : new Color(0.14f, 0.14f, 0.14f),
                    1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(awakened ? 0.56f : 0.34f, 0.12f),
                new GradientAlphaKey(awakened ? 0.24f : 0.16f, 0.6f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = gradient;
        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        // The velocity scale lengthens fast particles, so quicker awakened jets read as longer
        // tongues.
        renderer.velocityScale = 0.30f;
        renderer.lengthScale = awakened ? 2.2f : 1.75f;
        renderer.cameraVelocityScale = 0f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
    }

    /// <summary>
    /// Built only for awakened stage auras in the procedural look. It emits hot white-to-red
    /// streaks from 1.70 up, above the top flame jet.
    /// </summary>
    private void CreateFlameCrown(Material material)
    {
        GameObject emitter = new GameObject("WrathFlameCrown");
        emitter.transform.SetParent(transform, false);
        emitter.transform.localPosition = new Vector3(0f, 1.70f, 0f);
        ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.42f, 0.74f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.30f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.60f, 1.22f);
        main.startColor = new Color(1f, 0.44f, 0.18f, 0.56f);
        main.maxParticles = 85;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 8f;
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = 0.20f;
        shape.angle = 10f;
        shape.length = 0.04f;
        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.x = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);
        velocity.y = new ParticleSystem.MinMaxCurve(0.44f, 1.04f);
        velocity.z = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);
        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        noise.strength = new ParticleSystem.MinMaxCurve(0.10f, 0.22f);
        noise.frequency = 1.08f;
        noise.scrollSpeed = 0.64f;
        ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-28f, 28f);
        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(1f, 0.30f, 0.08f), 0.5f),
                new GradientColorKey(new Color(0.28f, 0.02f, 0.02f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.58f, 0.12f),
                new GradientAlphaKey(0.22f, 0.58f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = gradient;
        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.velocityScale = 0.82f;
        renderer.lengthScale = 2.4f;
        renderer.cameraVelocityScale = 0f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
    }

    /// <summary>
    /// Runs every frame. It computes one fade factor, eases and applies inferno strength, sets the
    /// pulsing glow, then redraws both wisp slots.
    /// </summary>
    private void Update()
    {
        float age = Time.time - bornAt;
        // While active this is a smoothstep fade-in over 0.22 seconds from Initialize. After
        // BeginFadeOut it falls linearly from 1 to 0 over fadeDuration, for example 0.5 one second
        // into a 2 second fade.
        float fade = fadingOut
            ? Mathf.Clamp01(1f - (Time.time - fadeStarted) / Mathf.Max(0.01f, fadeDuration))
            : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.22f));
        float time = Time.time;
        if (infernoGlow != null)
        {
            // Strength is frozen once fading starts, so the flames do not change color while they
            // die out.
            if (!fadingOut && infernoStrength != infernoTargetStrength)
            {
                infernoStrength = Mathf.MoveTowards(
                    infernoStrength,
                    infernoTargetStrength,
                    Time.deltaTime * 0.65f);
                // Re-applying rebuilds the gradient and touches every emitter. It runs only after
                // a drift of at least 0.015, or on reaching the target so the final value is
                // exact. For a full 0 to 1 change that means about 67 updates spread over roughly
                // 1.5 seconds.
                if (Mathf.Abs(infernoStrength - appliedInfernoStrength) >= 0.015f
                    || infernoStrength == infernoTargetStrength)
                {
                    ApplyInfernoStrength(infernoStrength);
                }
            }
            // The base intensity blends from 0.24 to 0.7 with strength and flickers ±8% at 11
            // radians per second. The whole value is multiplied by fade, so the glow rises with
            // the fade-in and drops to 0 during fade-out.
            infernoGlow.intensity = Mathf.Lerp(InfernoLightMin, InfernoLightMax, infernoStrength)
                * (1.0f + Mathf.Sin(time * 11f) * 0.08f)
                * fade;
        }
        for (int index = 0; index < wisps.Length; index++)
        {
            UpdateWisp(wisps[index], index, time, fade);
        }
    }

    /// <summary>
    /// Redraws one wisp as a rising spiral from a hip-height root up past the head. Empty slots
    /// return at once, which covers every look without wisps.
    /// </summary>
    private void UpdateWisp(LineRenderer line, int index, float time, float fade)
    {
        if (line == null)
        {
            return;
        }

        Color color = line.startColor;
        // Opacity grows with stage and follows the fade: at stage 2 it peaks at 0.56.
        color.a = (0.44f + stage * 0.06f) * fade;
        line.startColor = line.endColor = color;

        Vector3 root = index == 0
            ? new Vector3(-0.22f, 0.26f, -0.06f)
            : new Vector3(0.22f, 0.26f, 0.06f);
        // The two wisps start on opposite sides and spin in opposite directions, so they twist
        // around each other.
        float spinDirection = index == 0 ? 1f : -1f;
        for (int point = 0; point < line.positionCount; point++)
        {
            // t runs from 0 at the root to 1 at the top end of the line.
            float t = point / (float)(line.positionCount - 1);
            // Along the line the angle advances 1.55 radians, under a quarter turn, so each wisp
            // is a gentle curve, while time turns the whole curve at 0.9 radians per second.
            float angle = time * 0.9f * spinDirection + t * 1.55f + index * 1.1f;
            // The radius widens from 0.06 at the root to 0.16, or 0.22 from stage 4, at the top; z
            // is squashed to 70% so the spiral is flatter front to back.
            float radius = Mathf.Lerp(0.06f, stage >= 4 ? 0.22f : 0.16f, t);
            float x = Mathf.Sin(angle) * radius;
            float z = Mathf.Cos(angle) * radius * 0.7f;
            // Height climbs to 1.52, or 1.74 from stage 4, plus a 0.04 wave running along the line
            // so the wisp ripples.
            float y = Mathf.Lerp(root.y, stage >= 4 ? 1.74f : 1.52f, t)
                + Mathf.Sin(time * 1.7f + t * 6.5f + index) * 0.04f;
            line.SetPosition(point, new Vector3(root.x + x, y, root.z + z));
        }
    }
}
