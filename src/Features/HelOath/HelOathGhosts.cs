/*
 * Builds and runs the particle cloud around a ghost soul, keeps the count of charged ghosts over
 * time, and snapshots a fired projectile for a ghost shot. HelOathGhostAura must have Initialize
 * called once before anything else. If it returns early, every later call does nothing. Start,
 * Suspend and Resume switch the three particle layers on and off. SetFade moves the material alpha
 * each frame and, on an ending call, hands the cloud to a HelOathGhostSoulRelease component, which
 * then drives UpdateRelease. HelOathGhostState is a plain timer and counter that Hit, Update,
 * SpendOne and Consume change, and HelOathGhostShot is filled once by Capture.
 */
namespace HaldorExpansion.Features.HelOath
{
    using System;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;
    using UnityEngine.Rendering;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Owns the soft rising cloud around one ghost soul. The cloud fades with
    /// the soul, can flash a swap tint, and drains away when the soul is
    /// released or torn down.
    /// </summary>
    internal sealed class HelOathGhostAura : IDisposable
    {
        /// <summary>
        /// Size of the generated cloud sprite. The texture has mipmaps, so both sides are kept at a
        /// power of two.
        /// </summary>
        private const int TextureWidth = 128;
        private const int TextureHeight = 128;
        /// <summary>
        /// Caps each of the three layers, so one aura holds at most 384 live particles.
        /// </summary>
        private const int MaxParticlesPerLayer = 128;
        private static readonly Color SwapCloudTint = new(0.56f, 0.94f, 1f, 1f);
        private static readonly Color SwapTipTint = new(0.28f, 0.72f, 0.98f, 1f);
        /// <summary>
        /// One cloud texture serves every aura that is alive. sharedTextureUsers counts those
        /// auras, and DestroyResources frees the texture when the count drops back to zero.
        /// </summary>
        private static Texture2D sharedTexture;
        private static int sharedTextureUsers;
        /// <summary>
        /// Slot 0 is the rising cloud, slot 1 the wider veil and slot 2 the ground mist. The same
        /// slot indexes rates and baseOpacities.
        /// </summary>
        private readonly ParticleSystem[] layers =
            new ParticleSystem[3];
        /// <summary>
        /// The full emission rate set for each layer when it was built. UpdateRelease scales these
        /// stored rates down and never changes them.
        /// </summary>
        private readonly float[] rates = new float[3];
        /// <summary>
        /// Opacity of each layer before any swap flash. ApplyLayerTint multiplies it by up to 2.7
        /// while a flash is showing.
        /// </summary>
        private readonly float[] baseOpacities = new float[3];
        private Texture2D texture;
        /// <summary>
        /// True only while this aura is counted in sharedTextureUsers. DestroyResources clears it
        /// so the count is lowered once.
        /// </summary>
        private bool holdsSharedTexture;
        private Material material;
        private GameObject root;
        private Transform owner;
        /// <summary>
        /// Cleared by Suspend, so a later Resume can play the layers again through Start.
        /// </summary>
        private bool started;
        private bool disposed;
        /// <summary>
        /// The last clamped amount from SetFade. SetFade starts the release only while it is above
        /// zero, and UpdateRelease multiplies the release alpha by it.
        /// </summary>
        private float fade;
        /// <summary>
        /// While set, each SetFade call moves the swap flash forward through UpdateSwapTint.
        /// </summary>
        private bool swapTintActive;
        private float swapTintAt;
        private float swapHold;
        private float swapFade;
        /// <summary>
        /// The blend most recently written into the layer gradients. UpdateSwapTint compares
        /// against it to skip rebuilding gradients for tiny changes.
        /// </summary>
        private float lastSwapBlend;

        /// <summary>
        /// Set once SetFade starts the release. After that SetFade, FlashSwap, Suspend and Resume
        /// do nothing, and Dispose no longer frees resources.
        /// </summary>
        internal bool Released { get; private set; }

        internal void Initialize(Transform parent, Transform owner)
        {
            // The owner is stored before the early returns, so a disabled or shaderless aura still
            // keeps it.
            this.owner = owner;
            // When the aura is switched off, root and material stay null. Every later method
            // checks one of them and then returns at once.
            if (!HelOathGhostVisualSettings.AuraEnabled)
            {
                return;
            }

            Shader shader = Shader.Find(
                "Sprites/Default");
            if (shader == null
                || !shader.isSupported)
            {
                return;
            }

            // The texture is built only by the first aura that needs it. Later auras reuse it and
            // add one to the user count.
            if (sharedTexture == null)
            {
                sharedTexture =
                    CreateSoftCloudTexture();
            }
            texture = sharedTexture;
            ++sharedTextureUsers;
            holdsSharedTexture = true;

            // The material begins fully transparent, so nothing is visible until SetFade raises
            // the alpha.
            material = new Material(shader)
            {
                name = "HE_GhostSoulVeil",
                mainTexture = texture,
                color = FadeColor(0f)
            };
            root = new GameObject(
                "HelGhost_RisingSoulAura");
            root.transform.SetParent(parent, false);
            // The layers must be built after the material and root exist, because CreateLayer
            // parents them under root and gives their renderers this material.
            CreateLayer(0, false);
            CreateLayer(1, true);
            CreateLayer(2, false, true);
        }

        /// <summary>
        /// The sprite is white in every pixel and only its alpha changes, so the colour comes from
        /// the particle gradient and the material tint.
        /// </summary>
        private Texture2D CreateSoftCloudTexture()
        {
            Texture2D result = new(
                TextureWidth,
                TextureHeight,
                TextureFormat.RGBA32,
                true,
                false)
            {
                name = "HE_SoftRisingSoul",
                filterMode =
                    FilterMode.Trilinear,
                wrapMode =
                    TextureWrapMode.Clamp
            };
            // This method also stores the new texture in the instance field, although Initialize
            // overwrites that field with the shared texture right after.
            texture = result;
            Color[] pixels = new Color[
                TextureWidth * TextureHeight];
            for (int y = 0; y < TextureHeight; y++)
            {
                for (int x = 0; x < TextureWidth; x++)
                {
                    // Turns the pixel position into 0..1 coordinates, so the lobe centres and
                    // radii below are fractions of the texture.
                    float u = x /
                        (float)(TextureWidth - 1);
                    float v = y /
                        (float)(TextureHeight - 1);
                    // Three elliptical lobes with weights 1, 0.65 and 0.45 overlap into one lumpy
                    // puff. Where they overlap the sum can pass 1, which the clamp below limits.
                    float lobes = CloudLobe(
                        u,
                        v,
                        0.40f,
                        0.43f,
                        0.36f,
                        0.37f) +
                        0.65f * CloudLobe(
                        u,
                        v,
                        0.62f,
                        0.53f,
                        0.30f,
                        0.34f) +
                        0.45f * CloudLobe(
                        u,
                        v,
                        0.43f,
                        0.66f,
                        0.28f,
                        0.29f);
                    // Low-frequency Perlin noise scales alpha between 0.65 and 1.0, so the puff
                    // looks grainy and never fully solid. The fixed offsets pick a set patch of
                    // the noise, so every run builds the same texture.
                    float grain = 0.65f +
                        0.35f * Mathf.PerlinNoise(
                        u * 3.1f + 13f,
                        v * 3.4f + 29f);
                    pixels[y * TextureWidth + x] =
                        new Color(
                        1f,
                        1f,
                        1f,
                        Mathf.Clamp01(lobes) * grain);
                }
            }
            result.SetPixels(pixels);
            // Builds the mipmaps and then drops the CPU copy. The pixels cannot be read or set
            // again after this.
            result.Apply(true, true);
            return result;
        }

        /// <summary>
        /// Cubic falloff inside an ellipse centred at (x, y) with radii rx and ry. It gives 1 at
        /// the centre and 0 at the rim and beyond. Example: halfway to the rim on the x axis, nx =
        /// 0.5, so n = 0.75 and the result is about 0.42.
        /// </summary>
        private static float CloudLobe(
            float u,
            float v,
            float x,
            float y,
            float rx,
            float ry)
        {
            float nx = (u - x) / rx;
            float ny = (v - y) / ry;
            float n = Mathf.Clamp01(
                1f - nx * nx - ny * ny);
            return n * n * n;
        }

        /// <summary>
        /// RGB is the clamped brightness setting used as a grey multiplier, and alpha is the
        /// clamped fade. Every alpha change on the material goes through here.
        /// </summary>
        private static Color FadeColor(float alpha)
        {
            float tint = Mathf.Clamp01(
                HelOathGhostVisualSettings.AuraBrightness);
            return new Color(
                tint,
                tint,
                tint,
                Mathf.Clamp01(alpha));
        }

        /// <summary>
        /// With veil set, the layer is wider, taller, longer-lived and rises slower. With ground
        /// set, it uses the ground centre, height, rise speed, rate and opacity settings. Index
        /// picks the slot in layers, rates and baseOpacities.
        /// </summary>
        private void CreateLayer(
            int index,
            bool veil,
            bool ground = false)
        {
            GameObject layer = new(
                ground
                    ? "SoulGroundMist"
                    : veil
                        ? "SoftSoulVeil"
                        : "RisingSoulClouds");
            layer.transform.SetParent(
                root.transform,
                false);
            // Ground mist sits at its own height. The cloud and veil layers share the emitter
            // centre height.
            layer.transform.localPosition =
                Vector3.up *
                (ground ? HelOathGhostVisualSettings.AuraGroundCenterY : HelOathGhostVisualSettings.AuraEmitterCenterY);

            ParticleSystem ps = layer
                .AddComponent<
                ParticleSystem>();
            layers[index] = ps;
            // The system is stopped and cleared before its main module is set up, because Unity
            // does not allow duration to be changed while a system is playing.
            ps.Stop(
                true,
                ParticleSystemStopBehavior
                .StopEmittingAndClear);

            ParticleSystem.MainModule main =
                ps.main;
            // Lifetime is at least 0.1 seconds, and 12% longer on the veil. Example: a setting of
            // 2 gives the veil 2.24, so its particles live 1.90 to 2.58 seconds.
            float life = Mathf.Max(
                0.1f,
                HelOathGhostVisualSettings.AuraLifetime) *
                    (veil ? 1.12f : 1f);
            main.loop = true;
            main.playOnAwake = false;
            main.duration = life * 1.15f;
            // Prewarm fills the layer as if it had already run a full cycle, so the cloud appears
            // fully formed when Start or Resume plays it.
            main.prewarm = true;
            main.startLifetime =
                new ParticleSystem
                .MinMaxCurve(
                life * 0.85f,
                life * 1.15f);
            // Particles start with no speed. All their movement comes from the velocity and noise
            // modules below.
            main.startSpeed =
                new ParticleSystem
                .MinMaxCurve(0f);
            main.startColor =
                new ParticleSystem
                .MinMaxGradient(Color.white);
            main.startRotation =
                new ParticleSystem
                .MinMaxCurve(
                -Mathf.PI,
                Mathf.PI);
            main.startSize3D = true;
            // The width and length settings are kept to at least 0.01 so particles never have zero
            // size. The veil is 1.75 times wider and 1.2 times taller.
            float diameter = Mathf.Max(
                0.01f,
                HelOathGhostVisualSettings.AuraWidth) *
                    (veil ? 1.75f : 1f);
            float height = Mathf.Max(
                0.01f,
                HelOathGhostVisualSettings.AuraLength) *
                    (veil ? 1.2f : 1f);
            main.startSizeX =
                new ParticleSystem
                .MinMaxCurve(
                diameter * 0.80f,
                diameter * 1.15f);
            main.startSizeY =
                new ParticleSystem
                .MinMaxCurve(
                height * 0.85f,
                height * 1.15f);
            main.startSizeZ =
                new ParticleSystem
                .MinMaxCurve(1f);
            main.maxParticles =
                MaxParticlesPerLayer;
            main.gravityModifier = 0f;
            // Particles simulate in the parent's local space, so the cloud follows the ghost as it
            // moves.
            main.simulationSpace =
                ParticleSystemSimulationSpace
                .Local;
            main.scalingMode =
                ParticleSystemScalingMode
                .Local;
            // The layers keep simulating while off screen, so the cloud stays in step and does not
            // pop when seen again.
            main.cullingMode =
                ParticleSystemCullingMode
                .AlwaysSimulate;

            ParticleSystem.EmissionModule
                emission = ps.emission;
            // A negative rate or multiplier is treated as zero. Example: 20 particles per second
            // with a veil multiplier of 0.5 gives 10 for slot 1.
            rates[index] = Mathf.Max(
                0f,
                HelOathGhostVisualSettings.AuraParticlesPerSecond) *
                    (ground
                        ? Mathf.Max(
                        0f,
                        HelOathGhostVisualSettings.AuraGroundRateMultiplier)
                        : veil
                            ? Mathf.Max(
                            0f,
                            HelOathGhostVisualSettings.AuraVeilRateMultiplier)
                            : 1f);
            emission.rateOverTime =
                new ParticleSystem
                .MinMaxCurve(rates[index]);
            emission.rateOverDistance =
                new ParticleSystem
                .MinMaxCurve(0f);

            ParticleSystem.ShapeModule shape =
                ps.shape;
            shape.enabled = true;
            shape.shapeType =
                ParticleSystemShapeType
                .Box;
            // Particles spawn in a flat box twice the emitter radius wide on X and Z. Its height
            // is the ground height for the mist layer and the emitter height for the others.
            float dome = Mathf.Max(
                0.01f,
                HelOathGhostVisualSettings.AuraEmitterRadius);
            float mistHeight = Mathf.Max(
                0.01f,
                ground
                    ? HelOathGhostVisualSettings.AuraGroundHeight
                    : HelOathGhostVisualSettings.AuraEmitterHeight);
            shape.scale = new Vector3(
                dome * 2f,
                mistHeight,
                dome * 2f);

            ParticleSystem.VelocityOverLifetimeModule
                velocity = ps
                .velocityOverLifetime;
            velocity.enabled = true;
            // Velocity is set in world space, so the rise always points world-up even if the
            // parent is tilted.
            velocity.space =
                ParticleSystemSimulationSpace
                .World;
            // Negative rise speeds are treated as zero, and the veil rises at 80% speed. Each
            // particle picks a value within ±15% of that.
            float upward = Mathf.Max(
                0f,
                ground
                    ? HelOathGhostVisualSettings.AuraGroundRiseSpeed
                    : HelOathGhostVisualSettings.AuraRiseSpeed) *
                        (veil ? 0.8f : 1f);
            // A small random sideways drift of up to 0.08 on X and Z keeps the particles from
            // rising in a straight column.
            velocity.x =
                new ParticleSystem
                .MinMaxCurve(-0.08f, 0.08f);
            velocity.y =
                new ParticleSystem
                .MinMaxCurve(
                upward * 0.85f,
                upward * 1.15f);
            velocity.z =
                new ParticleSystem
                .MinMaxCurve(
                -0.08f,
                0.08f);

            ParticleSystem.NoiseModule noise =
                ps.noise;
            noise.enabled = true;
            noise.strength =
                Mathf.Max(
                    0f,
                    HelOathGhostVisualSettings.AuraNoiseStrength);
            noise.frequency = Mathf.Max(
                0.01f,
                HelOathGhostVisualSettings.AuraNoiseFrequency);
            noise.scrollSpeed =
                Mathf.Max(
                    0f,
                    HelOathGhostVisualSettings.AuraNoiseScrollSpeed);
            noise.octaveCount = 1;
            noise.quality =
                ParticleSystemNoiseQuality
                .Medium;
            noise.damping = true;

            // AuraOpacity times the layer multiplier, clamped to 0..1. It is stored before
            // ApplyLayerTint, which reads it back by index.
            float baseOpacity =
                Mathf.Clamp01(
                    HelOathGhostVisualSettings.AuraOpacity *
                    (ground
                        ? HelOathGhostVisualSettings.AuraGroundOpacityMultiplier
                        : veil
                            ? HelOathGhostVisualSettings.AuraVeilOpacityMultiplier
                            : 1f));
            baseOpacities[index] =
                baseOpacity;
            // Blend 0 gives the plain aura colours with no swap flash.
            ApplyLayerTint(index, 0f);

            ParticleSystem.SizeOverLifetimeModule
                growth = ps
                .sizeOverLifetime;
            growth.enabled = true;
            growth.separateAxes = true;
            // Over each particle's life, width eases from 0.75 to 1.65 times its start size and
            // height from 0.80 to 1.50. The Z axis stays at 1, which does not matter for
            // billboards.
            growth.x = new ParticleSystem
                .MinMaxCurve(
                1f,
                AnimationCurve.EaseInOut(
                0f,
                0.75f,
                1f,
                1.65f));
            growth.y = new ParticleSystem
                .MinMaxCurve(
                1f,
                AnimationCurve.EaseInOut(
                0f,
                0.80f,
                1f,
                1.50f));
            growth.z = new ParticleSystem
                .MinMaxCurve(
                1f,
                AnimationCurve.Linear(
                0f,
                1f,
                1f,
                1f));

            ParticleSystem.RotationOverLifetimeModule
                rotation = ps
                .rotationOverLifetime;
            rotation.enabled = true;
            rotation.z =
                new ParticleSystem
                .MinMaxCurve(
                -0.16f,
                0.16f);

            ParticleSystemRenderer lRenderer =
                layer
                    .GetComponent<
                    ParticleSystemRenderer>();
            // All three layers share one material, so a single material.color change fades the
            // whole aura.
            lRenderer.sharedMaterial = material;
            lRenderer.renderMode =
                ParticleSystemRenderMode
                .Billboard;
            // Particles are sorted by distance so the overlapping see-through puffs blend in the
            // right order.
            lRenderer.sortMode =
                ParticleSystemSortMode
                .Distance;
            lRenderer.shadowCastingMode =
                ShadowCastingMode.Off;
            lRenderer.receiveShadows =
                false;
            lRenderer.lightProbeUsage =
                LightProbeUsage.Off;
            lRenderer.reflectionProbeUsage =
                ReflectionProbeUsage.Off;
        }

        internal void Start()
        {
            // Start does nothing if the aura was never built, was already started, or sits under
            // an inactive object. In that last case a later call, such as from Resume, has to
            // start it.
            if (started
                || root == null
                || !root.activeInHierarchy)
            {
                return;
            }

            started = true;
            foreach (ParticleSystem ps in layers)
            {
                if (ps != null)
                {
                    // Each layer is played on its own with children excluded, since each system
                    // sits on its own object.
                    ps.Play(false);
                }
            }
        }

        /// <summary>
        /// Clears live particles and hides the root. Resume then shows it again and starts a
        /// freshly prewarmed cloud.
        /// </summary>
        internal void Suspend()
        {
            if (root == null
                || Released
                || disposed)
            {
                return;
            }
            foreach (ParticleSystem ps in layers)
            {
                if (ps != null)
                {
                    ps.Stop(
                        false,
                        ParticleSystemStopBehavior
                        .StopEmittingAndClear);
                }
            }
            root.SetActive(false);
            started = false;
        }

        internal void Resume()
        {
            if (root == null
                || Released
                || disposed)
            {
                return;
            }
            root.SetActive(true);
            Start();
        }

        /// <summary>
        /// Instantly shows full swap tint and boosted opacity. The tint holds for hold seconds and
        /// then fades out over fadeOut seconds, at least 0.01 to avoid dividing by zero. It only
        /// moves forward when SetFade calls UpdateSwapTint.
        /// </summary>
        internal void FlashSwap(
            float hold,
            float fadeOut)
        {
            if (material == null
                || Released)
            {
                return;
            }
            swapTintActive = true;
            swapTintAt = Time.time;
            swapHold = Mathf.Max(0f, hold);
            swapFade = Mathf.Max(0.01f, fadeOut);
            ApplySwapBlend(1f);
        }

        private void UpdateSwapTint()
        {
            if (!swapTintActive)
            {
                return;
            }
            // Age is counted from the end of the hold. During the hold it is negative, clamps to 0
            // and keeps blend at 1.
            float age = Time.time -
                swapTintAt -
                swapHold;
            // Example: with fadeOut 0.5, a call 0.25 seconds after the hold gives a ratio of 0.5,
            // a smoothstep of 0.5 and a blend of 0.5. Blend reaches 0 once the fade time has fully
            // passed.
            float blend = 1f -
                Mathf.SmoothStep(
                0f,
                1f,
                Mathf.Clamp01(
                age / swapFade));
            // Gradients are rebuilt only when blend has moved more than 0.02 since the last write.
            // Blend 0 always goes through, so the plain colours are restored exactly before the
            // flash ends.
            if (Mathf.Abs(
                blend -
                lastSwapBlend) > 0.02f
                || blend <= 0f)
            {
                ApplySwapBlend(blend);
            }
            if (blend <= 0f)
            {
                swapTintActive = false;
            }
        }

        private void ApplySwapBlend(
            float blend)
        {
            lastSwapBlend = blend;
            for (int i = 0;
                i < layers.Length;
                ++i)
            {
                if (layers[i] != null)
                {
                    ApplyLayerTint(
                        i,
                        blend);
                }
            }
        }

        /// <summary>
        /// Builds a new colour-over-lifetime gradient for one layer. Its colour holds the cloud
        /// tint until 30% of lifetime and then shifts to the tip tint. Its alpha rises from 0 to a
        /// peak at 38% and falls back to 0 at the end, so particles fade in and out softly.
        /// </summary>
        private void ApplyLayerTint(
            int index,
            float blend)
        {
            Gradient gradient =
                new();
            // The swap flash raises opacity up to 2.7 times. Example: a base of 0.3 at blend 1
            // gives 0.81. A base of 0.5 would give 1.35, which is clamped to 1.
            float opacity =
                Mathf.Clamp01(
                    baseOpacities[index] *
                    Mathf.Lerp(
                    1f,
                    2.7f,
                    blend));
            Color cloud = Color.Lerp(
                HelOathGhostVisualSettings
                .AuraTint,
                SwapCloudTint,
                blend);
            Color tip = Color.Lerp(
                HelOathGhostVisualSettings
                .AuraTipTint,
                SwapTipTint,
                blend);
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(
                        cloud,
                        0f),
                    new GradientColorKey(
                        cloud,
                        0.30f),
                    new GradientColorKey(
                        tip,
                        1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(
                        0f,
                        0f),
                    new GradientAlphaKey(
                        opacity *
                        0.20f,
                        0.10f),
                    new GradientAlphaKey(
                        opacity *
                        0.80f,
                        0.24f),
                    new GradientAlphaKey(
                        opacity,
                        0.38f),
                    new GradientAlphaKey(
                        opacity *
                        0.75f,
                        0.56f),
                    new GradientAlphaKey(
                        opacity *
                        0.28f,
                        0.78f),
                    new GradientAlphaKey(
                        opacity *
                        0.06f,
                        0.92f),
                    new GradientAlphaKey(
                        0f,
                        1f)
                });
            ParticleSystem.
                ColorOverLifetimeModule
                colour = layers[index]
                .colorOverLifetime;
            colour.enabled = true;
            colour.color =
                new ParticleSystem
                .MinMaxGradient(
                gradient);
        }

        /// <summary>
        /// Called with the current fade amount. The first call with ending set, made while the aura
        /// is still visible, detaches the cloud and starts its release instead of changing the
        /// alpha. If fade is already 0, an ending call just sets the alpha like any other call.
        /// </summary>
        internal void SetFade(
            float amount,
            bool ending)
        {
            if (material == null
                || Released)
            {
                return;
            }
            // Moves the swap flash forward first, so a release that starts on this call begins
            // from the current tint.
            UpdateSwapTint();
            if (ending && fade > 0f)
            {
                // The release component is added to root, which is then unparented while keeping
                // its world position. This lets the cloud linger where the ghost was, even if the
                // parent is destroyed.
                HelOathGhostSoulRelease
                    release = root
                    .AddComponent<
                    HelOathGhostSoulRelease>();
                root.transform.SetParent(
                    null,
                    true);
                release.Initialize(
                    this,
                    owner);
                // Once Released is set, this method returns at its first check. The fade value is
                // frozen at its last amount, and UpdateRelease uses it.
                Released = true;
                return;
            }

            fade =
                Mathf.Clamp01(
                    amount);
            material.color = FadeColor(
                fade);
        }

        /// <summary>
        /// Used during a release. The material alpha becomes the frozen fade times alpha, and each
        /// layer's emission becomes its stored rate times emissionAmount clamped to 0..1. At an
        /// emissionAmount of 0 no new particles spawn, and the ones still alive finish their
        /// lifetimes.
        /// </summary>
        internal void UpdateRelease(
            float alpha,
            float emissionAmount)
        {
            if (material == null)
            {
                return;
            }
            material.color = FadeColor(
                fade * alpha);
            for (int i = 0;
                i < layers.Length;
                ++i)
            {
                if (layers[i] == null)
                {
                    continue;
                }
                ParticleSystem.
                    EmissionModule
                    emission = layers[i]
                    .emission;
                emission.rateOverTime =
                    new ParticleSystem
                    .MinMaxCurve(
                    rates[i] *
                    Mathf.Clamp01(
                    emissionAmount));
            }
        }

        /// <summary>
        /// After a release Dispose does nothing, so only a direct call to DestroyResources frees
        /// the root, material and texture.
        /// </summary>
        public void Dispose()
        {
            if (!Released)
            {
                DestroyResources();
            }
        }

        internal void DestroyResources()
        {
            // The disposed flag makes this safe to call more than once. It also keeps the shared
            // texture count from being lowered twice.
            if (disposed)
            {
                return;
            }
            disposed = true;

            // root is cleared before destruction so the other methods see null and return at once.
            // The object is also deactivated first, because Object.Destroy takes effect only at
            // the end of the frame.
            GameObject currentRoot = root;
            root = null;
            if (currentRoot != null)
            {
                currentRoot.SetActive(false);
                Object.Destroy(currentRoot);
            }
            if (material != null)
            {
                Object.Destroy(material);
            }
            if (holdsSharedTexture)
            {
                holdsSharedTexture = false;
                // The shared texture is destroyed only when the last aura holding it lets go, and
                // the static field is cleared so the next Initialize builds a new one.
                if (--sharedTextureUsers == 0)
                {
                    if (sharedTexture != null)
                    {
                        Object.Destroy(
                            sharedTexture);
                    }
                    sharedTexture = null;
                }
            }
            else if (texture != null)
            {
                Object.Destroy(texture);
            }
            material = null;
            texture = null;
        }
    }

    /// <summary>
    /// Tracks up to three ghosts charged by dealt damage. One ghost is lost
    /// after 30 seconds without a hit, or after 10 seconds while the weapon
    /// is not equipped; further losses follow at least every 10 seconds.
    /// </summary>
    internal sealed class HelOathGhostState
    {
        /// <summary>
        /// Time of the last Update. It is read only once hasClock is set, so the first Update after
        /// a Reset counts no elapsed time.
        /// </summary>
        private float lastUpdate;
        private bool hasClock;
        /// <summary>
        /// Time left before the next soul is lost. Hit refills it to the full inactivity window,
        /// and after each loss it is kept to at least SoulDecaySeconds.
        /// </summary>
        private float inactivityRemaining =
            HelOathGhostRules.InactivitySeconds;
        /// <summary>
        /// A separate countdown that only runs while the weapon is unequipped. It lets souls drain
        /// faster when the weapon is put away.
        /// </summary>
        private float hiddenRemaining = HelOathGhostRules.SoulDecaySeconds;
        private bool equipped = true;

        internal int Count { get; private set; }
        internal float Progress { get; private set; }
        /// <summary>
        /// Goes up by one on every change to Count, and on timed losses or resets that clear
        /// Progress. Callers can compare it to notice that the soul state changed.
        /// </summary>
        internal int Generation { get; private set; }

        /// <summary>
        /// Adds charge from damage dealt. Charge is measured in souls, where one soul costs
        /// fullChargeCost times SoulCostFraction. Ineligible, non-finite, zero or negative input is
        /// ignored, and so is a non-positive cost.
        /// </summary>
        internal void Hit(float now,
            bool eligible,
            float damage,
            float fullChargeCost)
        {
            if (!eligible
                || !Finite(now)
                || !Finite(damage)
                || damage <= 0f
                || !Finite(
                fullChargeCost)
                || fullChargeCost <= 0f)
            {
                return;
            }
            // Decay up to this moment is applied before the new charge, and the weapon counts as
            // equipped from here on. Both timers are then refilled by the hit.
            Update(now, true);
            inactivityRemaining = HelOathGhostRules.InactivitySeconds;
            hiddenRemaining = HelOathGhostRules.SoulDecaySeconds;
            // At the cap, the hit only refreshes the timers, and any charge toward another soul is
            // dropped.
            if (Count == HelOathGhostRules.Limit)
            {
                Progress = 0f;
                return;
            }
            // Example: if one soul costs 50 and the hit deals 75, Progress goes from 0 to 1.5. One
            // soul is added, and 0.5 carries over.
            Progress +=
                damage /
                (fullChargeCost * HelOathGhostRules.SoulCostFraction);
            // The tiny epsilon lets a rounding result such as 0.9999999 count as a full soul.
            // Souls added are capped at the room left under Limit, and reaching the limit clears
            // Progress.
            int splits = (int)Math.Min(
                HelOathGhostRules.Limit - Count,
                Math.Floor(
                    Progress + 0.000001f));
            Count += splits;
            Progress = Count == HelOathGhostRules.Limit
                ? 0f
                : Math.Max(
                0f,
                Progress - splits);
        }

        /// <summary>
        /// Takes away any souls the timers have used up since the last call. A time that is
        /// non-finite or earlier than the last one resets everything, rather than running the
        /// timers backward.
        /// </summary>
        internal void Update(float now, bool isEquipped)
        {
            if (!Finite(now)
                || (hasClock
                && now < lastUpdate))
            {
                Reset();
                return;
            }
            float elapsed = hasClock
                ? now - lastUpdate
                : 0f;
            lastUpdate = now;
            hasClock = true;
            // Each pass removes one soul, or clears leftover Progress when no soul is held, and
            // uses up that step's time. Passes continue until the remaining elapsed time is
            // shorter than the next deadline.
            while ((Count > 0
                || Progress > 0f)
                && elapsed >= 0f)
            {
                // The equip state from before this call decides which deadline applies, since it
                // held during the time that just passed. The new state is stored only after the
                // loop.
                float next = equipped
                    ? inactivityRemaining
                    : Math.Min(
                    inactivityRemaining,
                    hiddenRemaining);
                if (elapsed < next)
                {
                    inactivityRemaining -=
                        elapsed;
                    if (!equipped)
                    {
                        hiddenRemaining -=
                            elapsed;
                    }
                    break;
                }
                elapsed -= next;
                if (Count > 0)
                {
                    --Count;
                }
                Progress = 0f;
                ++Generation;
                // After a loss, later losses come at the remaining inactivity time or every
                // SoulDecaySeconds, whichever is later. Example with windows of 30 and 10: 45
                // seconds idle while equipped with 3 souls loses one at 30 and one at 40, and
                // leaves 1 soul with 5 seconds to go.
                inactivityRemaining = Math.Max(
                    inactivityRemaining -
                    next,
                    HelOathGhostRules.SoulDecaySeconds);
                hiddenRemaining = HelOathGhostRules.SoulDecaySeconds;
            }
            equipped = isEquipped;
        }

        /// <summary>
        /// Spends one soul without touching Progress or the timers. It returns false and changes
        /// nothing when no souls are held.
        /// </summary>
        internal bool SpendOne()
        {
            if (Count <= 0)
            {
                return false;
            }
            --Count;
            ++Generation;
            return true;
        }

        /// <summary>
        /// Returns how many souls were held and then clears all state.
        /// </summary>
        internal int Consume()
        {
            int result = Count;
            Reset();
            return result;
        }

        internal void Reset()
        {
            // Generation goes up only if souls or charge were actually cleared, so resetting an
            // empty state does not count as a change.
            if (Count != 0
                || Progress != 0f)
            {
                ++Generation;
            }
            Count = 0;
            Progress = 0f;
            lastUpdate = 0f;
            hasClock = false;
            equipped = true;
            inactivityRemaining = HelOathGhostRules.InactivitySeconds;
            hiddenRemaining = HelOathGhostRules.SoulDecaySeconds;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(
                value);
        }
    }

    /// <summary>
    /// A snapshot of a fired projectile, used to launch a ghost shot with
    /// scaled damage, push force and splash.
    /// </summary>
    internal sealed class HelOathGhostShot
    {
        /// <summary>
        /// The projectile's start velocity is read by reflection from its private field named
        /// m_vel.
        /// </summary>
        private static readonly FieldInfo VelocityField =
            AccessTools.Field(
            typeof(Projectile),
            "m_vel");
        internal ItemDrop.ItemData Weapon;
        internal HitData.DamageTypes Damage;
        internal Vector3 AimPoint;
        internal Vector3 Velocity;
        internal float Gravity;
        internal float Push;
        internal float Backstab;
        internal bool Special;
        internal bool TouchV;
        internal float Splash;
        internal float Radius;
        internal string Epoch;

        /// <summary>
        /// Copies the projectile's flight and hit values. Damage and push force, and the source
        /// splash, are scaled by the active multiplier when the source shot is Special, and by the
        /// normal multiplier otherwise. Radius, backstab bonus and gravity are copied unscaled.
        /// </summary>
        internal static HelOathGhostShot Capture(
            Projectile projectile,
            HelOathShot source)
        {
            Vector3 startVelocity =
                (Vector3)
                VelocityField.GetValue(
                projectile);
            // The aim point comes from HelOathGhostBolt.CaptureAim, using the projectile's current
            // position, its direction of flight and the owner.
            Vector3 aim = HelOathGhostBolt
                .CaptureAim(
                projectile.transform
                    .position,
                startVelocity.normalized,
                source.Owner);
            float multiplier =
                source.Special
                    ? HelOathGhostRules.ActiveDamageMultiplier
                    : HelOathGhostRules.NormalDamageMultiplier;
            HitData.DamageTypes damage =
                projectile.m_damage;
            // The multiplier is applied to every damage type in the copied DamageTypes value
            // before it is stored in the shot.
            damage.Modify(multiplier);
            return new HelOathGhostShot
            {
                Weapon = source.Owner
                    .GetCurrentWeapon(),
                Damage = damage,
                AimPoint = aim,
                Velocity = startVelocity,
                Gravity = projectile
                    .m_gravity,
                Push = projectile
                    .m_attackForce *
                    multiplier,
                Backstab = projectile
                    .m_backstabBonus,
                Special =
                    source.Special,
                TouchV =
                    source.TouchV,
                Splash =
                    source.Splash *
                    multiplier,
                Radius =
                    source.Radius,
                Epoch =
                    source.Epoch
            };
        }
    }
}
