/*
 * Builds the sound and particle effects for the Berserker Ragnarok ability: a cast sequence on a
 * player and release bursts at a point or under a parent. OnCast and BeginLocalSkywardAura play a
 * cast clip that is looked up once in a game prefab and cached in static fields. They then
 * schedule a bell prefab through a coroutine on the player and build a skyward aura root under the
 * player, whose flames, sparks and lightning are handed to a BerserkerRagnarokAscension
 * controller. Lightning and smoke are cloned from child objects of the
 * BattleaxeGold_BloodLightning prefab and reconfigured; if that child path is missing, the helpers
 * return null and callers skip the piece. SpawnReleaseLightning bursts lightning under a given
 * parent, while OnRelease builds a free-standing root of clouds and sparks that destroys itself
 * after 3.5 seconds.
 */
using System.Collections;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerRagnarokFx
    {
        /// <summary>
        /// Prefab that PlayCastSound only reads an audio clip from; the prefab itself is never
        /// instantiated.
        /// </summary>
        private const string CastSoundPrefab = "sfx_fader_fissure_footslide";
        /// <summary>
        /// Gap between the immediate cast sound and the bell prefab spawned by the coroutine.
        /// </summary>
        private const float CastBellDelaySeconds = 1.3f;
        private const string CastBellPrefab = "sfx_fader_death_start";
        /// <summary>
        /// Both CreateThunderbloodLightning and MakeCloud walk the attach/battleaxe/VFX (1) child
        /// path of this prefab to find their templates.
        /// </summary>
        private const string ThunderbloodPrefab = "BattleaxeGold_BloodLightning";
        /// <summary>
        /// This delay and the emission length below are passed unchanged to
        /// BerserkerRagnarokAscension.Initialize, which interprets them.
        /// </summary>
        internal const float SkywardAuraStartDelaySeconds = 0.3f;
        internal const float SkywardAuraEmissionSeconds = 1.1f;
        /// <summary>
        /// Added along local up to every lightning clone's requested position, so an origin at y
        /// 0.73 ends at y 1.58.
        /// </summary>
        internal const float ThunderbloodLightningHeightOffset = 0.85f;
        /// <summary>
        /// Scales both ends of the lightning start size; for example, the cast maximum becomes
        /// 0.037 * 2.5 = 0.0925.
        /// </summary>
        internal const float ThunderbloodLightningThicknessMultiplier = 2.5f;
        /// <summary>
        /// Scales the vertical velocity range; for example, the cast range 3.0 to 5.5 becomes 7.5
        /// to 13.75.
        /// </summary>
        internal const float ThunderbloodLightningLengthMultiplier = 2.5f;

        /// <summary>
        /// Cache shared by every call; it becomes true only once the sound prefab has actually been
        /// found, even if that prefab yields no clip.
        /// </summary>
        private static bool searchedCastAudio;
        private static AudioClip castAudio;

        /// <summary>
        /// Entry point for a cast on any player; castVisualRoot must be non-null, but the aura is
        /// built under the player's own transform.
        /// </summary>
        internal static void OnCast(Player player, Transform castVisualRoot, float duration, float auraStrength)
        {
            if (player == null || castVisualRoot == null)
            {
                return;
            }

            // The local player already carrying an ascension component means the aura has already
            // been started, for example by BeginLocalSkywardAura, so the whole effect is not
            // played a second time.
            if (player == Player.m_localPlayer && player.GetComponentInChildren<BerserkerRagnarokAscension>() != null)
            {
                return;
            }

            // The sound plays now and the bell follows CastBellDelaySeconds later, while the aura
            // starts in the same frame.
            PlayCastSound(player);
            ScheduleCastBell(player, CastBellDelaySeconds);
            BeginSkywardAura(player, auraStrength);
        }

        /// <summary>Starts the local predicted visual/audio without a cast visual root.</summary>
        internal static void BeginLocalSkywardAura(Player player, float auraStrength)
        {
            // Unlike OnCast, this path is gated on BerserkerEffects.CanRender and needs no cast
            // visual root.
            if (player == null || !BerserkerEffects.CanRender)
            {
                return;
            }

            PlayCastSound(player);
            ScheduleCastBell(player, CastBellDelaySeconds);
            BeginSkywardAura(player, auraStrength);
        }

        /// <summary>
        /// Finishes any aura already under the player and then builds a new one: 12 flames, one
        /// spark column and up to three lightning clones, all registered with one controller.
        /// </summary>
        private static void BeginSkywardAura(Player player, float auraStrength)
        {
            if (player == null)
            {
                return;
            }

            Gradient palette = BerserkerWrathAura.InfernoGradient(auraStrength);

            // Every earlier controller anywhere under the player is told to Finish, so repeated
            // casts replace the aura instead of stacking.
            BerserkerRagnarokAscension[] existing = player.GetComponentsInChildren<BerserkerRagnarokAscension>();
            for (int i = 0; i < existing.Length; i++)
            {
                if (existing[i] != null)
                {
                    existing[i].Finish();
                }
            }

            // Parented with worldPositionStays false at local zero, so every offset below is
            // relative to the player's pivot.
            GameObject auraRoot = new GameObject("Berserker_RagnarokSkywardAura");
            auraRoot.transform.SetParent(player.transform, false);
            auraRoot.transform.localPosition = Vector3.zero;

            BerserkerRagnarokAscension controller = auraRoot.AddComponent<BerserkerRagnarokAscension>();
            controller.Initialize(player, SkywardAuraStartDelaySeconds, SkywardAuraEmissionSeconds);

            // Mirrored pairs around the body, with heights rising from 0.28 to 2.12; indices 8 to
            // 11 are the four highest points.
            Vector3[] flameOrigins =
            {
                new Vector3(-0.34f, 0.28f, 0.15f), new Vector3(0.34f, 0.28f, -0.15f),
                new Vector3(0.00f, 0.50f, 0.38f), new Vector3(0.00f, 0.52f, -0.38f),
                new Vector3(-0.46f, 1.02f, 0.04f), new Vector3(0.46f, 1.02f, -0.04f),
                new Vector3(0.06f, 1.15f, 0.39f), new Vector3(-0.06f, 1.17f, -0.39f),
                new Vector3(-0.31f, 1.70f, 0.02f), new Vector3(0.31f, 1.70f, -0.02f),
                new Vector3(0.00f, 2.08f, 0.18f), new Vector3(0.00f, 2.12f, -0.18f)
            };

            for (int i = 0; i < flameOrigins.Length; i++)
            {
                // The upper four flames use a smaller radius and a lower rate, giving a nominal
                // total of 8 * 16 + 4 * 12 = 176 particles per second.
                bool upper = i >= 8;
                float radius = upper ? 0.24f : 0.34f;
                float rate = upper ? 12f : 16f;
                ParticleSystem flame = MakeAscendingFlame(
                    auraRoot.transform,
                    flameOrigins[i],
                    palette,
                    radius,
                    rate,
                    auraStrength);
                // Each flame is registered with the same rate it was built with; the flame is null
                // when TornFlameMaterial returns null.
                controller.Register(flame, rate);
            }

            ParticleSystem sparks = BerserkerEffects.MakeParticles(
                auraRoot.transform,
                BerserkerEffects.SoftMaterial(),
                true,
                0.86f,
                0.04f,
                0.10f,
                0.35f,
                1.3f,
                190);
            ParticleSystem.MainModule sparkMain = sparks.main;
            // The gradient sampled at 0.12 is reused for the lightning below, so sparks and
            // lightning share one colour.
            sparkMain.startColor = palette.Evaluate(0.12f);
            // World simulation leaves emitted sparks behind in place while the player moves.
            sparkMain.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule sparkShape = sparks.shape;
            sparkShape.shapeType = ParticleSystemShapeType.Sphere;
            sparkShape.position = new Vector3(0f, 1.08f, 0f);
            sparkShape.radius = 0.44f;
            ParticleSystem.EmissionModule sparkEmission = sparks.emission;
            // This matches the base rate passed to RegisterSparks below.
            sparkEmission.rateOverTime = 46f;
            ParticleSystem.VelocityOverLifetimeModule sparkVelocity = sparks.velocityOverLifetime;
            sparkVelocity.enabled = false;
            sparkVelocity.space = ParticleSystemSimulationSpace.World;
            sparkVelocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Velocity is purely vertical, with a speed of 5.5 to 9.5 and no sideways drift.
            sparkVelocity.y = new ParticleSystem.MinMaxCurve(5.5f, 9.5f);
            sparkVelocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            sparkVelocity.enabled = true;
            controller.RegisterSparks(sparks, 46f);

            // Three cast lightning points; CreateThunderbloodLightning lifts each one by a further
            // 0.85.
            Vector3[] lightningOrigins =
            {
                new Vector3(-0.28f, 0.73f, 0.06f), new Vector3(0.28f, 0.91f, -0.06f), new Vector3(0.03f, 1.56f, 0.20f)
            };
            for (int i = 0; i < lightningOrigins.Length; i++)
            {
                ParticleSystem lightning = CreateThunderbloodLightning(auraRoot.transform, lightningOrigins[i], false);
                // A null result means the prefab's child path was not found, and that point is
                // skipped.
                if (lightning != null)
                {
                    ParticleSystem.MainModule main = lightning.main;
                    // Replaces the fixed red colour set by CreateThunderbloodLightning with the
                    // palette colour.
                    main.startColor = palette.Evaluate(0.12f);
                    // Registered with a rate of 10, although the clone itself leaves
                    // CreateThunderbloodLightning with rateOverTime 0 and stopped.
                    controller.RegisterSparks(lightning, 10f);
                }
            }
        }

        /// <summary>
        /// Clones the "Lightning (3)" particle object from the prefab under parent and retunes it;
        /// release selects the one-shot burst variant, otherwise a looping cast variant.
        /// </summary>
        private static ParticleSystem CreateThunderbloodLightning(Transform parent, Vector3 localPosition, bool release)
        {
            // Each step of the lookup yields null if the scene or any child is missing, so a
            // single check at the end covers every failure.
            ZNetScene scene = ZNetScene.instance;
            GameObject battleaxeGold = scene != null ? scene.GetPrefab(ThunderbloodPrefab) : null;
            Transform attach = battleaxeGold != null ? battleaxeGold.transform.Find("attach") : null;
            Transform battleaxe = attach != null ? attach.Find("battleaxe") : null;
            Transform native = battleaxe != null ? battleaxe.Find("VFX (1)") : null;
            Transform right = native != null ? native.Find("Right") : null;
            Transform lightning = right != null ? right.Find("Lightning (3)") : null;
            if (lightning == null)
            {
                return null;
            }

            // The clone is placed in parent space, so the preset position, rotation and scale
            // below are local.
            GameObject clone = UnityEngine.Object.Instantiate(lightning.gameObject, parent, false);
            clone.name = release ? "Ragnarok_ThunderbloodReleaseSpark" : "Ragnarok_ThunderbloodCastSpark";
            clone.transform.localPosition = localPosition
                                            + (Vector3.up * ThunderbloodLightningHeightOffset);
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            // The clone keeps the template's active flag, so it is switched on explicitly.
            clone.SetActive(true);

            ParticleSystem system = clone.GetComponent<ParticleSystem>();
            if (system == null)
            {
                // A clone without a ParticleSystem on its root is destroyed at once so no empty
                // object is left behind.
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // Clears any particles and emission state that came with the copy before the modules
            // are changed.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            // Release clones play once; cast clones loop.
            main.loop = !release;
            // Lifetime is 0.35 to 0.60 s for release and 0.40 to 0.72 s for cast.
            main.startLifetime = new ParticleSystem.MinMaxCurve(release ? 0.35f : 0.40f, release ? 0.60f : 0.72f);
            // Release sizes run from 0.0475 to 0.125, and cast sizes from 0.0475 to 0.0925.
            main.startSize = new ParticleSystem.MinMaxCurve(
                0.019f * ThunderbloodLightningThicknessMultiplier,
                (release ? 0.050f : 0.037f) * ThunderbloodLightningThicknessMultiplier);
            main.startSpeed = 0f;
            main.startColor = new Color(1f, 0.33f, 0.24f, release ? 0.62f : 0.43f);
            main.maxParticles = release ? 70 : 46;
            main.gravityModifier = 0f;
            // Particles are simulated in world space, so they stay where they were emitted.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = release ? 0.32f : 0.25f;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = false;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.45f, 0.45f);
            // Vertical speed is 11.25 to 17.5 for release and 7.5 to 13.75 for cast, with a
            // sideways spread of ±0.45.
            velocity.y = new ParticleSystem.MinMaxCurve(
                (release ? 4.5f : 3.0f)
                    * ThunderbloodLightningLengthMultiplier,
                (release ? 7.0f : 5.5f)
                    * ThunderbloodLightningLengthMultiplier);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.45f, 0.45f);
            velocity.enabled = true;
            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.08f, 0.19f);
            noise.frequency = 0.48f;
            noise.scrollSpeed = 0.3f;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = true;
            // With a zero rate, the clone emits nothing on its own; SpawnReleaseLightning drives
            // it with explicit Emit calls.
            emission.rateOverTime = 0f;
            return system;
        }

        /// <summary>Adds native thunderblood bursts under the given parent.</summary>
        internal static void SpawnReleaseLightning(Transform parent, float intensity)
        {
            // Without a parent, nothing is created.
            if (parent == null)
            {
                return;
            }

            // Four points below and around the parent origin, each raised by 0.85 in
            // CreateThunderbloodLightning.
            Vector3[] lightningOrigins =
            {
                new Vector3(-0.34f, -0.54f, 0.10f), new Vector3(0.34f, -0.54f, -0.10f),
                new Vector3(0f, 0.04f, 0.24f), new Vector3(0f, 0.26f, -0.24f)
            };
            // Intensity is clamped to 1 to 2; intensity 1 gives 7 and intensity 3 gives 14, and
            // intensity 1.5 gives 10 because RoundToInt rounds 10.5 to the even number.
            int burst = Mathf.RoundToInt(7f * Mathf.Clamp(intensity, 1f, 2f));

            for (int i = 0; i < lightningOrigins.Length; i++)
            {
                ParticleSystem lightning = CreateThunderbloodLightning(parent, lightningOrigins[i], true);
                if (lightning == null)
                {
                    continue;
                }

                // Play is called before Emit because the clone was stopped when it was created.
                lightning.Play();
                lightning.Emit(burst);
            }
        }

        /// <summary>Adds a native fire/smoke/spark release around an activated strike.</summary>
        internal static void OnRelease(Vector3 center, float intensity)
        {
            // The root has no parent, so the effect stays at center and no player is needed.
            GameObject root = new GameObject("Berserker_RagnarokNativeRelease");
            root.transform.position = center;

            // Seven cloud points; only the last one, at height 2.0, counts as the top cloud.
            Vector3[] cloudOffsets =
            {
                new Vector3(-0.23f, 0.45f, 0.07f), new Vector3(0.23f, 0.45f, -0.07f),
                new Vector3(0.00f, 0.65f, 0.19f), new Vector3(0.00f, 0.65f, -0.19f),
                new Vector3(-0.17f, 1.35f, 0.04f), new Vector3(0.17f, 1.35f, -0.04f),
                new Vector3(0.00f, 2.00f, 0.00f)
            };
            for (int i = 0; i < cloudOffsets.Length; i++)
            {
                // The top cloud is paler, more transparent, narrower and smaller in its burst.
                bool top = i == cloudOffsets.Length - 1;
                // Rate 0 and duration 1 are passed, and MakeCloud gets no destroy timer, so the
                // root's destruction removes these clouds.
                ParticleSystem cloud = MakeAscendingCloud(
                    root.transform,
                    cloudOffsets[i],
                    top ? new Color(1f, 0.39f, 0.30f, 0.55f) : new Color(1f, 0.23f, 0.17f, 0.68f),
                    top ? 0.16f : 0.24f,
                    0f,
                    1f);
                if (cloud != null)
                {
                    ParticleSystem.MainModule main = cloud.main;
                    // MakeAscendingCloud sets loop to true, and this turns it off again so each
                    // cloud emits only the burst below.
                    main.loop = false;
                    // 6 × 20 + 12 = 132 cloud particles in total, provided every clone was found.
                    cloud.Emit(top ? 12 : 20);
                }
            }

            // The spark system is created with its looping flag off, and its count is driven
            // entirely by the Emit call below.
            ParticleSystem sparks = BerserkerEffects.MakeParticles(
                root.transform,
                BerserkerEffects.SoftMaterial(),
                false,
                0.9f,
                0.04f,
                0.12f,
                2.3f,
                5.2f,
                130);
            ParticleSystem.MainModule sparkMain = sparks.main;
            sparkMain.startColor = new Color(1f, 0.69f, 0.37f, 0.78f);
            sparkMain.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.52f;
            shape.position = new Vector3(0f, 1.40f, 0f);
            ParticleSystem.EmissionModule emission = sparks.emission;
            // With a zero rate, only the explicit burst produces sparks.
            emission.rateOverTime = 0f;
            sparks.Play();
            // Intensity is clamped to 1 to 1.9; intensity 1 gives 65 sparks, and intensity 2 gives
            // round(123.5) = 124.
            sparks.Emit(Mathf.RoundToInt(65f * Mathf.Clamp(intensity, 1f, 1.9f)));

            // Destroying the root after 3.5 s also removes every cloud and spark system under it.
            UnityEngine.Object.Destroy(root, 3.5f);
        }

        /// <summary>
        /// Plays the bell immediately, or after delaySeconds through a coroutine hosted on the
        /// player.
        /// </summary>
        private static void ScheduleCastBell(Player player, float delaySeconds)
        {
            if (player == null)
            {
                return;
            }

            // A zero or negative delay plays the bell in the same frame.
            if (delaySeconds <= 0f)
            {
                PlayCastBell(player);
                return;
            }

            // The coroutine belongs to the player component, so Unity stops it if that object is
            // destroyed or deactivated.
            player.StartCoroutine(PlayCastBellDelayed(player, delaySeconds));
        }

        private static IEnumerator PlayCastBellDelayed(Player player, float delaySeconds)
        {
            yield return new WaitForSeconds(delaySeconds);
            // After the wait, the bell is skipped if the player died or if there is no local
            // player or scene left.
            if (player == null || player.IsDead() || Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                yield break;
            }

            PlayCastBell(player);
        }

        /// <summary>
        /// Spawns the bell prefab at the player's center point and logs a warning instead of
        /// throwing if anything fails.
        /// </summary>
        private static void PlayCastBell(Player player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                // A missing scene and a missing prefab are treated the same way and both log a
                // warning.
                GameObject bellPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CastBellPrefab) : null;
                if (bellPrefab == null)
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        $"[Berserker] Ragnarok cast bell prefab unavailable: {CastBellPrefab}");
                    return;
                }

                // A networked bell prefab is only instantiated by its owning player.
                if (bellPrefab.GetComponentInChildren<ZNetView>(true) != null && player != Player.m_localPlayer)
                {
                    return;
                }

                // The spawned object is not tracked here; its lifetime is left to the prefab.
                UnityEngine.Object.Instantiate(bellPrefab, player.GetCenterPoint(), Quaternion.identity);
            }
            catch (System.Exception exception)
            {
                // Only the exception message is logged, and the cast continues.
                HaldorExpansionPlugin.Log?.LogWarning($"[Berserker] Ragnarok cast bell failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Plays the cached cast clip through a temporary AudioSource at the player's center; it is
        /// full 2D for the local player and mostly 3D for everyone else.
        /// </summary>
        private static void PlayCastSound(Player player)
        {
            // While the scene or prefab is unavailable, the flag stays false, so the search is
            // repeated on later casts.
            if (!searchedCastAudio)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CastSoundPrefab) : null;
                if (prefab != null)
                {
                    ZSFX[] zsfx = prefab.GetComponentsInChildren<ZSFX>(true);
                    // The first non-null clip in the first ZSFX that has one is taken; the outer
                    // loop stops as soon as castAudio is set.
                    for (int i = 0; i < zsfx.Length && castAudio == null; i++)
                    {
                        ZSFX effect = zsfx[i];
                        if (effect == null || effect.m_audioClips == null)
                        {
                            continue;
                        }

                        for (int c = 0; c < effect.m_audioClips.Length; c++)
                        {
                            AudioClip candidate = effect.m_audioClips[c];
                            if (candidate != null)
                            {
                                castAudio = candidate;
                                break;
                            }
                        }
                    }

                    // If no ZSFX clip is found, the first AudioSource with a clip is used instead.
                    if (castAudio == null)
                    {
                        AudioSource[] audioSources = prefab.GetComponentsInChildren<AudioSource>(true);
                        for (int i = 0; i < audioSources.Length; i++)
                        {
                            if (audioSources[i] != null && audioSources[i].clip != null)
                            {
                                castAudio = audioSources[i].clip;
                                break;
                            }
                        }
                    }

                    // Once the prefab has been searched, the result is final: a prefab without any
                    // clip leaves castAudio null and the sound silent on later calls.
                    searchedCastAudio = true;
                }
            }

            if (castAudio == null)
            {
                return;
            }

            // A non-local player can be any other networked player whose cast is being shown here.
            bool localPlayer = player == Player.m_localPlayer;
            // The nested initializer sets the position on the transform that the new GameObject
            // already has.
            GameObject audioObject = new GameObject("Berserker_RagnarokCastSfx")
            {
                transform =
                {
                    position = player.GetCenterPoint()
                }
            };
            AudioSource source = audioObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = castAudio;
            // A blend of 0 plays the sound flat for the caster; 0.92 lets distance and direction
            // shape it for others, between 3 and 34 units.
            source.spatialBlend = localPlayer ? 0f : 0.92f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 3f;
            source.maxDistance = 34f;
            source.dopplerLevel = 0f;
            source.pitch = 1f;
            // The base volume is scaled by the game's SFX volume setting.
            source.volume = (localPlayer ? 0.82f : 0.62f) * AudioMan.GetSFXVolume();
            source.Play();
            // The object is destroyed 0.3 s after the clip ends; a 2 s clip at pitch 1 is removed
            // after 2.3 s.
            UnityEngine.Object.Destroy(audioObject, (castAudio.length / source.pitch) + 0.3f);
        }

        /// <summary>
        /// Clones the prefab's "Clouds" smoke object under parent, retunes it and plays it; a
        /// looping clone with destroyWithTimer set is destroyed after duration + 1.2 s.
        /// </summary>
        private static ParticleSystem MakeCloud(
            Transform parent,
            Vector3 local,
            bool loop,
            float duration,
            float minSize,
            float maxSize,
            float speedMin,
            float speedMax,
            float radius,
            float rate,
            Color tint,
            int burst = 0,
            bool destroyWithTimer = true)
        {
            // The same null-propagating lookup as in CreateThunderbloodLightning, ending at the
            // "Clouds" child instead of the lightning child.
            ZNetScene scene = ZNetScene.instance;
            GameObject battleaxeGold = scene != null ? scene.GetPrefab(ThunderbloodPrefab) : null;
            Transform attach = battleaxeGold != null ? battleaxeGold.transform.Find("attach") : null;
            Transform battleaxe = attach != null ? attach.Find("battleaxe") : null;
            Transform native = battleaxe != null ? battleaxe.Find("VFX (1)") : null;
            Transform clouds = native != null ? native.Find("Clouds") : null;
            if (clouds == null)
            {
                return null;
            }

            GameObject clone = UnityEngine.Object.Instantiate(clouds.gameObject, parent, false);
            clone.name = loop ? "Ragnarok_CastWispySmoke" : "Ragnarok_BurstWispySmoke";
            clone.transform.localPosition = local;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            clone.SetActive(true);

            ParticleSystem system = clone.GetComponent<ParticleSystem>();
            if (system == null)
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // Clears the copied state so the settings below start from an empty system.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = loop;
            // Lifetime is 0.76 to 1.42 s when looping and 0.55 to 1.14 s otherwise.
            main.startLifetime = new ParticleSystem.MinMaxCurve(loop ? 0.76f : 0.55f, loop ? 1.42f : 1.14f);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startColor = tint;
            main.maxParticles = 95;
            // Local simulation makes existing smoke follow the parent; MakeAscendingCloud switches
            // this to world space afterwards.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = false;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.09f, 0.09f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.35f, 0.92f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.09f, 0.09f);
            velocity.enabled = true;
            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.08f, 0.20f);
            noise.frequency = 0.54f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.38f);
            // The system is already playing when it is returned, so later module changes by the
            // caller apply to a running system.
            system.Play();
            if (burst > 0)
            {
                system.Emit(burst);
            }

            // Non-looping clones and clones with destroyWithTimer false are never destroyed here,
            // so the caller must remove them.
            if (loop && destroyWithTimer)
            {
                UnityEngine.Object.Destroy(clone, duration + 1.2f);
            }

            return system;
        }

        /// <summary>Builds a native mesh flame whose base originates from the source and tips lead upward.</summary>
        private static ParticleSystem MakeAscendingFlame(
            Transform parent,
            Vector3 origin,
            Gradient palette,
            float radius,
            float rate,
            float strength)
        {
            // Without the torn flame material, no flame is built and null is returned.
            Material material = BerserkerRagnarokMeteorFx.TornFlameMaterial();
            if (material == null)
            {
                return null;
            }

            // Strength is clamped to 0 to 1 and maps to a size factor of 0.85 to 1.25; for
            // example, strength 0.5 gives 1.05, so sizes run from 0.378 to 0.714.
            float thunderbloodScale = Mathf.Lerp(
                0.85f,
                1.25f,
                Mathf.Clamp01(strength));

            ParticleSystem system = BerserkerEffects.MakeParticles(
                parent,
                material,
                true,
                1.8f,
                0.36f * thunderbloodScale,
                0.68f * thunderbloodScale,
                0f,
                0f,
                80);
            system.name = "Ragnarok_AscendingFlame";
            system.transform.localPosition = origin;

            ParticleSystem.MainModule main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startColor = Color.white;
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            // World simulation leaves flame tongues behind as the player moves, while local
            // scaling follows the flame transform's own scale.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = rate;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f);
            // Fast upward velocity of 9 to 14 with little sideways spread makes the stretched
            // particles read as tongues rising from their base.
            velocity.y = new ParticleSystem.MinMaxCurve(9f, 14f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f);
            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.28f;
            noise.frequency = 2.1f;
            noise.scrollSpeed = 1.6f;
            noise.octaveCount = 2;
            noise.quality = ParticleSystemNoiseQuality.Medium;
            noise.damping = true;
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            // The palette tints each particle over its lifetime, with the start colour left white
            // so the gradient sets the final colour.
            color.color = new ParticleSystem.MinMaxGradient(palette);
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            // Stretched rendering lengthens each particle along its velocity using lengthScale and
            // velocityScale, and camera motion has no effect.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.85f;
            renderer.velocityScale = 0.035f;
            renderer.cameraVelocityScale = 0f;
            return system;
        }

        /// <summary>
        /// Wraps MakeCloud with no timer and then reconfigures the result as a long-lived,
        /// world-space smoke column pushed upward.
        /// </summary>
        private static ParticleSystem MakeAscendingCloud(Transform parent, Vector3 origin, Color tint, float radius, float rate, float duration)
        {
            // Passing destroyWithTimer false means the duration has no effect, and the caller's
            // hierarchy decides how long the cloud lives.
            ParticleSystem system = MakeCloud(
                parent,
                origin,
                true,
                duration,
                0.62f,
                1.16f,
                0.18f,
                0.48f,
                radius,
                rate,
                tint,
                0,
                false);
            if (system == null)
            {
                return null;
            }

            // These settings override what MakeCloud chose, including lifetime 2.2 to 3 s, size
            // 0.58 to 1.1 and up to 230 particles.
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.20f, 3.0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.58f, 1.1f);
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.simulationSpeed = 1f;
            main.maxParticles = 230;
            // World space, set after MakeCloud's local space, so the smoke no longer follows its
            // parent.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.CollisionModule collision = system.collision;
            collision.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = false;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.14f, 0.14f);
            // Upward velocity of 5.5 to 9 plus an upward force of 1 to 2 carries the smoke higher
            // as it ages.
            velocity.y = new ParticleSystem.MinMaxCurve(5.5f, 9f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.14f, 0.14f);
            velocity.enabled = true;
            ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;
            force.enabled = false;
            force.space = ParticleSystemSimulationSpace.World;
            force.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            force.y = new ParticleSystem.MinMaxCurve(1f, 2f);
            force.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            force.enabled = true;
            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.19f, 0.42f);
            noise.frequency = 0.66f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.62f);
            return system;
        }
    }
}
