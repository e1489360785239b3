/*
 * Holds the numeric Wrath and Blood Debt state, feeds debt from enemy damage taken, and draws the
 * debt as a bar beside the health bar. BerserkerState turns hit credit into stages 0–5 and loses
 * one stage per interval after the last hit. BerserkerDebtState accumulates debt from incoming
 * damage and axe hits and decays it exponentially once both grace periods have passed. A
 * Character.ApplyDamage patch snapshots health before and after to report only HP actually lost to
 * enemies. BerserkerDebtHudView builds its UI once per Hud and shows each 100 debt as one fill
 * cycle plus a cycle count.
 */
using HaldorExpansion.Compatibility;
using Jotunn.Managers;
using System;
using UnityEngine;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.DelayedDoom;

namespace HaldorExpansion.Features.Berserker
{
    internal sealed class BerserkerState
    {
        internal const int MaxWrathStage = 5;

        /// <summary>
        /// Decay is armed only after a hit leaves a stage above 0. nextDecayAt is the time at which
        /// the next stage is lost.
        /// </summary>
        private bool decayArmed;
        private float nextDecayAt;

        internal int WrathStage { get; private set; }
        internal float HitProgress { get; private set; }
        internal bool Frenzy => WrathStage >= MaxWrathStage;

        /// <summary>
        /// Invalid hitsPerStage or decayInterval values fall back to 2 and 10, and non-finite or
        /// non-positive credit is ignored. Example with hitsPerStage 2: progress 1.5 plus credit 1
        /// gives 2.5, so one stage is gained and 0.5 carries over. Every valid hit, even at the
        /// maximum stage, pushes the next decay to now + interval.
        /// </summary>
        internal void RegisterHit(float now, float credit, float hitsPerStage,
            float decayInterval)
        {
            hitsPerStage = NormalizePositive(hitsPerStage, 2f);
            decayInterval = NormalizePositive(decayInterval, 10f);
            if (!Finite(now) || !Finite(credit) || credit <= 0f) return;

            if (WrathStage < MaxWrathStage)
            {
                HitProgress += credit;
                // The 0.0001 tolerance lets float sums that land a hair under the threshold still
                // advance the stage. The loop allows a large credit to climb several stages at
                // once.
                while (WrathStage < MaxWrathStage && HitProgress + 0.0001f >= hitsPerStage)
                {
                    HitProgress -= hitsPerStage;
                    if (HitProgress < 0f)
                        HitProgress = 0f;
                    WrathStage++;
                }
                // Progress is zeroed at the cap, so it never builds up past the last stage.
                if (WrathStage >= MaxWrathStage)
                    HitProgress = 0f;
            }

            decayArmed = WrathStage > 0;
            nextDecayAt = now + decayInterval;
        }

        /// <summary>
        /// Drops one stage per elapsed interval and catches up when ticks were missed. Example:
        /// stage 3, nextDecayAt 10, interval 10, and a tick at 31 lose stages at 10, 20 and 30.
        /// That leaves 0 and disarms decay until the next hit.
        /// </summary>
        internal void Tick(float now, float decayInterval)
        {
            decayInterval = NormalizePositive(decayInterval, 10f);
            if (!Finite(now) || WrathStage <= 0 || !decayArmed) return;

            while (WrathStage > 0 && now + 0.0001f >= nextDecayAt)
            {
                WrathStage--;
                // Partial progress toward the next stage is discarded whenever a stage is lost.
                HitProgress = 0f;
                if (WrathStage <= 0)
                {
                    decayArmed = false;
                    nextDecayAt = 0f;
                    break;
                }
                nextDecayAt += decayInterval;
            }
        }

        internal void Reset()
        {
            WrathStage = 0;
            HitProgress = 0f;
            decayArmed = false;
            nextDecayAt = 0f;
        }

        private static float NormalizePositive(float value, float fallback) =>
            Finite(value) && value > 0f ? value : fallback;

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal sealed class BerserkerDebtState
    {
        /// <summary>
        /// Timestamps of the last incoming damage, last outgoing axe hit and last tick. The
        /// has-flags record whether each activity timestamp is meaningful, and clockInitialized
        /// records whether lastTickAt is.
        /// </summary>
        private float lastIncomingAt;
        private float lastOutgoingAt;
        private float lastTickAt;
        private bool hasIncomingActivity;
        private bool hasOutgoingActivity;
        private bool clockInitialized;

        internal double Amount { get; private set; }

        /// <summary>
        /// Adds the fraction of max health lost times the per-bar rate. Any non-finite or
        /// non-positive argument is ignored without touching the timestamps.
        /// </summary>
        internal void AddEnemyDamage(float now, float actualHpLost, float maxHealth,
            float debtPerFullHealthBar)
        {
            if (!Finite(now) || !Finite(actualHpLost) || actualHpLost <= 0f ||
                !Finite(maxHealth) || maxHealth <= 0f ||
                !Finite(debtPerFullHealthBar) || debtPerFullHealthBar <= 0f)
            {
                return;
            }
            double ratio = (double)actualHpLost / maxHealth;
            Add(ratio * debtPerFullHealthBar);
            lastIncomingAt = now;
            lastTickAt = now;
            hasIncomingActivity = true;
            clockInitialized = true;
        }

        /// <summary>
        /// The timestamps update even when debtGain is zero or invalid, so a hit that grants
        /// nothing still postpones decay.
        /// </summary>
        internal void RegisterAxeHit(float now, float debtGain)
        {
            if (!Finite(now)) return;
            if (Finite(debtGain) && debtGain > 0f)
                Add(debtGain);
            lastOutgoingAt = now;
            lastTickAt = now;
            hasOutgoingActivity = true;
            clockInitialized = true;
        }

        /// <summary>
        /// The first tick only starts the clock. Decay then runs from the later of the last tick
        /// and each active grace end; grace falls back to 10 s incoming and 5 s outgoing when the
        /// value is invalid or negative. Example: debt 100 at 10 %/s, last axe hit at 0 with 5 s
        /// grace, previous tick at 6, now 7: 100 × e^(−0.1) ≈ 90.5.
        /// </summary>
        internal void Tick(float now, float decayPercentPerSecond, float incomingGrace,
            float outgoingGrace)
        {
            if (!Finite(now)) return;
            if (!clockInitialized)
            {
                lastTickAt = now;
                clockInitialized = true;
                return;
            }

            float decayStart = float.NegativeInfinity;
            if (hasIncomingActivity)
                decayStart = Math.Max(decayStart, lastIncomingAt + NonNegative(
                    incomingGrace, 10f));
            if (hasOutgoingActivity)
                decayStart = Math.Max(decayStart, lastOutgoingAt + NonNegative(
                    outgoingGrace, 5f));
            float effectiveStart = Math.Max(lastTickAt, decayStart);
            // lastTickAt always advances, even inside grace, so time spent within grace is never
            // decayed retroactively.
            lastTickAt = now;
            if (Amount <= 0d || now <= effectiveStart || !Finite(decayPercentPerSecond)) return;

            double ratePerSecond = Math.Max(0d, decayPercentPerSecond) * 0.01;
            if (ratePerSecond <= 0d) return;
            Amount *= Math.Exp(-ratePerSecond * (now - effectiveStart));
            // Values under 0.01 snap to 0 so the exponential decay actually reaches empty.
            if (Amount < 0.01)
                Amount = 0d;
        }

        /// <summary>
        /// Returns the amount actually removed, clamped to the current debt; invalid or
        /// non-positive requests remove nothing. A remainder under 1e-6 is zeroed.
        /// </summary>
        internal double Spend(double amount)
        {
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount <= 0d || Amount <= 0d)
                return 0d;
            double spent = Math.Min(Amount, amount);
            Amount -= spent;
            if (Amount < 1e-06)
                Amount = 0d;
            return spent;
        }

        /// <summary>
        /// Empties the debt and restarts the clock, so the next Tick only initializes it again.
        /// </summary>
        internal double ConsumeAll()
        {
            double consumed = Amount;
            Amount = 0d;
            ClearClock();
            return consumed;
        }

        internal void Reset()
        {
            Amount = 0d;
            ClearClock();
        }

        /// <summary>
        /// Rejects non-positive or non-finite additions, and any sum that would overflow to
        /// infinity, leaving Amount unchanged.
        /// </summary>
        private void Add(double addition)
        {
            if (double.IsNaN(addition) || double.IsInfinity(addition) || addition <= 0d)
                return;
            double next = Amount + addition;
            if (!double.IsInfinity(next))
                Amount = next;
        }

        private void ClearClock()
        {
            lastIncomingAt = 0f;
            lastOutgoingAt = 0f;
            lastTickAt = 0f;
            hasIncomingActivity = false;
            hasOutgoingActivity = false;
            clockInitialized = false;
        }

        private static float NonNegative(float value, float fallback) =>
            Finite(value) && value >= 0f ? value : fallback;

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BerserkerBloodDebtDamagePatch
    {
        /// <summary>
        /// First priority takes the health snapshot before other prefixes run, and last priority on
        /// the Postfix measures after every postfix. The difference is the HP really lost in this
        /// call. Damage counts only from a non-player enemy while the living local player holds the
        /// axe, and not during DelayedDoom internal damage or NornThread grace.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        private static void Prefix(Character __instance, HitData __0, out Observation __state)
        {
            __state = new Observation();
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || player.IsDead() ||
                __0 == null || !BerserkerEquipment.Equipped(player))
            {
                return;
            }
            // Player and BeforeHp are stored even for hits that then prove ineligible. Postfix
            // reads them but returns early unless Eligible is set.
            __state.Player = player;
            __state.BeforeHp = player.GetHealth();
            if (DelayedDoomRuntime.IsDelayedDoomInternalDamage(player))
                return;
            if (NornThread.NornThreadRuntime.IsGraceActive(player))
                return;

            Character attacker = __0.GetAttacker();
            if (attacker == null || attacker == player || attacker.IsPlayer())
                return;
            if (!BaseAI.IsEnemy(player, attacker))
                return;
            __state.Eligible = __state.BeforeHp > 0f;
        }

        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Postfix(Observation __state)
        {
            Player player = __state.Player;
            if (player == null) return;
            float after = player.GetHealth();
            float actualHpLost = __state.BeforeHp - after;
            if (actualHpLost <= 0.001f) return;
            // Hits that healed or did nothing, hits that killed the player, and hits during a
            // grace that began mid-damage are not reported.
            if (!__state.Eligible || player.IsDead() || after <= 0f ||
                NornThread.NornThreadRuntime.IsGraceActive(player))
            {
                return;
            }
            BerserkerRuntime.NotifyEnemyDamage(player, actualHpLost);
        }

        private struct Observation
        {
            internal Player Player;
            internal float BeforeHp;
            internal bool Eligible;
        }
    }

    internal static class BerserkerDebtHudView
    {
        private static Hud attachedHud;
        private static RectTransform healthReference;
        private static RectTransform trackRect;
        private static UnityEngine.UI.Image fillImage;
        private static UnityEngine.UI.Text numberText;
        private static Sprite fallbackSprite;
        private static bool warnedMissingHealthBar;
        private static float nextGeometryCheckAt;
        /// <summary>
        /// long.MinValue differs from any real cycle count, so the first comparison always writes
        /// the text.
        /// </summary>
        private static long displayedCycles = long.MinValue;
        private static readonly Vector3[] HealthCorners = new Vector3[4];
        private const float GeometryCheckInterval = 0.2f;
        private const float DebtPerVisualCycle = 100f;

        /// <summary>
        /// The bar shows when the HUD setting is on, the local player is alive, and either the axe
        /// is held or at least 0.01 debt remains. Example: 250 debt gives 2 cycles and a fill of
        /// (250 − 200) / 100 = 0.5, displayed as "x2". Text is rewritten only when the cycle count
        /// changes.
        /// </summary>
        internal static void Update(Hud hud, Player player)
        {
            if (hud == null) return;
            if (!BerserkerConfiguration.BloodDebtHudVisible)
            {
                SetVisible(false);
                return;
            }
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                SetVisible(false);
                return;
            }
            bool debtActive = BerserkerEquipment.Equipped(player) ||
                BerserkerRuntime.Debt.Amount >= 0.01;
            if (!debtActive)
            {
                SetVisible(false);
                return;
            }
            Ensure(hud);
            if (trackRect == null || healthReference == null || fillImage == null || numberText == null)
                return;
            SetVisible(true);
            UpdateGeometryIfDue();

            double amount = BerserkerRuntime.Debt.Amount;
            long cycles = amount <= 0d
                ? 0L
                : (long)Math.Floor(amount / DebtPerVisualCycle);
            double fractional = amount <= 0d
                ? 0d
                : (amount - (double)cycles * DebtPerVisualCycle) / DebtPerVisualCycle;
            float fill = (float)Math.Max(0d, Math.Min(1d, fractional));
            if (fillImage.fillAmount != fill)
                fillImage.fillAmount = fill;
            if (displayedCycles != cycles)
            {
                numberText.text = "x" + cycles.ToString();
                displayedCycles = cycles;
            }
        }

        private static void Ensure(Hud hud)
        {
            // Rebuilds when the Hud changes, when any UI piece is lost, or when the health bar has
            // a different parent. The old bar is destroyed first so only one exists.
            if (attachedHud == hud && trackRect != null && healthReference != null &&
                trackRect.parent == healthReference.parent && fillImage != null &&
                numberText != null)
            {
                return;
            }
            if (trackRect != null)
                UnityEngine.Object.Destroy(trackRect.gameObject);

            attachedHud = hud;
            healthReference = null;
            trackRect = null;
            fillImage = null;
            numberText = null;

            Component referenceComponent = CestusHudView.FindReferenceHealthBarComponent(hud);
            RectTransform reference = referenceComponent != null
                ? referenceComponent.GetComponent<RectTransform>() : null;
            // The warning is logged once until a later build succeeds and clears the flag.
            if (reference == null || reference.parent == null)
            {
                if (!warnedMissingHealthBar)
                {
                    warnedMissingHealthBar = true;
                    HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Blood Debt HUD: health GuiBar not found.");
                }
                return;
            }
            healthReference = reference;

            GameObject root = new GameObject("HaldorExpansion_BloodDebtBar",
                typeof(RectTransform));
            trackRect = root.GetComponent<RectTransform>();
            trackRect.SetParent(reference.parent, false);
            // Placed directly after the health bar among its siblings, so it draws on top of it.
            trackRect.SetSiblingIndex(reference.GetSiblingIndex() + 1);
            var vanillaImage = referenceComponent.GetComponent<UnityEngine.UI.Image>();
            if (vanillaImage == null)
                vanillaImage = referenceComponent.GetComponentInChildren<UnityEngine.UI.Image>(true);
            var track = root.AddComponent<UnityEngine.UI.Image>();
            ApplyVanillaBarStyle(track, vanillaImage);
            track.color = new Color(0.12f, 0.11f, 0.13f, 0.82f);
            track.raycastTarget = false;

            GameObject fill = new GameObject("BloodDebt_Fill", typeof(RectTransform));
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.SetParent(trackRect, false);
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.pivot = new Vector2(0.5f, 0.5f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            fillRect.localScale = Vector3.one;
            fillImage = fill.AddComponent<UnityEngine.UI.Image>();
            ApplyVanillaBarStyle(fillImage, vanillaImage);
            fillImage.type = UnityEngine.UI.Image.Type.Filled;
            fillImage.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            fillImage.fillOrigin = (int)UnityEngine.UI.Image.OriginHorizontal.Left;
            fillImage.fillAmount = 0f;
            fillImage.color = new Color(0.62f, 0.29f, 0.35f, 0.72f);
            fillImage.raycastTarget = false;

            GameObject numberObject = new GameObject("BloodDebt_Number",
                typeof(RectTransform));
            RectTransform numberRect = numberObject.GetComponent<RectTransform>();
            numberRect.SetParent(trackRect, false);
            numberRect.anchorMin = new Vector2(0.5f, 0.5f);
            numberRect.anchorMax = new Vector2(0.5f, 0.5f);
            numberRect.pivot = new Vector2(0.5f, 0.5f);
            numberRect.sizeDelta = new Vector2(64f, 20f);
            numberRect.anchoredPosition = Vector2.zero;
            numberRect.localScale = Vector3.one;
            numberText = numberObject.AddComponent<UnityEngine.UI.Text>();
            numberText.raycastTarget = false;
            numberText.alignment = TextAnchor.MiddleCenter;
            numberText.horizontalOverflow = HorizontalWrapMode.Overflow;
            numberText.verticalOverflow = VerticalWrapMode.Overflow;
            numberText.fontSize = 13;
            numberText.fontStyle = FontStyle.Bold;
            numberText.color = new Color(0.95f, 0.91f, 0.91f, 1f);
            numberText.text = "x0";
            displayedCycles = 0L;
            var vanillaText = referenceComponent.GetComponent<UnityEngine.UI.Text>();
            if (vanillaText == null)
                vanillaText = referenceComponent.GetComponentInChildren<UnityEngine.UI.Text>(true);
            numberText.font = vanillaText != null && vanillaText.font != null
                ? vanillaText.font
                : Resources.GetBuiltinResource<Font>("Arial.ttf");
            var outline = numberObject.AddComponent<UnityEngine.UI.Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);

            PositionBesideHealth();
            // Schedules the first periodic geometry check after the initial placement.
            nextGeometryCheckAt = Time.unscaledTime + GeometryCheckInterval;
            warnedMissingHealthBar = false;
        }

        /// <summary>
        /// Repositions at most every 0.2 s of unscaled time, so the bar follows a moved or resized
        /// health bar even while game time is paused.
        /// </summary>
        private static void UpdateGeometryIfDue()
        {
            float now = Time.unscaledTime;
            if (now + 0.0001f < nextGeometryCheckAt) return;
            nextGeometryCheckAt = now + GeometryCheckInterval;
            PositionBesideHealth();
        }

        /// <summary>
        /// Takes the health bar's world-space bounding box from its four corners and places the
        /// bar's bottom-left pivot at that box's bottom-left corner plus the configured offsets.
        /// Auto-size divides world width and height by the track's world units per local unit at
        /// scale 1. Any degenerate or non-finite value ends the call before scale and position are
        /// applied.
        /// </summary>
        private static void PositionBesideHealth()
        {
            if (trackRect == null || healthReference == null) return;
            RectTransform parent = trackRect.parent as RectTransform;
            if (parent == null) return;
            healthReference.GetWorldCorners(HealthCorners);
            float minX = HealthCorners[0].x, maxX = HealthCorners[0].x;
            float minY = HealthCorners[0].y, maxY = HealthCorners[0].y;
            for (int index = 1; index < HealthCorners.Length; index++)
            {
                if (HealthCorners[index].x < minX) minX = HealthCorners[index].x;
                if (HealthCorners[index].x > maxX) maxX = HealthCorners[index].x;
                if (HealthCorners[index].y < minY) minY = HealthCorners[index].y;
                if (HealthCorners[index].y > maxY) maxY = HealthCorners[index].y;
            }
            trackRect.anchorMin = Vector2.zero;
            trackRect.anchorMax = Vector2.zero;
            trackRect.pivot = Vector2.zero;
            trackRect.localScale = Vector3.one;
            trackRect.rotation = Quaternion.identity;
            if (BerserkerConfiguration.BloodDebtHudAutoSize)
            {
                float worldWidth = maxX - minX;
                float worldHeight = maxY - minY;
                float sizeCompensationX = Mathf.Abs(trackRect.TransformVector(Vector3.right).x);
                float sizeCompensationY = Mathf.Abs(trackRect.TransformVector(Vector3.up).y);
                if (float.IsNaN(worldWidth) || float.IsInfinity(worldWidth) ||
                    float.IsNaN(worldHeight) || float.IsInfinity(worldHeight) ||
                    worldWidth < 0.001f || worldHeight < 0.001f ||
                    float.IsNaN(sizeCompensationX) || float.IsInfinity(sizeCompensationX) ||
                    float.IsNaN(sizeCompensationY) || float.IsInfinity(sizeCompensationY) ||
                    sizeCompensationX < 0.0001f || sizeCompensationY < 0.0001f)
                {
                    return;
                }
                trackRect.sizeDelta = new Vector2(
                    worldWidth / sizeCompensationX,
                    worldHeight / sizeCompensationY);
            }
            else
            {
                trackRect.sizeDelta = new Vector2(
                    BerserkerConfiguration.BloodDebtHudWidth,
                    BerserkerConfiguration.BloodDebtHudHeight);
            }
            // The bar is anchored in its parent's coordinate space. Apply user
            // scale after sizing, then offset in that parent's actual scaled
            // unit using its X basis as a uniform approximation.
            trackRect.localScale = Vector3.one *
                BerserkerConfiguration.BloodDebtHudScaleValue;
            // The offsets are in parent units. With a parent world scale of 2 and BloodDebtHudX
            // 10, the bar sits 20 world units right of the health bar's left edge.
            float parentWorldScale = parent.TransformVector(Vector3.right).magnitude;
            if (parentWorldScale < 0.0001f) parentWorldScale = 1f;
            trackRect.position = new Vector3(
                minX + BerserkerConfiguration.BloodDebtHudX * parentWorldScale,
                minY + BerserkerConfiguration.BloodDebtHudY * parentWorldScale,
                HealthCorners[0].z);
        }

        /// <summary>
        /// Copies the health bar's sprite and material when they exist; otherwise a plain white
        /// sprite stands in, so the bar still renders without a source image.
        /// </summary>
        private static void ApplyVanillaBarStyle(UnityEngine.UI.Image dest, UnityEngine.UI.Image source)
        {
            dest.sprite = source != null && source.sprite != null
                ? source.sprite
                : SolidSprite();
            if (source != null) dest.material = source.material;
            dest.preserveAspect = false;
        }

        /// <summary>
        /// Created once from the white texture and reused for every later fallback.
        /// </summary>
        private static Sprite SolidSprite()
        {
            if (fallbackSprite == null)
                fallbackSprite = Sprite.Create(Texture2D.whiteTexture,
                    new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            return fallbackSprite;
        }

        /// <summary>
        /// Toggles the object only on a change in state, and does nothing before the bar has been
        /// built.
        /// </summary>
        private static void SetVisible(bool visible)
        {
            if (trackRect != null && trackRect.gameObject.activeSelf != visible)
                trackRect.gameObject.SetActive(visible);
        }
    }
}
