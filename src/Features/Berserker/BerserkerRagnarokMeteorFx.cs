/*
 * Turns specific meteor projectiles into a crimson Ragnarok effect on every peer and replaces
 * their native impact. On the owning peer, MarkOwnedMeteor writes a flag and a clamped intensity
 * into the meteor's ZDO. It also keeps the caster and explosion radius in a local
 * BerserkerMeteorImpactState component and empties the projectile's own hit effect lists. A
 * Projectile.Update postfix lets any peer that sees the ZDO flag attach the flight visual. A
 * Projectile.OnHit prefix makes the owner spawn a native impact prefab once and broadcast the
 * impact. ConfigureFlight builds a detached world-space effect root that its caller must later
 * pass to StopFlight, and the procedural particle materials are built lazily and cached in static
 * fields.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerRagnarokMeteorFx
    {
        /// <summary>
        /// OnMeteorHit picks one of these at random and falls back to the other with 1 - index, so
        /// that fallback only works while there are exactly two entries.
        /// </summary>
        private static readonly string[] ImpactPrefabs =
        {
            "fx_Abomination_attack2",
            "fx_Abomination_attack3"
        };
        /// <summary>
        /// Compared as a name prefix, so instantiated copies whose names gain a suffix such as
        /// "(Clone)" still match.
        /// </summary>
        private const string MeteorPrefabName = "projectile_meteor";
        /// <summary>
        /// Prefab whose nested VFX children CloneThunderbloodParticle copies for the impact smoke
        /// and sparks.
        /// </summary>
        private const string ThunderbloodPrefab = "BattleaxeGold_BloodLightning";
        internal const float RagnarokMeteorAuraScale = 1.95f;
        internal const float RagnarokMeteorSmokeDarkness = 0.74f;
        internal const float RagnarokMeteorCrimsonGlow = 0.88f;
        /// <summary>
        /// Used by SpawnCrimsonImpact as the lower bound of the cloned smoke's start size.
        /// </summary>
        internal const float MeteorImpactSmokeScale = 1.15f;
        /// <summary>
        /// Built once per kind by FlightMaterial and then shared by every flight and impact layer;
        /// nothing here releases them.
        /// </summary>
        private static Material flameMaterial;
        private static Material smokeMaterial;

        /// <summary>
        /// Returns silently unless this peer owns a valid networked meteor, because only the owner
        /// may write ZDO values. Intensity is clamped to 1..1.8 (for example, 2.5 becomes 1.8 and
        /// 0.4 becomes 1). The clamped value goes to the ZDO so other peers can size their visuals.
        /// Caster and radius are kept only in the local component, which is why OnMeteorHit has to
        /// run on the same owner.
        /// </summary>
        internal static void MarkOwnedMeteor(GameObject meteor, float intensity, Player caster,
            float explosionRadius)
        {
            if (meteor == null)
            {
                return;
            }

            ZNetView view = meteor.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null)
            {
                return;
            }

            view.GetZDO().Set("valrator_he_berserker_ragnarok_meteor_v1", true);
            view.GetZDO().Set("valrator_he_berserker_meteor_intensity_v1",
                Mathf.Clamp(intensity, 1f, 1.8f));
            // An existing state is reused, so a second call overwrites the values instead of
            // adding a duplicate component; Emitted is not reset.
            BerserkerMeteorImpactState state =
                meteor.GetComponent<BerserkerMeteorImpactState>();
            if (state == null)
            {
                state = meteor.AddComponent<BerserkerMeteorImpactState>();
            }

            state.Caster = caster;
            state.Intensity = Mathf.Clamp(intensity, 1f, 1.8f);
            state.ExplosionRadius = explosionRadius;
            // Fresh empty lists are assigned on this instance so the projectile's own hit,
            // water-hit and spawn-on-hit effects do nothing, leaving OnMeteorHit's custom impact
            // as the only one.
            Projectile projectile = meteor.GetComponent<Projectile>();
            if (projectile != null)
            {
                projectile.m_hitEffects = new EffectList();
                projectile.m_hitWaterEffects = new EffectList();
                projectile.m_spawnOnHitEffects = new EffectList();
            }
        }

        /// <summary>
        /// Runs for every projectile on every Update, so the cheap checks come first: rendering
        /// allowed, name prefix, then the ZDO flag. An existing BerserkerMeteorVisual component is
        /// the only guard that stops the attach from repeating on later frames.
        /// </summary>
        internal static void CheckNetworkMeteor(Projectile projectile)
        {
            if (projectile == null || !BerserkerEffects.CanRender)
            {
                return;
            }

            GameObject gameObject = projectile.gameObject;
            if (gameObject == null
                || !gameObject.name.StartsWith(MeteorPrefabName, StringComparison.Ordinal)
                || gameObject.GetComponent<BerserkerMeteorVisual>() != null)
            {
                return;
            }

            ZNetView view = gameObject.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null
                || !view.GetZDO().GetBool(
                    "valrator_he_berserker_ragnarok_meteor_v1", false))
            {
                return;
            }

            // Missing keys read as 1, and the value is clamped again because it arrives from the
            // network rather than from MarkOwnedMeteor on this peer.
            float intensity = Mathf.Clamp(view.GetZDO().GetFloat(
                "valrator_he_berserker_meteor_intensity_v1", 1f), 1f, 1.8f);
            BerserkerEffects.AttachMeteorVisualByIntensity(gameObject, intensity);
        }

        /// <summary>
        /// Hides the meteor's native particles, trails and lights, then tints its meshes charred
        /// through a property block, which overrides values per renderer without editing the
        /// materials. It builds an unparented effect root with four particle layers and a red point
        /// light. Since the root is detached, nothing here moves it with the meteor; whoever holds
        /// the returned transform must do that and finally call StopFlight. It returns null for a
        /// null meteor.
        /// </summary>
        internal static Transform ConfigureFlight(GameObject meteor, float intensity)
        {
            if (meteor == null)
            {
                return null;
            }

            // Silence the native particles, trails and lights and tint the boulder charred.
            ParticleSystem[] nativeParticles =
                meteor.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < nativeParticles.Length; i++)
            {
                ParticleSystem particle = nativeParticles[i];
                if (particle == null)
                {
                    continue;
                }

                // StopEmittingAndClear also removes particles already alive, and disabling the
                // renderer keeps the system invisible even if something plays it again.
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystemRenderer particleRenderer =
                    particle.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null)
                {
                    particleRenderer.enabled = false;
                }
            }

            TrailRenderer[] trails = meteor.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++)
            {
                if (trails[i] != null)
                {
                    trails[i].enabled = false;
                }
            }

            Light[] lights = meteor.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null)
                {
                    lights[i].enabled = false;
                }
            }

            // Both _Color and _BaseColor are set so shaders using either property name get the
            // dark tint; the emission colour only shows on shaders that read it.
            MaterialPropertyBlock charred = new MaterialPropertyBlock();
            charred.SetColor("_Color", new Color(0.075f, 0.012f, 0.018f, 1f));
            charred.SetColor("_BaseColor", new Color(0.075f, 0.012f, 0.018f, 1f));
            charred.SetColor("_EmissionColor", new Color(0.62f, 0.01f, 0.026f, 1f));
            MeshRenderer[] meshes = meteor.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshes.Length; i++)
            {
                if (meshes[i] != null)
                {
                    meshes[i].SetPropertyBlock(charred);
                }
            }

            SkinnedMeshRenderer[] skinnedMeshes =
                meteor.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinnedMeshes.Length; i++)
            {
                if (skinnedMeshes[i] != null)
                {
                    skinnedMeshes[i].SetPropertyBlock(charred);
                }
            }

            // Parenting at local zero and then unparenting with world position kept places the
            // root exactly at the meteor's pose in world space. The scale is reset afterwards
            // because the unparent step would otherwise keep the meteor's world scale.
            GameObject root = new GameObject("Ragnarok_MeteorFlightVFX");
            root.transform.SetParent(meteor.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            // Detach the effect root into world space at the meteor's position.
            root.transform.SetParent(null, true);
            root.transform.localScale = Vector3.one;

            // Takes the largest half-extent of any enabled mesh's world bounds, starting from 0.65
            // and clamped to 1.8. For example, extents (0.4, 0.9, 0.5) give 0.9, and a 3 m extent
            // gives 1.8. Because the start value is 0.65, the 0.45 lower clamp never takes effect.
            float boulderRadius = 0.65f;
            for (int i = 0; i < meshes.Length; i++)
            {
                if (meshes[i] == null || !meshes[i].enabled)
                {
                    continue;
                }

                Vector3 extents = meshes[i].bounds.extents;
                boulderRadius = Mathf.Max(boulderRadius,
                    Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z)));
            }
            boulderRadius = Mathf.Clamp(boulderRadius, 0.45f, 1.8f);

            // Four small, dark layers sized to the boulder.
            CreateFlightLayer(root.transform, "BlackMantle", false, true, boulderRadius,
                0.20f, 0.34f, 0.55f, 1.0f, 0.8f, 2.0f, 100f * intensity,
                new Color(0.085f, 0.013f, 0.02f), new Color(0.035f, 0.025f, 0.03f), 0.52f);
            // Arguments after the radius are lifetime min/max, size min/max and speed min/max
            // (sizes and speeds are multiplied by the radius), the emission rate, hot and cold
            // gradient ends, and peak opacity. The rate scales with intensity, so CrimsonSkin at
            // intensity 1.8 emits 207 particles per second. The two attached layers shell the
            // boulder, while the two wakes trail behind in world space.
            CreateFlightLayer(root.transform, "CrimsonSkin", true, true,
                boulderRadius, 0.16f, 0.30f, 0.38f, 0.75f, 2.5f, 5.5f,
                115f * intensity, new Color(1f, 0.12f, 0.065f),
                new Color(0.4f, 0.006f, 0.02f), 0.82f);
            CreateFlightLayer(root.transform, "FlameWake", true, false, boulderRadius,
                0.18f, 0.36f, 0.5f, 1.0f, 2.5f, 5.5f, 125f * intensity,
                new Color(1f, 0.3f, 0.12f), new Color(0.32f, 0.008f, 0.022f), 0.86f);
            CreateFlightLayer(root.transform, "SmokeWake", false, false, boulderRadius,
                0.65f, 1.1f, 0.85f, 1.45f, 0.4f, 1.5f, 65f * intensity,
                new Color(0.14f, 0.025f, 0.032f), new Color(0.065f, 0.058f, 0.06f), 0.38f);

            // Range follows the boulder, so a radius of 0.65 gives about 2.9 m, and brightness
            // runs from 1.8 to 3.24 across the intensity range.
            Light glow = root.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.045f, 0.025f);
            glow.range = 4.5f * boulderRadius;
            glow.intensity = 1.8f * intensity;
            glow.shadows = LightShadows.None;
            return root.transform;
        }

        /// <summary>
        /// Exposes the cached flame material to other effect code, building it on first use; it is
        /// null if BerserkerEffects has no soft material.
        /// </summary>
        internal static Material TornFlameMaterial()
        {
            return FlightMaterial(true);
        }

        /// <summary>
        /// Copies BerserkerEffects' soft material and gives it a procedural 128×128 alpha mask with
        /// white RGB, so the visible colour comes from the particle gradients. A null soft material
        /// returns null without caching anything, so a later call tries again.
        /// </summary>
        private static Material FlightMaterial(bool flame)
        {
            Material cached = flame ? flameMaterial : smokeMaterial;
            if (cached != null)
            {
                return cached;
            }

            Material soft = BerserkerEffects.SoftMaterial();
            if (soft == null)
            {
                return null;
            }

            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.name = flame ? "Ragnarok_TornFlame" : "Ragnarok_TurbulentSoot";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f;
                    float v = y / 127f;
                    // Three Perlin octaves with weights summing to 1, offset so they are
                    // uncorrelated, give a noise value of roughly 0..1 per pixel.
                    float noise = 0.6f * Mathf.PerlinNoise(u * 6.3f + 13f, v * 6.3f + 29f)
                        + 0.28f * Mathf.PerlinNoise(u * 14f + 7f, v * 14f + 3f)
                        + 0.12f * Mathf.PerlinNoise(u * 31f, v * 31f);
                    float alpha;
                    if (flame)
                    {
                        // Flame draws a vertical ribbon around a seam that wobbles more toward the
                        // top. The ribbon's half-width shrinks from 0.40 at v = 0 to 0.025 at v =
                        // 1, scaled by 0.65 + noise, and the ×12 sharpens its edges. Life fades
                        // the ends, so it is fully opaque only between about v = 0.083 and v =
                        // 0.875.
                        float seam = 0.5f + 0.12f * Mathf.Sin(v * 11f) * v;
                        float ribbon = Mathf.Clamp01((Mathf.Lerp(0.40f, 0.025f, v)
                            * (0.65f + noise) - Mathf.Abs(u - seam)) * 12f);
                        float life = Mathf.Clamp01(v * 12f) * Mathf.Clamp01((1f - v) * 8f);
                        // The final noise factor punches holes where noise drops below 0.27 and is
                        // full above about 0.57, giving the torn look.
                        alpha = ribbon * life * Mathf.Clamp01((noise - 0.27f) * 3.3f);
                    }
                    else
                    {
                        // Soot is a radial puff: field is 1 within half the radius of the centre
                        // and falls to 0 at the edge. It is squared for a softer rim and then
                        // thinned wherever noise is below 0.30.
                        float dx = (u - 0.5f) * 2f;
                        float dy = (v - 0.5f) * 2f;
                        float field = Mathf.Clamp01((1f - Mathf.Sqrt(dx * dx + dy * dy))
                            * 2f);
                        alpha = field * field
                            * Mathf.Clamp01((noise - 0.30f) * 2.5f);
                    }
                    pixels[y * 128 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            texture.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture non-readable, freeing the CPU copy, so
            // its pixels cannot be changed afterwards.
            texture.Apply(false, true);
            // A new Material copies the soft material, so that shared material keeps its own
            // texture.
            cached = new Material(soft);
            cached.name = texture.name;
            cached.mainTexture = texture;
            if (flame) flameMaterial = cached;
            else smokeMaterial = cached;
            return cached;
        }

        /// <summary>
        /// Creates one named particle system under the root through MakeParticles, with a cap of
        /// 128 particles when attached and 240 otherwise. Attached layers simulate in local space
        /// from a thin sphere shell and move only by local velocity. Other layers use a world-space
        /// cone and emit per distance travelled, so a wake thickens as the root moves. The name
        /// gets a "Ragnarok_" prefix that SpawnImpactFlames relies on when looking the system up.
        /// </summary>
        private static void CreateFlightLayer(Transform root, string name, bool flame,
            bool attached, float radius, float lifeMin, float lifeMax, float sizeMin, float sizeMax,
            float speedMin, float speedMax, float rate, Color hot, Color cold, float opacity)
        {
            ParticleSystem particles = BerserkerEffects.MakeParticles(root, FlightMaterial(flame),
                true, lifeMax, sizeMin * radius, sizeMax * radius, speedMin * radius,
                speedMax * radius, attached ? 128 : 240);
            particles.name = "Ragnarok_" + name;
            ParticleSystem.MainModule main = particles.main;
            main.simulationSpace = attached ? ParticleSystemSimulationSpace.Local
                : ParticleSystemSimulationSpace.World;
            // Shape scaling lets the transform scale reshape only the emitter volume, not the
            // particle sizes.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startColor = Color.white;
            main.startRotation = flame
                ? new ParticleSystem.MinMaxCurve(0f)
                : new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            main.gravityModifier = 0f;
            // Keeps simulating off-screen so trails do not freeze and then pop when they come back
            // into view.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = attached ? ParticleSystemShapeType.Sphere
                : ParticleSystemShapeType.Cone;
            shape.radius = radius * (attached ? 0.83f : 0.52f);
            shape.radiusThickness = attached ? 0.15f : 1f;
            shape.angle = 12f;

            if (attached)
            {
                // With zero start speed, all motion comes from local-space velocity, streaming
                // along the root's local z with a small sideways jitter of ±0.35 × radius.
                main.startSpeed = 0f;
                ParticleSystem.VelocityOverLifetimeModule velocity =
                    particles.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.z = new ParticleSystem.MinMaxCurve(
                    speedMin * radius, speedMax * radius);
                velocity.x = new ParticleSystem.MinMaxCurve(
                    -0.35f * radius, 0.35f * radius);
                velocity.y = new ParticleSystem.MinMaxCurve(
                    -0.35f * radius, 0.35f * radius);
            }

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;
            // Inverse to the radius, so a flame wake at radius 1 emits 5 particles per unit and at
            // radius 0.65 about 7.7.
            emission.rateOverDistance = attached ? 0f : (flame ? 5f : 3f) / radius;

            ParticleSystem.NoiseModule noise = particles.noise;
            noise.enabled = true;
            noise.strength = (flame ? 0.65f : 0.85f) * radius;
            noise.frequency = flame ? 2.1f : 1.1f;
            noise.scrollSpeed = flame ? 1.6f : 0.55f;
            noise.octaveCount = 2;
            noise.damping = true;

            // Particles fade in by 8% of their life, drop to 65% of peak opacity by 48%, and
            // vanish at the end while shifting from hot to cold colour.
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[]
            {
                new GradientColorKey(hot, 0f),
                new GradientColorKey(Color.Lerp(hot, cold, 0.45f), 0.38f),
                new GradientColorKey(cold, 1f)
            }, new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(opacity, 0.08f),
                new GradientAlphaKey(opacity * 0.65f, 0.48f),
                new GradientAlphaKey(0f, 1f)
            });
            ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
            colour.enabled = true;
            colour.color = new ParticleSystem.MinMaxGradient(gradient);

            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            // Flame particles swell to full size at 18% of life and shrink to 12%, while smoke
            // keeps growing to 1.75×.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                flame
                    ? new AnimationCurve(new Keyframe(0f, 0.65f), new Keyframe(0.18f, 1f),
                        new Keyframe(1f, 0.12f))
                    : new AnimationCurve(new Keyframe(0f, 0.65f), new Keyframe(0.5f, 1.15f),
                        new Keyframe(1f, 1.75f)));

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            // Only the flame uses stretched billboards, so lengthScale and velocityScale have a
            // visible effect only on those layers.
            renderer.renderMode = flame ? ParticleSystemRenderMode.Stretch
                : ParticleSystemRenderMode.Billboard;
            renderer.lengthScale = 1.65f;
            renderer.velocityScale = 0.035f;
            renderer.cameraVelocityScale = 0f;
            renderer.sortingFudge = flame ? 0.15f : 0f;
        }

        /// <summary>
        /// Stops emission without clearing, so live particles finish their life, turns the light
        /// off at once, and destroys the root after 1.3 s. That delay exceeds the longest flight
        /// lifetime of 1.1 s. Only active child systems are found, because the lookup omits
        /// inactive objects.
        /// </summary>
        internal static void StopFlight(Transform root)
        {
            if (root == null)
            {
                return;
            }

            ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>();
            for (int i = 0; i < particles.Length; i++)
            {
                particles[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }

            Light glow = root.GetComponent<Light>();
            if (glow != null)
            {
                glow.enabled = false;
            }
            UnityEngine.Object.Destroy(root.gameObject, 1.3f);
        }

        /// <summary>
        /// Follows a fixed path attach/battleaxe/VFX (1)/child inside the prefab and returns null
        /// if any step is missing. The child argument may itself be a path such as "Right/Lightning
        /// (3)". The copy sits at the parent's origin, active but stopped and cleared, so the
        /// caller can reconfigure it before emitting. A copy without a ParticleSystem is destroyed.
        /// </summary>
        private static ParticleSystem CloneThunderbloodParticle(Transform parent, string child)
        {
            GameObject source = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(ThunderbloodPrefab) : null;
            Transform attach = source != null ? source.transform.Find("attach") : null;
            Transform axe = attach != null ? attach.Find("battleaxe") : null;
            Transform vfx = axe != null ? axe.Find("VFX (1)") : null;
            Transform source_child = vfx != null ? vfx.Find(child) : null;
            if (source_child == null)
            {
                return null;
            }

            GameObject instance = UnityEngine.Object.Instantiate(
                source_child.gameObject, parent, false);
            instance.name = "Ragnarok_Meteor_" + source_child.name;
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            instance.SetActive(true);
            ParticleSystem particle = instance.GetComponent<ParticleSystem>();
            if (particle == null)
            {
                UnityEngine.Object.Destroy(instance);
                return null;
            }
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return particle;
        }

        /// <summary>
        /// Builds a temporary root at the hit point and fires one-shot bursts into it: up to five
        /// cloned smoke clouds, debris, up to three cloned spark clusters, and scattered flame and
        /// soot. Counts scale with intensity; at 1.4 that is 25 smoke each, 73 debris, 17 sparks,
        /// 90 flames and 31 soot. Destroying the root after 3.6 s removes every child with it.
        /// </summary>
        internal static void SpawnCrimsonImpact(Vector3 hitPoint, float intensity)
        {
            GameObject root = new GameObject("Ragnarok_CharredMeteorImpact");
            root.transform.position = hitPoint;

            // Smoke cloned from the blood-lightning axe's cloud emitters.
            for (int i = 0; i < 5; i++)
            {
                ParticleSystem smoke = CloneThunderbloodParticle(root.transform, "Clouds");
                // A null result means the prefab path is unavailable, so further attempts would
                // fail too and the loop ends.
                if (smoke == null) break;
                smoke.transform.localPosition = new Vector3(
                    UnityEngine.Random.Range(-1.4f, 1.4f), 0.12f,
                    UnityEngine.Random.Range(-1.4f, 1.4f));
                ParticleSystem.MainModule main = smoke.main;
                main.loop = false;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(BerserkerRagnarokMeteorFx.MeteorImpactSmokeScale,
                    2.3f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.11f, 0.015f, 0.025f, 0.8f),
                    new Color(0.40f, 0.035f, 0.05f, 0.67f));
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.3f, 3.8f);
                main.gravityModifier = -0.05f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystem.EmissionModule emission = smoke.emission;
                // With looping off and no time-based rate, the explicit Emit below is the only
                // source of smoke.
                emission.rateOverTime = 0f;
                ParticleSystem.ShapeModule shape = smoke.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.65f;
                smoke.Play();
                smoke.Emit(Mathf.RoundToInt(18f * intensity));
            }

            ParticleSystem debris = BerserkerEffects.MakeParticles(root.transform,
                BerserkerEffects.SolidMaterial(), false, 0.95f, 0.10f, 0.28f,
                3.3f, 8.0f, 100);
            ParticleSystem.MainModule dm = debris.main;
            dm.simulationSpace = ParticleSystemSimulationSpace.World;
            dm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.12f, 0.08f, 0.095f, 0.95f), new Color(0.45f, 0.06f, 0.075f, 0.95f));
            // Strong gravity pulls the debris back down within its 0.95 s lifetime.
            dm.gravityModifier = 2.5f;
            ParticleSystem.ShapeModule ds = debris.shape;
            ds.shapeType = ParticleSystemShapeType.Hemisphere;
            ds.radius = 0.34f;
            debris.Play();
            debris.Emit(Mathf.RoundToInt(52f * intensity));

            // Native blood-lightning sparks.
            for (int i = 0; i < 3; i++)
            {
                ParticleSystem sparks = CloneThunderbloodParticle(root.transform, "Right/Lightning (3)");
                if (sparks == null) break;
                sparks.transform.localPosition = new Vector3(
                    UnityEngine.Random.Range(-0.5f, 0.5f), 0.24f,
                    UnityEngine.Random.Range(-0.5f, 0.5f));
                ParticleSystem.MainModule main = sparks.main;
                main.loop = false;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.22f, 0.48f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
                main.startColor = new Color(1f, 0.15f, 0.15f, 0.83f);
                ParticleSystem.EmissionModule emission = sparks.emission;
                emission.rateOverTime = 0f;
                sparks.Play();
                sparks.Emit(Mathf.RoundToInt(12f * intensity));
            }

            // Flames come last so they can be parented under the same root and be destroyed with
            // it.
            SpawnImpactFlames(root.transform, intensity);

            UnityEngine.Object.Destroy(root, 3.6f);
        }

        /// <summary>
        /// Reuses CreateFlightLayer with radius 1 and rate 0 for both layers, then turns each into
        /// a non-looping sphere burst with no distance emission. The velocity limit damps the 5–11
        /// start speed of the flames toward 2.5. Play(false) starts only that system, not its
        /// children.
        /// </summary>
        private static void SpawnImpactFlames(Transform root, float intensity)
        {
            CreateFlightLayer(root, "ImpactFlameScatter", true, false, 1f, 0.38f, 0.8f,
                0.45f, 0.95f, 5f, 11f, 0f, new Color(1f, 0.24f, 0.1f),
                new Color(0.11f, 0.005f, 0.015f), 0.92f);
            // The lookup depends on the "Ragnarok_" prefix added in CreateFlightLayer; a different
            // name would make Find return null and this line throw.
            ParticleSystem flame = root.Find("Ragnarok_ImpactFlameScatter")
                .GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = flame.main;
            main.loop = false;
            main.gravityModifier = 0.25f;
            ParticleSystem.EmissionModule emission = flame.emission;
            emission.rateOverDistance = 0f;
            ParticleSystem.ShapeModule shape = flame.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.38f;
            ParticleSystem.LimitVelocityOverLifetimeModule limit =
                flame.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 2.5f;
            limit.dampen = 0.18f;
            flame.Play(false);
            flame.Emit(Mathf.RoundToInt(64f * intensity));

            CreateFlightLayer(root, "ImpactSootScatter", false, false, 1f, 0.65f,
                1.25f, 0.65f, 1.2f, 1.5f, 4f, 0f,
                new Color(0.18f, 0.018f, 0.028f),
                new Color(0.035f, 0.028f, 0.03f), 0.46f);
            ParticleSystem soot = root.Find("Ragnarok_ImpactSootScatter")
                .GetComponent<ParticleSystem>();
            main = soot.main;
            main.loop = false;
            main.gravityModifier = -0.08f;
            emission = soot.emission;
            emission.rateOverDistance = 0f;
            shape = soot.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.55f;
            soot.Play(false);
            soot.Emit(Mathf.RoundToInt(22f * intensity));
        }

        /// <summary>
        /// Runs before every Projectile.OnHit, so it filters out non-finite hit points, non-owners,
        /// unflagged projectiles and projectiles without state. Emitted is set before any spawning,
        /// so later OnHit calls on the same meteor do nothing even if the work below throws. Each
        /// step has its own try, so a failed native prefab does not block the broadcast.
        /// </summary>
        internal static void OnMeteorHit(Projectile projectile, Vector3 hitPoint)
        {
            if (projectile == null || float.IsNaN(hitPoint.x) || float.IsNaN(hitPoint.y)
                || float.IsNaN(hitPoint.z) || float.IsInfinity(hitPoint.x)
                || float.IsInfinity(hitPoint.y) || float.IsInfinity(hitPoint.z))
            {
                return;
            }

            ZNetView view = projectile.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()
                || view.GetZDO() == null || !view.GetZDO().GetBool(
                    "valrator_he_berserker_ragnarok_meteor_v1", false))
            {
                return;
            }

            BerserkerMeteorImpactState payload =
                projectile.GetComponent<BerserkerMeteorImpactState>();
            if (payload == null || payload.Emitted)
            {
                return;
            }
            payload.Emitted = true;

                try
                {
                    // Range with integer bounds excludes the maximum, giving index 0 or 1, and 1 -
                    // index is then the other entry.
                    int impactIndex = UnityEngine.Random.Range(0, ImpactPrefabs.Length);
                    GameObject impactPrefab = ZNetScene.instance
                        ?.GetPrefab(ImpactPrefabs[impactIndex]);
                    if (impactPrefab == null)
                    {
                        impactPrefab = ZNetScene.instance?.GetPrefab(
                            ImpactPrefabs[1 - impactIndex]);
                    }
                    if (impactPrefab != null)
                    {
                        UnityEngine.Object.Instantiate(impactPrefab, hitPoint,
                            Quaternion.identity);
                    }
                    else
                    {
                        HaldorExpansionPlugin.Log?.LogWarning(
                            "[Berserker] Native Abomination meteor impact prefab unavailable.");
                    }
                }
                catch (Exception ex)
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Berserker] Native Abomination meteor impact failed: " + ex.Message);
                }

                try
                {
                    // Caster and radius come from the local state written by MarkOwnedMeteor,
                    // which exists only on the owner; this is why the owner check above is
                    // required.
                    BerserkerEffects.BroadcastRagnarokMeteorImpact(payload.Caster, hitPoint,
                        payload.Intensity, payload.ExplosionRadius);
                }
                catch (Exception ex)
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Berserker] Meteor impact visuals broadcast failed: " + ex.Message);
                }
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class BerserkerRagnarokMeteorHitPatch
    {
        /// <summary>
        /// Returns void, so the original OnHit always runs after this.
        /// </summary>
        private static void Prefix(Projectile __instance, Vector3 hitPoint)
        {
            BerserkerRagnarokMeteorFx.OnMeteorHit(__instance, hitPoint);
        }
    }

    /// <summary>
    /// Per-meteor data held on the owning peer. Emitted makes the impact fire only once, and the
    /// field defaults apply only if the component is added without MarkOwnedMeteor setting them.
    /// </summary>
    internal sealed class BerserkerMeteorImpactState : MonoBehaviour
    {
        internal Player Caster;
        internal bool Emitted;
        internal float Intensity = 1f;
        internal float ExplosionRadius = 5f;
    }

    [HarmonyPatch(typeof(Projectile), "Update")]
    internal static class BerserkerRagnarokMeteorNetworkVisualPatch
    {
        /// <summary>
        /// Runs after every projectile's Update, including unrelated ones, which is why
        /// CheckNetworkMeteor starts with cheap filters.
        /// </summary>
        private static void Postfix(Projectile __instance)
        {
            BerserkerRagnarokMeteorFx.CheckNetworkMeteor(__instance);
        }
    }
}
