/*
 * Turns Berserker combat events into visual effects that every client can see. Each Broadcast
 * method checks its arguments, then sends a named RPC through the player's network view to
 * everybody; when the view is missing or invalid, it plays the effect directly instead, but only
 * if a graphics device exists. Register hooks the same RPC names on a player's view, checks the
 * sender and the argument ranges again, and calls the private Play methods. These build
 * GameObjects with visual components and share two lazily built materials, while a per-player weak
 * table keeps the active Ragnarok cast visual so that a new cast or a stop can fade it out.
 * BerserkerWeaponSwingVisual measures the equipped axe's renderers to place a tip trail, three
 * wobbling line arcs and a spark box, then destroys itself.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.Berserker
{
    /// <summary>
    /// Visual effects layered over Berserker damage. Every RPC validates the sender and its arguments;
    /// invalid calls or missing views skip the effect.
    /// </summary>
    internal static class BerserkerEffects
    {
        /// <summary>
        /// Reflection handles to private game fields; if a lookup finds nothing the handle is null,
        /// and View, FindBerserkerWeaponVisual and VisualMatchesAxe then return null or false
        /// instead of throwing.
        /// </summary>
        private static readonly FieldInfo CharacterView = AccessTools.Field(typeof(Character), "m_nview");
        /// <summary>
        /// The item instances and item hashes for both hands, read together so a visual counts only
        /// when its hash resolves to the Berserker axe prefab.
        /// </summary>
        private static readonly FieldInfo RightVisual = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LeftVisual = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo RightHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
        private static readonly FieldInfo LeftHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
        /// <summary>
        /// Keyed weakly on the Player, so an entry does not by itself keep that Player object
        /// alive, and it holds no state beyond the current cast visual.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, PlayerVisualState> PlayerVisuals = new ConditionalWeakTable<Player, PlayerVisualState>();

        /// <summary>
        /// Per-player slot used by PlayRagnarokCast and StopRagnarokCast; a null RagnarokCast means
        /// no cast visual is currently tracked.
        /// </summary>
        private sealed class PlayerVisualState
        {
            internal BerserkerRagnarokCastVisual RagnarokCast;
        }

        /// <summary>
        /// Built on first use by SoftMaterial and SolidMaterial, then shared by every effect; the
        /// texture is kept here because softMaterial uses it.
        /// </summary>
        private static Material softMaterial;
        private static Material solidMaterial;
        private static Texture2D softTexture;
        /// <summary>
        /// False when Unity runs without a graphics device, such as a headless batch run, so no
        /// effect objects are created there.
        /// </summary>
        internal static bool CanRender => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>
        /// Must run for a player's view before that view's RPCs can be handled. Each handler
        /// captures player and view, and checks its arguments again because they arrive over the
        /// network.
        /// </summary>
        internal static void Register(Player player, ZNetView view)
        {
            if (player == null || view == null)
            {
                return;
            }

            // These RPC names must match the strings used in the Broadcast methods exactly, or the
            // calls are not handled.
            view.Register<float>("valrator_he_berserker_reckoning_swing_fx_v1", delegate (long sender, float debt)
            {
                // ValidVisualRpc accepts only the owner of the view's ZDO as sender, so other
                // peers cannot trigger effects on this player.
                if (!ValidVisualRpc(view, sender) || !FinitePositive(debt) || !CanRender)
                {
                    return;
                }
                PlayReckoningSwing(player, debt);
            });

            view.Register<Vector3, float>("valrator_he_berserker_reckoning_impact_fx_v1", delegate (long sender, Vector3 point, float debt)
            {
                if (!ValidVisualRpc(view, sender) || !FiniteVector(point) || !FinitePositive(debt) || !CanRender)
                {
                    return;
                }
                PlayReckoningImpact(player, point, debt);
            });

            view.Register<Vector3, float>("valrator_he_berserker_reckoning_heal_fx_v1", delegate (long sender, Vector3 point, float heal)
            {
                if (!ValidVisualRpc(view, sender) || !FiniteVector(point) || !FinitePositive(heal) || !CanRender)
                {
                    return;
                }
                BerserkerReckoningFx.Heal(player, point, heal);
            });

            // Receivers also require duration at most 10, radius at most 11.1 and auraStrength in
            // [0, 1]; BroadcastRagnarokCast checks only that duration and radius are positive, so
            // callers must keep the upper limits themselves or the cast is ignored here.
            view.Register<float, float, float>("valrator_he_berserker_ragnarok_cast_fx_v5", delegate (long sender, float duration, float impactRadius, float auraStrength)
            {
                if (!ValidVisualRpc(view, sender) || !FinitePositive(duration) || duration > 10f
                    || !FinitePositive(impactRadius) || impactRadius > 11.1f
                    || float.IsNaN(auraStrength) || float.IsInfinity(auraStrength) || auraStrength < 0f || auraStrength > 1f || !CanRender)
                {
                    return;
                }
                PlayRagnarokCast(player, duration, impactRadius, auraStrength);
            });

            // The bool argument is not used; only the sender check decides whether the cast visual
            // and weather stop.
            view.Register<bool>("valrator_he_berserker_ragnarok_stop_fx_v1", delegate (long sender, bool ignored)
            {
                if (!ValidVisualRpc(view, sender) || !CanRender) return;
                StopRagnarokCast(player);
                BerserkerRagnarokWeather.Stop(player);
            });

            view.Register<Vector3, float>("valrator_he_berserker_ragnarok_release_fx_v1", delegate (long sender, Vector3 targetPoint, float debt)
            {
                if (!ValidVisualRpc(view, sender) || !FiniteVector(targetPoint) || !FinitePositive(debt) || !CanRender)
                {
                    return;
                }
                PlayRagnarokRelease(player, targetPoint, debt);
            });

            // Intensity must stay at most 1.8 and radius at most 7.1; the weather impact runs
            // before the local burst is built.
            view.Register<Vector3, float, float>("valrator_he_berserker_ragnarok_meteor_impact_fx_v2", delegate (long sender, Vector3 point, float intensity, float explosionRadius)
            {
                if (!ValidVisualRpc(view, sender) || !FiniteVector(point) || !FinitePositive(intensity) || intensity > 1.8f
                    || !FinitePositive(explosionRadius) || explosionRadius > 7.1f || !CanRender)
                {
                    return;
                }
                BerserkerRagnarokWeather.MeteorImpact(player);
                PlayMeteorImpact(point, intensity, explosionRadius);
            });
        }

        /// <summary>
        /// Shared Broadcast pattern: SafeDebt turns invalid or non-positive debt into 0, which
        /// sends nothing. With a valid view the effect plays wherever the RPC is handled; without
        /// one it plays only here.
        /// </summary>
        internal static void BroadcastReckoningSwing(Player player, double debt)
        {
            float safeDebt = SafeDebt(debt);
            if (player == null || safeDebt <= 0f) return;
            ZNetView view = View(player);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, "valrator_he_berserker_reckoning_swing_fx_v1", safeDebt);
            }
            else if (CanRender)
            {
                PlayReckoningSwing(player, safeDebt);
            }
        }

        /// <summary>
        /// Same pattern as BroadcastReckoningSwing, with the point also required to be finite.
        /// </summary>
        internal static void BroadcastReckoningImpact(Player player, Vector3 point, double debt)
        {
            float safeDebt = SafeDebt(debt);
            if (player == null || safeDebt <= 0f || !FiniteVector(point)) return;
            ZNetView view = View(player);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, "valrator_he_berserker_reckoning_impact_fx_v1", point, safeDebt);
            }
            else if (CanRender)
            {
                PlayReckoningImpact(player, point, safeDebt);
            }
        }

        /// <summary>
        /// Heal arrives as a float, so it is checked directly with FinitePositive rather than
        /// through SafeDebt.
        /// </summary>
        internal static void BroadcastReckoningHeal(Player player, Vector3 point, float actualHeal)
        {
            if (player == null || !FiniteVector(point) || !FinitePositive(actualHeal)) return;
            ZNetView view = View(player);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, "valrator_he_berserker_reckoning_heal_fx_v1", point, actualHeal);
            }
            else if (CanRender)
            {
                BerserkerReckoningFx.Heal(player, point, actualHeal);
            }
        }

        /// <summary>
        /// Checks only that duration and radius are positive; the range limits are enforced by the
        /// receiving handler.
        /// </summary>
        internal static void BroadcastRagnarokCast(Player player, float duration, float impactRadius, float auraStrength)
        {
            if (player == null || !FinitePositive(duration) || !FinitePositive(impactRadius)) return;
            ZNetView view = View(player);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, "valrator_he_berserker_ragnarok_cast_fx_v5", duration, impactRadius, auraStrength);
            }
            else if (CanRender)
            {
                PlayRagnarokCast(player, duration, impactRadius, auraStrength);
            }
        }

        /// <summary>
        /// Sends true only because the RPC carries one bool; the local fallback stops both the cast
        /// visual and the weather.
        /// </summary>
        internal static void BroadcastRagnarokStop(Player player)
        {
            if (player == null) return;
            ZNetView view = View(player);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, "valrator_he_berserker_ragnarok_stop_fx_v1", true);
            }
            else if (CanRender)
            {
                StopRagnarokCast(player);
                BerserkerRagnarokWeather.Stop(player);
            }
        }

        /// <summary>
        /// Debt is clamped by SafeDebt before sending; PlayRagnarokRelease turns it into a meteor
        /// count and an intensity.
        /// </summary>
        internal static void BroadcastRagnarokRelease(Player player, Vector3 targetPoint, double debt)
        {
            float safeDebt = SafeDebt(debt);
            if (player == null || safeDebt <= 0f || !FiniteVector(targetPoint)) return;
            ZNetView view = View(player);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, "valrator_he_berserker_ragnarok_release_fx_v1", targetPoint, safeDebt);
            }
            else if (CanRender)
            {
                PlayRagnarokRelease(player, targetPoint, safeDebt);
            }
        }

        /// <summary>
        /// Reuses an existing meteor visual and initializes it again. Damage is floored at 100, so
        /// intensity is at least 1; for example 1000 damage gives 1.24.
        /// </summary>
        internal static void AttachMeteorVisual(GameObject meteor, float perMeteorDamage)
        {
            if (!CanRender || meteor == null) return;
            BerserkerMeteorVisual component = meteor.GetComponent<BerserkerMeteorVisual>();
            if (component == null) component = meteor.AddComponent<BerserkerMeteorVisual>();
            component.Initialize(EffectIntensity(Mathf.Max(100f, perMeteorDamage)));
        }

        /// <summary>
        /// Unlike AttachMeteorVisual, this leaves a meteor that already has a visual unchanged, and
        /// clamps the given intensity to [1, 1.8].
        /// </summary>
        internal static void AttachMeteorVisualByIntensity(GameObject meteor, float intensity)
        {
            if (!CanRender || meteor == null || meteor.GetComponent<BerserkerMeteorVisual>() != null) return;
            BerserkerMeteorVisual meteorVisual = meteor.AddComponent<BerserkerMeteorVisual>();
            meteorVisual.Initialize(Mathf.Clamp(intensity, 1f, 1.8f));
        }

        /// <summary>Sends the meteor impact effect to every client when the caster's view is owned here; otherwise plays it locally.</summary>
        internal static void BroadcastRagnarokMeteorImpact(Player caster, Vector3 point, float intensity, float explosionRadius)
        {
            // The caster may be null here; View then returns null and the effect plays only
            // locally. Sending requires owning the view, matching the receivers' check that the
            // sender is the ZDO owner.
            if (!FiniteVector(point) || !FinitePositive(intensity) || !FinitePositive(explosionRadius)) return;
            ZNetView view = View(caster);
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.InvokeRPC(ZNetView.Everybody, "valrator_he_berserker_ragnarok_meteor_impact_fx_v2",
                    point, intensity, explosionRadius);
            }
            else if (CanRender)
            {
                BerserkerRagnarokWeather.MeteorImpact(caster);
                PlayMeteorImpact(point, intensity, explosionRadius);
            }
        }


        /// <summary>
        /// The burst is scaled to intensity times 1.12, clamped to [1, 1.9]: intensity 1.5 gives
        /// 1.68. The crimson impact gets the unscaled intensity.
        /// </summary>
        internal static void PlayMeteorImpact(Vector3 point, float intensity, float explosionRadius)
        {
            if (!CanRender || !FiniteVector(point)) return;
            GameObject burst = new GameObject("Berserker_RagnarokMeteorImpact") { transform = { position = point } };
            BerserkerImpactVisual burstVisual = burst.AddComponent<BerserkerImpactVisual>();
            burstVisual.Initialize(Mathf.Clamp(intensity * 1.12f, 1f, 1.9f), true, SoftMaterial(), SolidMaterial(), explosionRadius);
            BerserkerRagnarokMeteorFx.SpawnCrimsonImpact(point, intensity);
        }

        /// <summary>
        /// Requires a living player. The weapon glow needs the Berserker axe in hand, but
        /// BerserkerReckoningFx.Swing still runs when no axe visual is found.
        /// </summary>
        private static void PlayReckoningSwing(Player player, float debt)
        {
            if (player == null || player.IsDead()) return;
            float intensity = EffectIntensity(debt);
            GameObject weaponVisual = FindBerserkerWeaponVisual(player);
            if (weaponVisual != null)
            {
                BerserkerWeaponSwingVisual existing = weaponVisual.GetComponentInChildren<BerserkerWeaponSwingVisual>();
                // Removes the previous swing effect under the weapon so quick swings do not stack;
                // Destroy is deferred, and MeasureWeapon skips its renderers in the meantime.
                if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                GameObject child = new GameObject("Berserker_ReckoningWeaponFx");
                // Passing false keeps the weapon's local space, which Initialize relies on when it
                // sets a local position from the measured bounds.
                child.transform.SetParent(weaponVisual.transform, false);
                child.AddComponent<BerserkerWeaponSwingVisual>().Initialize(weaponVisual.transform, intensity, SoftMaterial(), SolidMaterial());
            }

            BerserkerReckoningFx.Swing(player);
        }

        private static void PlayReckoningImpact(Player player, Vector3 point, float debt)
        {
            if (player == null) return;
            BerserkerReckoningFx.Impact(player, point, EffectIntensity(debt));
        }

        /// <summary>
        /// Starts the weather, fades any tracked cast over 0.12 seconds, then parents a new cast
        /// visual to the player and stores it, so at most one cast per player stays tracked.
        /// </summary>
        private static void PlayRagnarokCast(Player player, float duration, float impactRadius, float auraStrength)
        {
            if (player == null || player.IsDead()) return;
            BerserkerRagnarokWeather.Begin(player);

            // Creates the per-player state on the first cast; later casts reuse it.
            PlayerVisualState state = PlayerVisuals.GetValue(player, ignored => new PlayerVisualState());
            if (state.RagnarokCast != null) state.RagnarokCast.StopFx(0.12f);

            GameObject effect = new GameObject("Berserker_RagnarokCast");
            effect.transform.SetParent(player.transform, false);
            BerserkerRagnarokCastVisual castVisual = effect.AddComponent<BerserkerRagnarokCastVisual>();
            castVisual.Initialize(player, impactRadius, duration, SoftMaterial(), SolidMaterial());
            BerserkerRagnarokFx.OnCast(player, effect.transform, duration, auraStrength);
            state.RagnarokCast = castVisual;
        }

        /// <summary>
        /// Fades the tracked cast over 0.18 seconds and clears the slot, so a second stop or a
        /// later release does nothing more.
        /// </summary>
        private static void StopRagnarokCast(Player player)
        {
            if (player == null) return;
            if (!PlayerVisuals.TryGetValue(player, out PlayerVisualState state)) return;
            if (state.RagnarokCast != null)
            {
                state.RagnarokCast.StopFx(0.18f);
                state.RagnarokCast = null;
            }
        }

        /// <summary>
        /// The player may be null here: the weather release and center effects still run, and only
        /// the burst at the player is skipped. Intensity is EffectIntensity plus 0.18, clamped to
        /// [1.15, 1.9]: debt 100 gives 1.18, debt 10000 gives 1.66.
        /// </summary>
        private static void PlayRagnarokRelease(Player player, Vector3 centerPoint, float debt)
        {
            BerserkerRagnarokWeather.Release(player, centerPoint, BerserkerRagnarokMath.MeteorCount(debt));
            StopRagnarokCast(player);
            float intensity = Mathf.Clamp(EffectIntensity(debt) + 0.18f, 1.15f, 1.9f);
            if (player != null)
            {
                // The release burst sits at the player's center point, while the pulse below marks
                // the target point.
                GameObject release = new GameObject("Berserker_RagnarokRelease") { transform = { position = player.GetCenterPoint() } };
                release.AddComponent<BerserkerRagnarokReleaseVisual>().Initialize(intensity, SoftMaterial(), SolidMaterial());
            }
            BerserkerRagnarokFx.OnRelease(centerPoint, intensity);
            GameObject pulse = new GameObject("Berserker_RagnarokCenterPulse") { transform = { position = centerPoint } };
            // The center pulse uses 68 percent of the release intensity and an explosion radius of
            // 0.
            pulse.AddComponent<BerserkerImpactVisual>().Initialize(intensity * 0.68f, true, SoftMaterial(), SolidMaterial(), 0f);
        }

        /// <summary>
        /// Checks the right hand first; the left-hand visual is returned only if the right one is
        /// not the Berserker axe.
        /// </summary>
        private static GameObject FindBerserkerWeaponVisual(Player player)
        {
            if (player == null) return null;
            VisEquipment equipment = player.GetComponent<VisEquipment>();
            if (equipment == null) return null;
            GameObject right = RightVisual != null ? RightVisual.GetValue(equipment) as GameObject : null;
            if (VisualMatchesAxe(equipment, right, RightHash)) return right;
            GameObject left = LeftVisual != null ? LeftVisual.GetValue(equipment) as GameObject : null;
            return VisualMatchesAxe(equipment, left, LeftHash) ? left : null;
        }

        /// <summary>
        /// The hash is read by reflection and must be a boxed int; the item matches only when
        /// ObjectDB resolves it to the prefab named valrator_he_berserker_axe.
        /// </summary>
        private static bool VisualMatchesAxe(VisEquipment equipment, GameObject visual, FieldInfo hashField)
        {
            if (equipment == null || visual == null || hashField == null || ObjectDB.instance == null) return false;
            object hashObj = hashField.GetValue(equipment);
            if (!(hashObj is int)) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab((int)hashObj);
            return prefab != null && prefab.name == "valrator_he_berserker_axe";
        }

        private static ZNetView View(Character character)
        {
            return character == null || CharacterView == null ? null : CharacterView.GetValue(character) as ZNetView;
        }

        /// <summary>
        /// Compares the RPC sender's peer id with the current owner of the view's ZDO.
        /// </summary>
        private static bool ValidVisualRpc(ZNetView view, long sender)
        {
            return view != null && view.IsValid() && view.GetZDO() != null && sender == view.GetZDO().GetOwner();
        }

        /// <summary>
        /// Zero, negatives, NaN and both infinities are rejected.
        /// </summary>
        private static bool FinitePositive(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        private static bool FiniteVector(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x)
                && !float.IsNaN(point.y) && !float.IsInfinity(point.y)
                && !float.IsNaN(point.z) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// NaN, infinite or non-positive debt becomes 0, which callers treat as nothing to show.
        /// Larger values are capped before the float conversion: 2,500,000 becomes 1,000,000.
        /// </summary>
        private static float SafeDebt(double debt)
        {
            return double.IsNaN(debt) || double.IsInfinity(debt) || debt <= 0 ? 0f : (float)Math.Min(debt, 1000000.0);
        }

        /// <summary>
        /// Log scale on values divided by 100: anything up to 100 gives 1, 1000 gives 1.24, 10000
        /// gives 1.48, and the 1.75 cap is reached near 133,000.
        /// </summary>
        private static float EffectIntensity(float debtOrDamage)
        {
            float scaled = Mathf.Max(1f, debtOrDamage / 100f);
            return Mathf.Clamp(1f + Mathf.Log10(scaled) * 0.24f, 1f, 1.75f);
        }

        /// <summary>
        /// Builds the shared glow material once. If neither shader is found it returns null without
        /// caching, so the next call tries again.
        /// </summary>
        internal static Material SoftMaterial()
        {
            if (softMaterial != null) return softMaterial;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;

            // Clamp wrapping keeps the round glow from bleeding over the texture edges; no mipmaps
            // are made.
            softTexture = new Texture2D(48, 48, TextureFormat.RGBA32, false) { name = "Berserker_SoftBloodOrb", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[48 * 48];
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    // Centering on 23.5 makes the falloff symmetric across the 48 pixel centers;
                    // the corners lie past radius 1 and stay transparent.
                    float dx = (x - 23.5f) / 23.5f;
                    float dy = (y - 23.5f) / 23.5f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(1f - radius);
                    // Smoothstep of the linear falloff: radius 0.5 gives alpha 0.5, radius 0.75
                    // gives about 0.16.
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    pixels[y * 48 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            softTexture.SetPixels(pixels);
            softTexture.Apply();
            softMaterial = new Material(shader) { name = "Berserker_BloodGlow", mainTexture = softTexture };
            // Queue 3000 is Unity's transparent queue, so the glow draws after opaque geometry.
            softMaterial.renderQueue = 3000;
            return softMaterial;
        }

        /// <summary>
        /// Copies the glow material but uses a plain white texture, so lines and arcs draw in solid
        /// color; it is null whenever SoftMaterial is.
        /// </summary>
        internal static Material SolidMaterial()
        {
            if (solidMaterial != null) return solidMaterial;
            Material source = SoftMaterial();
            if (source == null) return null;
            solidMaterial = new Material(source) { name = "Berserker_BloodLightning", mainTexture = Texture2D.whiteTexture };
            return solidMaterial;
        }

        /// <summary>
        /// Creates a line with the given number of points, all at their default positions; callers
        /// must set the positions, as the swing visual does every frame.
        /// </summary>
        internal static LineRenderer MakeLine(Transform parent, Material material, float width, int points, bool worldSpace)
        {
            GameObject child = new GameObject("Berserker_BloodLine");
            if (parent != null) child.transform.SetParent(parent, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = worldSpace;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.sharedMaterial = material;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Returns a configured but stopped system; callers call Play, as the swing visual does
        /// after setting emission and shape.
        /// </summary>
        internal static ParticleSystem MakeParticles(
            Transform parent,
            Material material,
            bool loop,
            float lifetime,
            float sizeMin,
            float sizeMax,
            float speedMin,
            float speedMax,
            int maxParticles
        )
        {
            GameObject child = new GameObject("Berserker_BloodParticles");
            if (parent != null) child.transform.SetParent(parent, false);
            ParticleSystem particles = child.AddComponent<ParticleSystem>();
            // Unity allows setting the main module duration only while the system is stopped, so
            // it is stopped and cleared before configuration.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = loop;
            main.playOnAwake = false;
            main.duration = 1f;
            main.startLifetime = lifetime;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            // Each particle starts at a random color between bright red and near-black.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.98f, 0.08f, 0.025f, 0.95f), new Color(0.09f, 0.004f, 0.006f, 0.88f));
            main.maxParticles = maxParticles;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return particles;
        }
    }

    /// <summary>
    /// Procedural VFX attached beside the equipped Berserker axe. It destroys itself after the attack
    /// and uses transparent materials, so no shared world asset or combat collider is modified.
    /// </summary>
    internal sealed class BerserkerWeaponSwingVisual : MonoBehaviour
    {
        /// <summary>
        /// The visual lives 0.78 seconds; its object is destroyed 0.08 seconds after that.
        /// </summary>
        private const float Lifetime = 0.78f;
        private TrailRenderer trail;
        private LineRenderer[] arcs;
        private ParticleSystem sparks;
        /// <summary>
        /// Axis is the weapon's longest local direction, side is perpendicular to it, and extent is
        /// half the longest size; Update uses all three to lay out the arcs.
        /// </summary>
        private Vector3 axis;
        private Vector3 side;
        private float extent;
        private float intensity;
        private float bornAt;

        /// <summary>
        /// Expects the weapon transform to be this object's parent. The intensity clamp to [0.8,
        /// 1.8] leaves EffectIntensity's range of [1, 1.75] unchanged.
        /// </summary>
        internal void Initialize(Transform weapon, float effectIntensity, Material soft, Material solid)
        {
            bornAt = Time.time;
            intensity = Mathf.Clamp(effectIntensity, 0.8f, 1.8f);

            MeasureWeapon(weapon, out Bounds localBounds, out Vector3 furthest);
            Vector3 ext = localBounds.extents;
            // Picks the dominant local axis: extents (0.1, 0.6, 0.2) give up. On ties x loses to
            // the others, and when z equals y, up is chosen.
            axis = ext.x > ext.y && ext.x > ext.z ? Vector3.right : ext.z > ext.y ? Vector3.forward : Vector3.up;
            // Crosses with up, or with forward when the axis is up: right gives forward, forward
            // gives left, and up gives right.
            side = Vector3.Cross(axis, axis == Vector3.up ? Vector3.forward : Vector3.up).normalized;
            extent = Mathf.Max(0.45f, Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)));
            // Centers the arcs and sparks on the measured bounds, in the weapon's local space.
            transform.localPosition = localBounds.center;

            // The trail follows the axe's measured tip rather than its pivot, so thin and thick blades read coherently.
            GameObject tipObject = new GameObject("Berserker_ReckoningTrailPoint");
            // The tip is parented to the weapon, not to this visual, so it needs its own Destroy
            // below.
            tipObject.transform.SetParent(weapon, false);
            tipObject.transform.localPosition = furthest;
            trail = tipObject.AddComponent<TrailRenderer>();
            trail.time = 0.30f;
            trail.minVertexDistance = 0.025f;
            trail.startWidth = 0.15f * intensity;
            trail.endWidth = 0.025f;
            trail.sharedMaterial = soft;
            trail.startColor = new Color(1f, 0.90f, 0.63f, 0.92f);
            trail.endColor = new Color(0.33f, 0.07f, 0.08f, 0f);
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            // Lives 0.42 seconds longer than the visual so the 0.30-second trail can fade after
            // the swing effect ends.
            UnityEngine.Object.Destroy(tipObject, Lifetime + 0.42f);

            // Three arcs in local space with 9 points each, widths 0.012, 0.016 and 0.020 times
            // intensity; index 0 is later drawn as the bright core.
            arcs = new LineRenderer[3];
            for (int i = 0; i < arcs.Length; i++)
            {
                arcs[i] = BerserkerEffects.MakeLine(
                    transform,
                    solid,
                    (0.012f + i * 0.004f) * intensity,
                    9,
                    false);
            }

            // Looping sparks emitting 22 per second times intensity from a thin box stretched to
            // 1.6 times extent along the weapon axis.
            sparks = BerserkerEffects.MakeParticles(transform, soft, true, 0.24f, 0.035f, 0.085f, 0.05f, 0.28f, 160);
            ParticleSystem.EmissionModule emission = sparks.emission;
            emission.rateOverTime = 22f * intensity;
            ParticleSystem.ShapeModule shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = axis == Vector3.right ? new Vector3(extent * 1.6f, 0.14f, 0.14f)
                : axis == Vector3.forward ? new Vector3(0.14f, 0.14f, extent * 1.6f)
                : new Vector3(0.14f, extent * 1.6f, 0.14f);
            sparks.Play();

            UnityEngine.Object.Destroy(gameObject, Lifetime + 0.08f);
        }

        private void Update()
        {
            // Arcs are null until Initialize runs.
            if (arcs == null) return;
            float life = Mathf.Clamp01((Time.time - bornAt) / Lifetime);
            // Fade stays at 1 until 38 percent of the lifetime, then eases to 0: at life 0.69 the
            // ramp is halfway, giving 0.5.
            float fade = Mathf.SmoothStep(1f, 0f, Mathf.Clamp01((life - 0.38f) / 0.62f));
            float phase = Time.time * 23f;

            for (int arcIndex = 0; arcIndex < arcs.Length; arcIndex++)
            {
                LineRenderer arc = arcs[arcIndex];
                if (arc == null) continue;
                Color color = arcIndex == 0
                    ? new Color(1f, 0.91f, 0.66f, 0.96f * fade)
                    : new Color(0.31f, 0.04f, 0.065f, 0.68f * fade);
                arc.startColor = arc.endColor = color;

                for (int point = 0; point < arc.positionCount; point++)
                {
                    // Spreads the 9 points evenly from t 0 to 1, so along runs from minus extent
                    // to plus extent.
                    float t = point / (float)(arc.positionCount - 1);
                    float along = Mathf.Lerp(-extent, extent, t);
                    // Each point moves along side by a sine wave whose amplitude grows per arc
                    // (0.055, 0.073, 0.091 times intensity), plus a smaller cosine bend along the
                    // third direction.
                    float wave = Mathf.Sin(phase + point * 2.3f + arcIndex * 4.7f) * (0.055f + 0.018f * arcIndex) * intensity;
                    float bend = Mathf.Cos(phase * 0.71f + point * 1.9f + arcIndex) * 0.035f * intensity;
                    arc.SetPosition(point, axis * along + side * wave + Vector3.Cross(axis, side) * bend);
                }
            }
        }

        private static void MeasureWeapon(Transform weapon, out Bounds combined, out Vector3 furthest)
        {
            // Defaults used when no renderer counts: a 0.3 by 1.6 by 0.3 box at the origin, with
            // the tip 0.8 up.
            combined = new Bounds(Vector3.zero, new Vector3(0.3f, 1.6f, 0.3f));
            furthest = Vector3.up * 0.8f;
            bool hasBounds = false;
            float best = -1f;
            Renderer[] renderers = weapon.GetComponentsInChildren<Renderer>();
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer child = renderers[index];
                // Particle, line and trail renderers are skipped, so effects already under the
                // weapon, including an older swing that is waiting to be destroyed, do not enlarge
                // the measured size.
                if (child is ParticleSystemRenderer || child is LineRenderer || child is TrailRenderer) continue;
                Bounds bounds = child.localBounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index choose the x, y and z signs: corner 5
                    // gives (+1, -1, +1).
                    Vector3 local = new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f);
                    // Moves the corner from the renderer's local space into the weapon's local
                    // space, so all renderers share one frame.
                    Vector3 point = weapon.InverseTransformPoint(child.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, local)));
                    if (!hasBounds)
                    {
                        combined = new Bounds(point, Vector3.zero);
                        hasBounds = true;
                    }
                    else combined.Encapsulate(point);

                    // The tip is the corner farthest from the weapon's pivot, compared by squared
                    // distance.
                    float distance = point.sqrMagnitude;
                    if (distance > best)
                    {
                        best = distance;
                        furthest = point;
                    }
                }
            }
        }
    }
}
