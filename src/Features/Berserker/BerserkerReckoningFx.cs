/*
 * Spawns the client-side sounds and visuals for a Reckoning strike: a charge sound on the swing, a
 * slash with sparks and a cloud wisp at the hit, a ground slam copied from a native prefab, and
 * strands of light flowing back to a healed player. Audio prefers clips taken from native prefabs,
 * which are cached once the scene is loaded. Synthesized mono clips, built lazily and kept in
 * static fields, are layered with them or replace them. Effects live on throwaway GameObjects with
 * timed destruction, and the cut and siphon components animate LineRenderers from elapsed time in
 * Update. The slam activator waits one frame so that stripped components are gone before any
 * particles play.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker;

internal static class BerserkerReckoningFx
{
    /// <summary>
    /// Synthesized clips are built by BuildAudio on first use and then reused. A clip that failed
    /// to build stays null, and the ??= at each use retries it on the next call.
    /// </summary>
    private static AudioClip swingClip, hitClip, siphonClip;
    /// <summary>
    /// This is set only once ZNetScene exists, so lookups made before the scene loads are retried
    /// later. After that, the native clips stay cached even when none were found.
    /// </summary>
    private static bool searchedNative;
    private static AudioClip nativeHit, nativeCharge;
    /// <summary>
    /// Per-player throttle state; the weak table lets an entry be collected along with its Player.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, SwingSoundState> SwingSounds = new();
    /// <summary>
    /// Seconds of unscaled time that must pass between two swing sounds from the same player.
    /// </summary>
    private const float SwingSoundRetriggerGuard = 1.60f;

    private sealed class SwingSoundState
    {
        internal GameObject ActiveSound;
        /// <summary>
        /// Negative infinity lets the first swing pass the guard, since now minus it is infinite.
        /// </summary>
        internal float LastStart = float.NegativeInfinity;
    }

    internal static void Swing(Player player)
    {
        if (player == null || player.IsDead()) return;
        SwingSoundState state = SwingSounds.GetValue(player, _ => new SwingSoundState());
        float now = Time.unscaledTime;
        // For example, with a last start of 10.0 and now at 11.2, the gap of 1.2 is under 1.6, so
        // nothing plays; at 11.7 the sound plays. If the unscaled time reads below LastStart, the
        // guard is skipped.
        if (now >= state.LastStart && now - state.LastStart < SwingSoundRetriggerGuard) return;

        AudioClip native = NativeCharge();
        // Building the clip here also fills swingClip, which the layering below checks.
        AudioClip generated = swingClip ??= BuildAudio("Reckoning_BladeCharge", 0.34f, 0x2c3);
        if (native == null && generated == null) return;
        // A sound still ringing from the previous swing is stopped and destroyed, so two charge
        // layers never overlap.
        if (state.ActiveSound != null)
        {
            foreach (AudioSource existing in state.ActiveSound.GetComponents<AudioSource>())
                if (existing != null) existing.Stop();
            UnityEngine.Object.Destroy(state.ActiveSound);
            state.ActiveSound = null;
        }
        bool local = player == Player.m_localPlayer;
        GameObject go = new GameObject("Berserker_ReckoningSfx");
        go.transform.position = player.GetCenterPoint();
        float volume = AudioMan.GetSFXVolume();
        float length = 0.5f;
        if (native != null)
        {
            SetupAudio(go, native, local, 0.42f * volume, 1.06f).Play();
            // A pitch of 1.06 shortens playback, so the real running time is length divided by
            // pitch: a 1.2 s clip lasts about 1.13 s.
            length = Mathf.Max(length, native.length / 1.06f);
        }
        if (swingClip != null)
        {
            SetupAudio(go, swingClip, local, 0.52f * volume, 1f).Play();
            length = Mathf.Max(length, swingClip.length);
        }
        state.ActiveSound = go;
        state.LastStart = now;
        // The object lives 0.18 s past its longest layer, and at least 0.5 s when the clips are
        // shorter.
        UnityEngine.Object.Destroy(go, length + 0.18f);
    }

    internal static void Impact(Player attacker, Vector3 hitPoint, float intensity)
    {
        if (attacker == null) return;
        GameObject go = new GameObject("Berserker_ReckoningSingleTargetImpact") { transform = { position = hitPoint } };
        // The direction is flattened to the horizontal plane so the slash stands upright, facing
        // away from the attacker.
        Vector3 dir = hitPoint - attacker.GetCenterPoint(); dir.y = 0f;
        // When the hit point lies on the attacker's centre, the direction is near zero and
        // unusable for LookRotation, so the attacker's facing is used instead.
        if (dir.sqrMagnitude < .001f) dir = attacker.transform.forward;
        go.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        // The cut visual owns this object's lifetime and destroys it after 1.2 s.
        go.AddComponent<BerserkerReckoningCutVisual>().Initialize(intensity);
        // When the slam's clip is found, it takes the native hit sound's place in the call below.
        AudioClip slam = SpawnAbominationSlamAtTarget(hitPoint);
        // With the slam's own clip present, the generated hit stays a quiet layer underneath.
        PlayAudio(hitPoint, attacker == Player.m_localPlayer, slam ?? NativeHit(), hitClip ?? (hitClip = BuildAudio("Reckoning_HeavyHit", 0.55f, 0x2c7)), slam != null ? 0.95f : 0.72f, slam != null ? 0.24f : 0.88f, 0.94f);
    }

    // A visual-only instantiate of the native Abomination ground slam. It passes no
    // Projectile, HitData or SE_Stats, so its effect nodes cannot carry damage/status.
    private static AudioClip SpawnAbominationSlamAtTarget(Vector3 hitPoint)
    {
        // Without a loaded scene or without the prefab, there is neither a visual nor a clip.
        GameObject prefab = ZNetScene.instance?.GetPrefab("fx_Abomination_attack2");
        if (prefab == null) return null;
        // The clip is read from the prefab itself, so it is returned even when the visual cannot
        // be built.
        AudioClip clip = FindAudioInPrefab(prefab);
        GameObject holder = null;
        try
        {
            // Place the slam on the ground below the contacted point.
            Vector3 at = hitPoint;
            // The ray starts 1.75 above the hit and reaches 5 m down, so ground up to 3.25 m below
            // the hit is found. The small lift keeps the effect above the surface.
            if (Physics.Raycast(hitPoint + Vector3.up * 1.75f, Vector3.down, out RaycastHit ground, 5f, LayerMask.GetMask("terrain", "static_solid", "piece")))
                at = ground.point + Vector3.up * 0.035f;
            else at.y -= 0.65f;
            holder = new GameObject("Berserker_ReckoningAbominationSlam_LocalOnly");
            // The holder is made inactive before instantiating, so the copy's components do not
            // wake and run before they are stripped.
            holder.SetActive(false);
            holder.transform.position = at;
            GameObject slam = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            slam.name = "AbominationSlam_VisualsOnly";
            slam.transform.localPosition = Vector3.zero;
            slam.transform.localRotation = Quaternion.identity;
            slam.transform.localScale = Vector3.one * 0.82f;
            // Only transforms and the rendering, light and particle components survive; every
            // other component, scripts included, is queued for destruction.
            foreach (Component c in slam.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                switch (c)
                {
                    case Transform:
                    case ParticleSystem:
                    case ParticleSystemForceField:
                    case Renderer:
                    case MeshFilter:
                    case Light:
                        break;
                    default:
                        // Destroy is deferred to the end of the frame, which is why activation
                        // waits a frame.
                        UnityEngine.Object.Destroy(c);
                        break;
                }
            }
            // With no particle system left there is nothing to show, so the holder is removed at
            // once.
            if (slam.GetComponentsInChildren<ParticleSystem>(true).Length == 0)
            {
                UnityEngine.Object.Destroy(holder);
                return clip;
            }
            GameObject activator = new GameObject("Berserker_ReckoningAbominationSlam_Activator");
            activator.AddComponent<BerserkerReckoningSlamActivator>().ActivateNextFrame(holder);
            // The timed removal of the holder also covers the case where the activator never runs.
            UnityEngine.Object.Destroy(holder, 3.5f);
        }
        catch (Exception ex)
        {
            // A partly built holder is removed, so a failed setup leaves nothing in the scene.
            if (holder != null) UnityEngine.Object.Destroy(holder);
            HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Native Reckoning slam VFX unavailable: " + ex.Message);
        }
        return clip;
    }

    /// <summary>
    /// Searches ZSFX clip lists first and plain AudioSources second, returning the first non-null
    /// clip.
    /// </summary>
    private static AudioClip FindAudioInPrefab(GameObject prefab)
    {
        if (prefab == null) return null;
        foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            if (sfx != null && sfx.m_audioClips != null)
                foreach (AudioClip clip in sfx.m_audioClips)
                    if (clip != null) return clip;
        foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            if (source != null && source.clip != null) return source.clip;
        return null;
    }

    internal static void Heal(Player player, Vector3 origin, float actualHeal)
    {
        // A heal of zero or less gives no effect, so a heal that restored nothing stays silent.
        if (player == null || player.IsDead() || actualHeal <= 0f) return;
        GameObject go = new GameObject("Berserker_ReckoningLifeReturn") { transform = { position = origin } };
        go.AddComponent<BerserkerReckoningSiphonVisual>().Initialize(player, origin);
        // No native clip is passed and its level is 0, so only the synthesized clip plays.
        // PlayAudio applies the 1.12 pitch only to the native layer, so this clip plays at its
        // natural pitch.
        PlayAudio(player.GetCenterPoint(), player == Player.m_localPlayer, null, siphonClip ??= BuildAudio("Reckoning_LifeReturn", 0.63f, 719), 0f, 0.54f, 1.12f);
    }

    // A short local wisp of the native blood-lightning battleaxe's clouds, scaled
    // down to sit on the cut.
    internal static void SmallImpactCloud(Transform parent)
    {
        GameObject prefab = ZNetScene.instance?.GetPrefab("BattleaxeGold_BloodLightning");
        // The code walks a fixed child path inside the prefab. Any missing step leaves clouds
        // null, and the method returns without an effect.
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        Transform axe = attach != null ? attach.Find("battleaxe") : null;
        Transform vfx = axe != null ? axe.Find("VFX (1)") : null;
        Transform clouds = vfx != null ? vfx.Find("Clouds") : null;
        if (clouds == null || clouds.GetComponent<ParticleSystem>() == null) return;
        GameObject wisp = UnityEngine.Object.Instantiate(clouds.gameObject, parent);
        wisp.name = "Reckoning_ThunderbloodContactWisp";
        wisp.transform.localPosition = Vector3.zero;
        wisp.transform.localRotation = Quaternion.identity;
        wisp.transform.localScale = Vector3.one * 0.52f;
        ParticleSystem ps = wisp.GetComponent<ParticleSystem>();
        // The copy may already be emitting under the prefab's settings, so it is cleared and
        // reconfigured as a one-shot.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.loop = false; main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.28f, .60f);
        main.startSize = new ParticleSystem.MinMaxCurve(.13f, .24f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.06f, .20f);
        main.startColor = new Color(.32f, .05f, .065f, .34f);
        // World simulation leaves the emitted particles in place if the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission; em.rateOverTime = 0f;
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.16f;
        // Rate-over-time emission is zero, so the 13 particles emitted here are the whole wisp.
        ps.Play(); ps.Emit(13);
        UnityEngine.Object.Destroy(wisp, 1.25f);
    }

    // A one-shot spark burst that fades from white through orange to dark red.
    internal static ParticleSystem Burst(Transform parent, Color color, float sizeMin, float sizeMax, float speedMin, float speedMax, float lifetime, int count)
    {
        // Capacity is the count plus 12, leaving headroom above the single emission.
        ParticleSystem p = BerserkerEffects.MakeParticles(parent, BerserkerEffects.SoftMaterial(), false, lifetime, sizeMin, sizeMax, speedMin, speedMax, count + 12);
        var main = p.main; main.startColor = color; main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = p.emission; em.rateOverTime = 0f;
        var sh = p.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.12f;
        var cl = p.colorOverLifetime; cl.enabled = true;
        Gradient g = new();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(.85f,.46f,.24f), .43f), new GradientColorKey(new Color(.14f,.015f,.035f), 1f) },
            new[] { new GradientAlphaKey(.95f,0f), new GradientAlphaKey(.82f,.22f), new GradientAlphaKey(0f,1f) });
        // Only the count emitted here appears, and the system goes away with its parent.
        cl.color = g; p.Play(); p.Emit(count);
        return p;
    }

    // Native clips are looked up once, from the first listed prefab that carries one;
    // the generated clips remain as a layer and as the fallback.
    private static AudioClip NativeHit() { FindNative(); return nativeHit; }
    private static AudioClip NativeCharge() { FindNative(); return nativeCharge; }
    /// <summary>
    /// Both clips are searched together the first time either one is requested.
    /// </summary>
    private static void FindNative()
    {
        if (searchedNative) return;
        if (ZNetScene.instance == null) return;
        searchedNative = true;
        // Candidates are tried in order, and the first prefab holding a clip wins.
        nativeHit = FindFirst("sfx_sledge_hit", "sfx_golem_attack_hit", "sfx_troll_hit", "sfx_axe_hit");
        nativeCharge = FindFirst("sfx_golem_alerted", "sfx_fenring_alerted", "sfx_wraith_alerted");
    }
    private static AudioClip FindFirst(params string[] prefabs)
    {
        foreach (string name in prefabs)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) continue;
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
                if (sfx.m_audioClips != null) foreach (AudioClip clip in sfx.m_audioClips) if (clip != null) return clip;
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                if (source.clip != null) return source.clip;
        }
        return null;
    }
    private static void PlayAudio(Vector3 point, bool local, AudioClip native, AudioClip generated, float nativeLevel, float generatedLevel, float pitch)
    {
        if (native == null && generated == null) return;
        GameObject go = new GameObject("Berserker_ReckoningSfx");
        go.transform.position = point;
        float volume = AudioMan.GetSFXVolume();
        float length = .5f;
        // A level of zero or less skips the native layer even when a clip is given.
        if (native != null && nativeLevel > 0f)
        {
            SetupAudio(go, native, local, nativeLevel * volume, pitch).Play();
            // Playback time scales inversely with pitch: at pitch 0.94 a 1.0 s clip lasts about
            // 1.06 s. The 0.1 floor bounds the lifetime for very low pitches.
            length = Mathf.Max(length, native.length / Mathf.Max(.1f, pitch));
        }
        if (generated != null)
        {
            SetupAudio(go, generated, local, generatedLevel * volume, 1f).Play();
            length = Mathf.Max(length, generated.length);
        }
        UnityEngine.Object.Destroy(go, length + .18f);
    }

    private static AudioSource SetupAudio(GameObject go, AudioClip clip, bool local, float volume, float pitch)
    {
        AudioSource source = go.AddComponent<AudioSource>();
        source.playOnAwake = false; source.clip = clip;
        // The local player hears the sound as 2D; other players hear it 90% spatialized around the
        // object.
        source.spatialBlend = local ? 0f : .9f;
        source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = 3f; source.maxDistance = 32f; source.dopplerLevel = 0f;
        // Volume is clamped to 0 to 1, so a level times the SFX volume above 1 plays at full
        // volume.
        source.pitch = pitch; source.volume = Mathf.Clamp01(volume);
        return source;
    }

    // Returns null when Unity refuses generated mono float data. SetData is looked up
    // by reflection, so a missing overload cannot become a MissingMethodException.
    private static AudioClip BuildAudio(string name, float duration, int seed)
    {
        // The clip uses 22050 samples per second, so 0.34 s gives 7497 samples.
        int n = Mathf.RoundToInt(22050f * duration);
        float[] data = new float[n];
        System.Random rng = new System.Random(seed);
        // The seed picks the sound's shape as well as its noise: one value gives the heavy hit,
        // another the siphon, and any other value the rising charge.
        double low = 0, band = 0, lp = 0; bool heavyHit = seed == 0x2c7; bool siphon = seed == 719;
        for (int i = 0; i < n; i++)
        {
            double t = i / 22050.0, p = t / duration;
            double noise = rng.NextDouble() * 2.0 - 1.0;
            // low is a one-pole low-pass of the noise. band smooths what remains after low is
            // removed, giving a brighter noise layer.
            low += (noise - low) * .04; band += ((noise - low) - band) * .4;
            // The heavy hit decays exponentially from the start. The siphon ramps in over 0.09 s
            // and then fades toward the end. The charge swells with p to the 1.4 and ramps out
            // over its last 0.09 s.
            double env = heavyHit ? Math.Exp(-t * 11.0) : siphon ? Math.Min(1.0, t / .09) * Math.Pow(1.0 - p, 1.3) : Math.Pow(p, 1.4) * Math.Min(1.0, (duration - t) / .09);
            // The heavy hit sweeps down from 108 to 28 Hz, the siphon up from 145 to 400 Hz, and
            // the charge up from 65 to 385 Hz along a quadratic curve.
            double freq = heavyHit ? 108 - 80 * p : siphon ? 145 + 255 * p : 65 + 320 * p * p;
            // Accumulating phase, rather than computing sin of freq times t, keeps the sweeping
            // tone continuous.
            lp += 2 * Math.PI * freq / 22050.0;
            // A quieter tone at half the phase rate adds a sub-octave.
            double tone = Math.Sin(lp) + .32 * Math.Sin(lp * .5);
            // The heavy hit's click dies within a few hundredths of a second; the other sounds
            // keep a constant light noise.
            double click = heavyHit ? band * Math.Exp(-t * 55.0) : band * (siphon ? .10 : .08);
            double sample = (tone * (heavyHit ? .60 : .38) + low * 1.55 + click * .75) * env;
            // Samples are clamped to ±0.94 to keep headroom below full scale.
            data[i] = (float)Math.Max(-.94, Math.Min(.94, sample));
        }
        try
        {
            AudioClip clip = AudioClip.Create(name, n, 1, 22050, false);
            MethodInfo set = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
            // A clip that cannot receive its samples is destroyed rather than returned empty.
            if (set == null) { UnityEngine.Object.Destroy(clip); return null; }
            set.Invoke(clip, new object[] { data, 0 });
            return clip;
        }
        catch (Exception) { return null; }
    }

}

/// <summary>
/// Holds the coroutine that wakes a stripped slam copy one frame after it is built, then removes
/// itself.
/// </summary>
internal sealed class BerserkerReckoningSlamActivator : MonoBehaviour
{
    internal void ActivateNextFrame(GameObject holder)
    {
        StartCoroutine(ActivateAfterCleanup(holder));
    }

    private System.Collections.IEnumerator ActivateAfterCleanup(GameObject holder)
    {
        // Let component destruction finish, then explicitly play every system once.
        yield return null;
        // The holder may already be gone if its timer or a failure removed it.
        if (holder != null)
        {
            holder.SetActive(true);
            ParticleSystem[] systems = holder.GetComponentsInChildren<ParticleSystem>(true);
            // Stopping and clearing every system first makes each one start fresh from its
            // beginning on Play.
            foreach (ParticleSystem ps in systems) if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Play(false) is called on each system individually, since every child system is
            // already in the list.
            foreach (ParticleSystem ps in systems) if (ps != null) ps.Play(false);
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

internal sealed class BerserkerReckoningCutVisual : MonoBehaviour
{
    private LineRenderer slash, edge, counter;
    /// <summary>
    /// Time.time at Initialize; Update derives its fade progress from it.
    /// </summary>
    private float created;
    private float intensity;
    /// <summary>
    /// The lines fade over 0.48 s while the object lives 1.2 s, which leaves time for the sparks
    /// and the wisp.
    /// </summary>
    private const float Lifetime = .48f;

    internal void Initialize(float strength)
    {
        created = Time.time;
        // Strength is clamped to 0.9 to 1.7 and scales the line widths and the slash's size.
        intensity = Mathf.Clamp(strength, .9f, 1.7f);
        // A soft stroke with a thin solid filament over it and a shorter counter-stroke.
        Material soft = BerserkerEffects.SoftMaterial();
        slash = BerserkerEffects.MakeLine(transform, soft, .16f * intensity, 20, false);
        edge = BerserkerEffects.MakeLine(transform, BerserkerEffects.SolidMaterial(), .034f * intensity, 20, false);
        counter = BerserkerEffects.MakeLine(transform, soft, .08f * intensity, 14, false);
        for (int i = 0; i < slash.positionCount; i++)
        {
            // Diagonal from high-left to low-right, bowed slightly forward in the middle.
            float t = (float)i / (slash.positionCount - 1);
            // x runs from −0.75 to 0.75 and y from 0.53 to −0.53, while z bows out by a further
            // 0.08 at t = 0.5.
            Vector3 p = new Vector3(Mathf.Lerp(-.75f, .75f, t), Mathf.Lerp(.53f, -.53f, t), .06f + Mathf.Sin(t * Mathf.PI) * .08f);
            slash.SetPosition(i, p * intensity);
            // The filament sits 0.012 in front of the soft stroke.
            edge.SetPosition(i, p * intensity + Vector3.forward * .012f);
        }
        // The counter-stroke runs along the opposite diagonal at a fixed size, not scaled by
        // intensity.
        for (int i = 0; i < counter.positionCount; i++) { float t = (float)i / (counter.positionCount - 1); counter.SetPosition(i, new Vector3(Mathf.Lerp(.37f, -.38f, t), Mathf.Lerp(.29f, -.34f, t), .07f)); }
        BerserkerReckoningFx.Burst(transform, new Color(1f, .89f, .53f, .95f), .055f, .14f, 1.5f, 4.2f, .28f, 27);
        BerserkerReckoningFx.SmallImpactCloud(transform);
        Destroy(gameObject, 1.2f);
    }

    private void Update()
    {
        // Progress rises from 0 to 1 over Lifetime. The envelope (1−t) to the 2.2 falls fast: at t
        // = 0.5 it is about 0.22 of its peak.
        float t = Mathf.Clamp01((Time.time - created) / Lifetime);
        float envelope = Mathf.Pow(1f - t, 2.2f);
        Color gold = new Color(1f, .86f, .54f, envelope * .95f), ivory = new Color(1f, .98f, .86f, envelope), red = new Color(.30f, .016f, .055f, envelope * .68f);
        // The soft stroke narrows to a quarter of its width, while the filament and the
        // counter-stroke narrow to nothing.
        if (slash != null) { slash.startColor = slash.endColor = gold; slash.widthMultiplier = .16f * intensity * (1f - .75f * t); }
        if (edge != null) { edge.startColor = edge.endColor = ivory; edge.widthMultiplier = .034f * intensity * (1f - t); }
        if (counter != null) { counter.startColor = counter.endColor = red; counter.widthMultiplier = .08f * intensity * (1f - t); }
    }
}

internal sealed class BerserkerReckoningSiphonVisual : MonoBehaviour
{
    private Player target;
    private Vector3 from;
    private float created;
    private const float Duration = .62f;
    /// <summary>
    /// Strand 0 is the solid core; the other two are soft and bow out to opposite sides.
    /// </summary>
    private readonly LineRenderer[] streams = new LineRenderer[3];
    /// <summary>
    /// Makes sure the arrival burst fires only once.
    /// </summary>
    private bool pulsePlayed;

    internal void Initialize(Player receiver, Vector3 start)
    {
        target = receiver; from = start; created = Time.time;
        for (int i = 0; i < streams.Length; i++)
        {
            LineRenderer r = BerserkerEffects.MakeLine(transform, i == 0 ? BerserkerEffects.SolidMaterial() : BerserkerEffects.SoftMaterial(), i == 0 ? .04f : .027f, 20, true);
            // Strands start fully transparent until Update places them, so they do not flash at
            // the origin.
            r.numCapVertices = 5; r.startColor = r.endColor = new Color(1f, .8f, .5f, 0f); streams[i] = r;
        }
        Destroy(gameObject, Duration + .15f);
    }

    private void Update()
    {
        // If the target is gone or dead, the strands stop updating and stay as last drawn until
        // the object is destroyed.
        if (target == null || target.IsDead()) return;
        float t = Mathf.Clamp01((Time.time - created) / Duration), arrival = Mathf.SmoothStep(0f, 1f, t);
        Vector3 to = target.GetCenterPoint(), delta = to - from;
        // The side vector is perpendicular in the horizontal plane. For a vertical path the cross
        // product vanishes, so world right is used.
        Vector3 side = Vector3.Cross(delta.normalized, Vector3.up); if (side.sqrMagnitude < .001f) side = Vector3.right; side.Normalize();
        for (int s = 0; s < streams.Length; s++)
        {
            // At arrival 0.5, strand 0 spans from 0.29 to 0.725 of the path. At arrival 1 its tail
            // clamps to 1 and it collapses onto the target, while strand 2 keeps its tail at
            // 0.835.
            LineRenderer r = streams[s];
            // Each strand's tail trails its head, and later strands start slightly behind.
            float head = Mathf.Clamp01(arrival * 1.45f - s * .09f), tail = Mathf.Clamp01((arrival - .3f) * 1.45f - s * .09f);
            // Alpha holds until t = 0.64 and reaches zero at t = 1; the core is brighter than the
            // side strands.
            float envelope = (1f - Mathf.Clamp01((t - .64f) / .36f)) * (s == 0 ? .95f : .56f);
            Color c = s == 0 ? new Color(1f,.94f,.7f,envelope) : new Color(.86f,.31f,.22f,envelope);
            r.startColor = r.endColor = c;
            for (int i = 0; i < r.positionCount; i++)
            {
                float u = (float)i / (r.positionCount - 1), v = Mathf.Lerp(tail, head, u);
                float lateral = Mathf.Sin(v * Mathf.PI) * (.13f + s * .065f), wobble = Mathf.Sin(v * 11f + Time.time * 12f + s * 2.3f) * .025f;
                // Strand 1 is mirrored to the opposite side. The sine bulge is zero at both ends,
                // so all strands meet at the source and at the target.
                Vector3 p = Vector3.Lerp(from, to, v) + side * (lateral + wobble) * (s == 1 ? -1f : 1f);
                p.y += Mathf.Sin(v * Mathf.PI) * (.06f + .04f * s);
                r.SetPosition(i, p);
            }
        }
        // The arrival burst fires on the first frame past t = 0.76, at the target's current
        // centre.
        if (t > .76f && !pulsePlayed)
        {
            pulsePlayed = true;
            GameObject p = new GameObject("Reckoning_HealArrival") { transform = { position = to } };
            BerserkerReckoningFx.Burst(p.transform, new Color(1f,.95f,.68f,.75f), .035f, .075f, .05f, .42f, .18f, 12);
            Destroy(p, .4f);
        }
    }
}
