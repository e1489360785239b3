/*
 * Builds a render-only copy of the player's visual hierarchy and drives its own animator to play
 * bow draws and releases on a schedule set by callers. Build must run first, since it copies
 * transforms, meshes and the animator controller; Start then settles the copy into the player's
 * weapon stance and records a resting pose, and Animate runs each frame after that. While
 * mirroring, Capture records the player's animator parameters, layer states and held-item bone
 * transforms into a capped, time-ordered list of snapshots. QueueShot stores one drawing snapshot
 * as the pose of a queued shot, and Fired turns the head of that queue into a release. Apply turns
 * the queue head, the release or the resting pose into animator parameters, forced state playback
 * and bow bone transforms, with HelOathGhostBowCycle deciding draw progress and release timing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.HelOath
{
    /// <summary>
    /// Holds all state for one copy; the copy's animator is disabled and only advances through the
    /// explicit Update calls in Start and Apply.
    /// </summary>
    internal sealed class HelOathGhostModel
    {
        /// <summary>
        /// Reads the player's private animator by reflection, because Build needs the source
        /// animator's controller, avatar and parameters.
        /// </summary>
        private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(Character), "m_animator");
        /// <summary>
        /// Reads the held left-hand item instance by reflection; its bones are the ones copied per
        /// snapshot as the bow pose.
        /// </summary>
        private static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly int DrawPercentHash = Animator.StringToHash("drawpercent");

        /// <summary>
        /// Maps every source transform under the player visual to its copy; CopyHierarchy fills it,
        /// and Remap, Build and Start look up copies through it.
        /// </summary>
        private readonly Dictionary<Transform, Transform> bones = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Pairs of held-item transforms (source key, copy value); the key is re-resolved by
        /// RefreshBowSources when the held item instance is replaced.
        /// </summary>
        private readonly List<KeyValuePair<Transform, Transform>> bowBones = new List<KeyValuePair<Transform, Transform>>();
        /// <summary>
        /// Runs parallel to bowBones: the path of each source transform relative to the held item
        /// root, with an empty string for the root itself.
        /// </summary>
        private readonly List<string> bowPaths = new List<string>();
        private readonly List<AnimatorClipInfo> clipInfo = new List<AnimatorClipInfo>(8);
        /// <summary>
        /// Caches ClipKind's bitmask per clip so name parsing happens once per clip.
        /// </summary>
        private readonly Dictionary<AnimationClip, byte> clipKinds = new Dictionary<AnimationClip, byte>();
        private readonly HelOathGhostBowCycle bowCycle = new HelOathGhostBowCycle();
        /// <summary>
        /// Shots in queue order; only the head can draw or fire, and Fired removes it.
        /// </summary>
        private readonly List<QueuedDraw> queuedDraws = new List<QueuedDraw>();
        private VisEquipment equipment;
        private UnityEngine.GameObject boundHeldItem;
        private string heldItemName;
        private Animator sourceAnimator;
        private Animator animator;
        /// <summary>
        /// The player's animator parameters; every array below that is sized by parameters.Length
        /// uses the same index as this array.
        /// </summary>
        private UnityEngine.AnimatorControllerParameter[] parameters;
        private bool[] blockParameters;
        private bool[] equipmentParameters;
        private bool[] drawParameters;
        private int drawHash;
        private bool hasDraw;
        /// <summary>
        /// Delay between the player's motion and its playback on the copy; Start draws it at random
        /// between the rule bounds.
        /// </summary>
        internal float ReactionDelay { get; private set; } = HelOathGhostRules.ReactionMin;
        private const float ReleasePlaybackRate = 1.5f;
        private const float FallbackReleaseClipSeconds = .8f;
        private const float ReleaseBlendAllowance = .06f;
        /// <summary>
        /// Release time scaled to the faster playback: with the fallback clip, .8 / 1.5 + .06 ≈
        /// .593 s. Build replaces it using the longest bow release clip it finds.
        /// </summary>
        internal float ReleaseDuration { get; private set; } = FallbackReleaseClipSeconds / ReleasePlaybackRate + ReleaseBlendAllowance;
        private Player owner;
        private string drawStateName;
        private string fireTrigger;
        private int fireHash;
        private bool hasFireTrigger;
        private bool firePending;
        /// <summary>
        /// Counts the player's draw starts (rising edges of Drawing in Capture); QueueShot also
        /// pushes it past scheduledCycle so that cycle numbers only grow.
        /// </summary>
        private int sourceCycle;
        private int scheduledCycle;
        /// <summary>
        /// Most recent snapshot taken while the player was drawing; QueueShot uses it as the pose
        /// of a queued shot.
        /// </summary>
        private Snapshot lastDrawing;
        /// <summary>
        /// Snapshots in capture order, oldest first; AcquireSnapshot keeps it to 40 entries.
        /// </summary>
        private readonly List<Snapshot> snapshots = new List<Snapshot>(40);
        private Snapshot releasePose;
        /// <summary>
        /// Layer, hash and weight of a release state seen on the player; they are only used when
        /// the controller has no fire trigger, and -1 means none has been recorded.
        /// </summary>
        private int releaseStateLayer = -1;
        private int releaseStateHash;
        private float releaseStateWeight;
        private Vector3 releaseAim;
        private float releaseStartedAt;
        /// <summary>
        /// Both times start at -1 so the first Animate call captures at once and the playback time
        /// takes the current delayed time.
        /// </summary>
        private float lastCapture = -1f;
        private float playbackTime = -1f;
        private bool mirroring = true;
        private Transform visualRoot;
        private Vector3 visualBasePosition;
        /// <summary>
        /// Weapon int and float parameters read once in Build; Apply always sends these values, so
        /// the copy keeps the stance the player had at build time.
        /// </summary>
        private int[] weaponValues;
        private float[] weaponFloats;
        private float clock;
        private bool sourceDrawing;
        /// <summary>
        /// Pose used when no shot is drawing or releasing; Start fills it, and Animate stamps it
        /// with a delayed time and reuses it as the first snapshot when mirroring resumes.
        /// </summary>
        private Snapshot resting;

        internal void SetRise(float amount)
        {
            // Lifts the copy by amount from the position recorded in Build, so repeated calls do
            // not add up; before Build this does nothing.
            if (visualRoot != null) visualRoot.localPosition = visualBasePosition + Vector3.up * amount;
        }
        internal Vector3 AimDirection { get; private set; } = Vector3.forward;
        internal bool HasQueuedShots => queuedDraws.Count > 0;
        internal bool ReleasingShot => bowCycle.Releasing(UnityEngine.Time.time);
        /// <summary>
        /// During a release this is true for ShotFacingAfterFire seconds after the fire; otherwise
        /// it is true once the head shot is due and its draw progress has reached
        /// ShotFacingDrawFraction.
        /// </summary>
        internal bool ShouldFaceShot => ReleasingShot
            ? UnityEngine.Time.time - releaseStartedAt < HelOathGhostMotion.ShotFacingAfterFire
            : queuedDraws.Count > 0 && UnityEngine.Time.time >= queuedDraws[0].Due && bowCycle.DrawProgress >= HelOathGhostMotion.ShotFacingDrawFraction;
        internal int QueueShot(float due, Vector3 aim)
        {
            // Takes the drawing pose from before the fresh capture; the capture can only replace
            // it if none existed yet, with the newest snapshot and then resting as later
            // fallbacks.
            var pose = lastDrawing;
            if (mirroring && sourceAnimator != null) { clock = UnityEngine.Time.time; Capture(); }
            // Makes each queued cycle unique and increasing. Example: source 3 and scheduled 3
            // gives cycle 4; if the player has drawn twice more (source 6, scheduled 4), the shot
            // takes cycle 6.
            if (sourceCycle <= scheduledCycle) sourceCycle = scheduledCycle + 1;
            scheduledCycle = sourceCycle;
            queuedDraws.Add(new QueuedDraw
            {
                Cycle = scheduledCycle, Due = due, Pose = pose ?? lastDrawing ?? (snapshots.Count > 0 ? snapshots[snapshots.Count - 1] : resting),
                Aim = aim.sqrMagnitude > .001f ? aim.normalized : AimDirection
            });
            return scheduledCycle;
        }
        /// <summary>
        /// Removes every queued entry with that cycle and tells the bow cycle to drop the draw, so
        /// a cancelled shot can no longer become the head.
        /// </summary>
        internal void CancelShot(int cycle) { queuedDraws.RemoveAll(p => p.Cycle == cycle); bowCycle.CancelDraw(cycle); }
        internal void InterruptForUltimate()
        {
            // Drops queued shots, the running draw or release, an unsent fire trigger and the
            // release pose together, so Apply falls back to the resting pose.
            queuedDraws.Clear();
            bowCycle.Cancel();
            firePending = false;
            releasePose = null;
        }
        internal bool Fired(Vector3 direction, int cycle)
        {
            // Fires only if the given cycle is the head of the queue and the bow cycle accepts a
            // release lasting ReleaseDuration; otherwise nothing changes.
            if (queuedDraws.Count == 0 || queuedDraws[0].Cycle != cycle || !bowCycle.Fire(cycle, UnityEngine.Time.time, ReleaseDuration)) return false;
            releasePose = queuedDraws[0].Pose; releaseStartedAt = UnityEngine.Time.time;
            queuedDraws.RemoveAt(0);
            // Apply reads this once: it sets the fire trigger when one exists, then clears the
            // flag.
            firePending = true;
            releaseAim = direction.sqrMagnitude > .001f ? direction.normalized : AimDirection; AimDirection = releaseAim;
            IsAiming = true;
            return true;
        }
        internal bool IsAiming { get; private set; }

        /// <summary>
        /// Needs a player whose visual and animator are ready; it throws if they are not, if no
        /// mesh ends up visible, or if a skinned mesh uses a bone outside the visual.
        /// </summary>
        internal void Build(Player owner, Transform parent, HelOathGhostAppearance appearance)
        {
            this.owner = owner;
            var visual = owner.GetVisual();
            sourceAnimator = AnimatorField.GetValue(owner) as Animator;
            if (visual == null || sourceAnimator == null || sourceAnimator.runtimeAnimatorController == null)
                throw new InvalidOperationException("Player visual/animator is not ready.");

            // Copies the whole transform tree first, so every renderer and bone below has an entry
            // in bones before any lookup.
            var copy = CopyHierarchy(visual.transform, parent);
            visualRoot = copy; visualBasePosition = copy.localPosition; copy.localRotation = Quaternion.identity;
            // Renderers that only appear in lower LOD levels (not in LOD0) are
            // excluded so they do not overlap the full-detail meshes.
            var lodOnly = new HashSet<Renderer>();
            foreach (var group in visual.GetComponentsInChildren<LODGroup>(true))
            {
                // Within each LOD group, a renderer counts as LOD-only when it appears in level 1
                // or higher but not in level 0 of the same group.
                var lods = group.GetLODs();
                var better = new HashSet<Renderer>();
                if (lods.Length > 0) foreach (var r in lods[0].renderers) better.Add(r);
                for (int lod = 1; lod < lods.Length; lod++)
                    foreach (var r in lods[lod].renderers) if (!better.Contains(r)) lodOnly.Add(r);
            }
            int count = 0;
            foreach (var source in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Hidden, inactive and LOD-only renderers are left out, and renderers that are
                // neither skinned nor mesh renderers are skipped below.
                if (!source.enabled || !source.gameObject.activeInHierarchy || lodOnly.Contains(source)) continue;
                Renderer rendered;
                if (source is SkinnedMeshRenderer skinned)
                {
                    if (skinned.sharedMesh == null) continue;
                    var target = bones[source.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
                    target.sharedMesh = skinned.sharedMesh;
                    // Root bone and bone array are remapped index for index, so the copied skin
                    // deforms from the copied skeleton.
                    target.rootBone = Remap(skinned.rootBone);
                    var oldBones = skinned.bones;
                    var newBones = new Transform[oldBones.Length];
                    for (int i = 0; i < newBones.Length; i++) newBones[i] = Remap(oldBones[i]);
                    target.bones = newBones;
                    target.localBounds = source.localBounds;
                    target.quality = skinned.quality;
                    // Off-screen updates are off, so the copied bounds from the source decide
                    // culling.
                    target.updateWhenOffscreen = false;
                    for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++) target.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
                    rendered = target;
                }
                else if (source is MeshRenderer)
                {
                    var filter = source.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    var target = bones[source.transform].gameObject;
                    target.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    rendered = target.AddComponent<MeshRenderer>();
                }
                else continue;
                // Materials come from the appearance copy, and shadows and light and reflection
                // probes are switched off for every copied renderer.
                rendered.sharedMaterials = appearance.CopyMaterials(source.sharedMaterials);
                rendered.shadowCastingMode = ShadowCastingMode.Off;
                rendered.receiveShadows = false;
                rendered.lightProbeUsage = LightProbeUsage.Off;
                rendered.reflectionProbeUsage = ReflectionProbeUsage.Off;
                count++;
            }
            if (count == 0) throw new InvalidOperationException("No visible player meshes available.");

            // The animator goes on the copy of the player's animator object, so the avatar binds
            // to the copied bones. It stays disabled and does not fire animation events.
            animator = bones[sourceAnimator.transform].gameObject.AddComponent<Animator>();
            animator.enabled = false;
            animator.avatar = sourceAnimator.avatar;
            animator.runtimeAnimatorController = sourceAnimator.runtimeAnimatorController;
            animator.applyRootMotion = false;
            animator.fireEvents = false;
            animator.logWarnings = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            parameters = sourceAnimator.parameters;
            weaponValues = new int[parameters.Length];
            weaponFloats = new float[parameters.Length];
            blockParameters = new bool[parameters.Length];
            equipmentParameters = new bool[parameters.Length];
            drawParameters = new bool[parameters.Length];
            // Sorts every parameter into block, equipment and draw groups once, so the per-frame
            // code only reads these flags.
            for (int i = 0; i < parameters.Length; i++)
            {
                string key = parameters[i].name;
                blockParameters[i] = BlockParameter(key);
                equipmentParameters[i] = EquipmentParameter(key);
                drawParameters[i] = key.ToLowerInvariant().Contains("draw");
                if (equipmentParameters[i])
                {
                    if (parameters[i].type == AnimatorControllerParameterType.Int) weaponValues[i] = sourceAnimator.GetInteger(parameters[i].nameHash);
                    else if (parameters[i].type == AnimatorControllerParameterType.Float) weaponFloats[i] = sourceAnimator.GetFloat(parameters[i].nameHash);
                }
            }
            var bow = owner.GetCurrentWeapon();
            // Draw state and fire trigger names come from the current weapon's attack, falling
            // back to the bow defaults when missing or empty.
            string draw = bow?.m_shared?.m_attack?.m_drawAnimationState;
            if (string.IsNullOrEmpty(draw)) draw = "bow_draw";
            drawStateName = draw;
            fireTrigger = bow?.m_shared?.m_attack?.m_attackAnimation;
            if (string.IsNullOrEmpty(fireTrigger)) fireTrigger = "bow_fire";
            fireHash = Animator.StringToHash(fireTrigger);
            float releaseClip = FallbackReleaseClipSeconds;
            // Uses the longest clip whose name has "bow" plus fire, shoot or release, never less
            // than .8 s. Example: a 1.2 s clip gives 1.2 / 1.5 + .06 = .86 s.
            foreach (var clip in sourceAnimator.runtimeAnimatorController.animationClips)
            {
                if (clip == null) continue;
                string lower = clip.name.ToLowerInvariant();
                if (lower.Contains("bow") && (lower.Contains("fire") || lower.Contains("shoot") || lower.Contains("release")))
                    releaseClip = Mathf.Max(releaseClip, clip.length);
            }
            ReleaseDuration = releaseClip / ReleasePlaybackRate + ReleaseBlendAllowance;
            // The fire trigger is only used if the controller has a trigger parameter with that
            // name; otherwise Capture records the release state and Apply plays it directly.
            foreach (var parameter in parameters) if (parameter.nameHash == fireHash && parameter.type == AnimatorControllerParameterType.Trigger) hasFireTrigger = true;
            drawHash = Animator.StringToHash(draw);
            foreach (var parameter in parameters) if (parameter.nameHash == drawHash && parameter.type == AnimatorControllerParameterType.Bool) hasDraw = true;

            equipment = owner.GetComponent<VisEquipment>();
            var left = equipment != null ? LeftItemField?.GetValue(equipment) as GameObject : null;
            boundHeldItem = left;
            heldItemName = left != null ? left.name : null;
            // Records each held-item transform that was copied, with its path from the item root.
            // Example: root, then "string", then "nock" gives the path "string/nock".
            if (left != null) foreach (var source in left.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.TryGetValue(source, out var target)) continue;
                bowBones.Add(new KeyValuePair<Transform, Transform>(source, target));
                string path = string.Empty;
                for (var current = source; current != left.transform; current = current.parent) path = path.Length == 0 ? current.name : current.name + "/" + path;
                bowPaths.Add(path);
            }
        }

        internal void Start()
        {
            clock = UnityEngine.Time.time;
            animator.Rebind();
            // Rebind restores controller defaults; copy the equipment parameters
            // from the player so the copy starts in the same weapon stance.
            foreach (var parameter in parameters)
            {
                // After Rebind, bools are cleared except onGround, triggers are reset, and only
                // weapon floats and ints are copied from the player.
                if (parameter.type == AnimatorControllerParameterType.Bool) animator.SetBool(parameter.nameHash, parameter.name == "onGround");
                else if (parameter.type == AnimatorControllerParameterType.Float) animator.SetFloat(parameter.nameHash, EquipmentParameter(parameter.name) ? sourceAnimator.GetFloat(parameter.nameHash) : 0f);
                else if (parameter.type == AnimatorControllerParameterType.Trigger) animator.ResetTrigger(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Int && EquipmentParameter(parameter.name)) animator.SetInteger(parameter.nameHash, sourceAnimator.GetInteger(parameter.nameHash));
            }
            // Advances the copy 24 steps of .25 s, six simulated seconds, so it settles into the
            // grounded weapon stance before the resting pose is read.
            for (int i = 0; i < 24; i++) animator.Update(.25f);
            // Resting has zero parameters and states, the player's current look direction, and the
            // bow bones of the settled copy.
            resting = new Snapshot
            {
                Aim = owner.GetLookDir(), Floats = new float[parameters.Length], Ints = new int[parameters.Length], Bools = new bool[parameters.Length],
                States = new AnimatorStateInfo[animator.layerCount], DrawStates = new bool[animator.layerCount], Weights = new float[animator.layerCount],
                Positions = new Vector3[bowBones.Count], Rotations = new Quaternion[bowBones.Count], Scales = new Vector3[bowBones.Count]
            };
            for (int i = 0; i < bowBones.Count; i++)
            {
                resting.Positions[i] = bowBones[i].Value.localPosition;
                resting.Rotations[i] = bowBones[i].Value.localRotation;
                resting.Scales[i] = bowBones[i].Value.localScale;
            }
            ReactionDelay = UnityEngine.Random.Range(HelOathGhostRules.ReactionMin, HelOathGhostRules.ReactionMax);
            // Sets the share of the draw the bow cycle requires, chosen between .3 and .38 for
            // each copy.
            bowCycle.RequiredDraw = UnityEngine.Random.Range(.3f, .38f);
            // Start needs one capture so snapshots[0] exists for the first Apply.
            Capture();
            Apply(snapshots[0], Vector3.zero, 0f);
        }

        private Transform CopyHierarchy(Transform source, Transform parent)
        {
            // Each copy keeps its source's name, layer, local transform and active flag; children
            // are created before SetActive, and the root takes the given parent.
            var go = new UnityEngine.GameObject(source.name) { layer = source.gameObject.layer };
            var copy = go.transform;
            copy.SetParent(parent, false);
            copy.localPosition = source.localPosition;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
            bones.Add(source, copy);
            for (int i = 0; i < source.childCount; i++) CopyHierarchy(source.GetChild(i), copy);
            go.SetActive(source.gameObject.activeSelf);
            return copy;
        }

        private Transform Remap(Transform original)
        {
            // A null bone stays null, and a bone with no copy throws, so the renderer is never
            // built against the player's own skeleton.
            if (original == null) return null;
            if (!bones.TryGetValue(original, out var copy)) throw new InvalidOperationException("A skinned mesh references a bone outside Player.Visual: " + original.name);
            return copy;
        }

        // Stops mirroring the owner's animator without touching it; the
        // current aim is kept as the resting aim.
        internal void Detach()
        {
            // Only the switch from mirroring to detached saves the current aim, so repeated calls
            // do not overwrite it.
            if (mirroring && resting != null) resting.Aim = AimDirection;
            mirroring = false;
        }

        /// <summary>
        /// Clears queued shots, the release, the fire trigger and all snapshots, then detaches; the
        /// next mirroring Animate starts a fresh snapshot history.
        /// </summary>
        internal void CancelActions()
        {
            firePending = false;
            bowCycle.Cancel();
            releasePose = null;
            queuedDraws.Clear();
            snapshots.Clear(); sourceDrawing = false;
            Detach();
        }

        internal void Animate(Vector3 localVelocity, bool mirrorOwner, float dt, bool allowDraw = true)
        {
            if (animator == null) return;
            // Without mirroring, or with no player animator, the copy plays only its resting pose,
            // plus any queued or releasing shot that Apply handles.
            if (!mirrorOwner || sourceAnimator == null)
            {
                Detach();
                Apply(resting, localVelocity, Mathf.Max(0f, UnityEngine.Time.deltaTime), allowDraw);
                return;
            }
            if (!mirroring)
            {
                // When mirroring resumes, the old history is dropped and resting, stamped at the
                // current delayed time, becomes the first snapshot for playback.
                snapshots.Clear(); playbackTime = -1f; lastCapture = -1f;
                resting.Time = UnityEngine.Time.time - ReactionDelay;
                snapshots.Add(resting);
                mirroring = true;
            }
            clock = UnityEngine.Time.time;
            bool draw = hasDraw && sourceAnimator.GetBool(drawHash) && !SourceBlocking();
            // Captures when the draw state flips, so the draw edge is never missed, and otherwise
            // at most once per 1/60 s.
            if (draw != sourceDrawing || clock - lastCapture >= 1f / 60f) Capture();
            // Playback time never moves backward, even if ReactionDelay changes.
            playbackTime = Mathf.Max(playbackTime, clock - ReactionDelay);
            Snapshot frame = snapshots[0];
            // Picks the newest snapshot whose time is at or before playbackTime, or the oldest one
            // when none is old enough yet.
            for (int i = 1; i < snapshots.Count && snapshots[i].Time <= playbackTime; i++) frame = snapshots[i];
            Apply(frame, localVelocity, Mathf.Max(0f, UnityEngine.Time.deltaTime), allowDraw);
        }

        private static bool EquipmentParameter(string name) => name == "statef" || name == "statei" || name.ToLowerInvariant().Contains("weapon");
        private static bool BlockParameter(string name)
        {
            string key = name.ToLowerInvariant();
            return key.Contains("block") || key.Contains("defend");
        }
        private bool SourceBlocking()
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                if (!blockParameters[i]) continue;
                // Blocking counts as a true block or defend bool, or a block or defend float above
                // .01.
                if (parameter.type == AnimatorControllerParameterType.Bool && sourceAnimator.GetBool(parameter.nameHash)) return true;
                if (parameter.type == AnimatorControllerParameterType.Float && sourceAnimator.GetFloat(parameter.nameHash) > .01f) return true;
            }
            return false;
        }
        /// <summary>
        /// Treats a state as bow-related by its draw or fire name, by the default bow names, or by
        /// a "bow" tag.
        /// </summary>
        private bool BowState(AnimatorStateInfo state) => state.IsName(drawStateName) || state.IsName("bow_draw") || state.IsName("bow_fire") || state.IsName("bow_release") || state.IsName("bow_shoot") || state.IsName(fireTrigger) || state.IsTag("bow");
        private byte ClipKind(AnimationClip clip)
        {
            if (clipKinds.TryGetValue(clip, out byte cached)) return cached;
            string key = clip.name.ToLowerInvariant();
            byte value = 0;
            // Bit 1 marks a draw clip and bit 2 a fire clip, and both need "bow" in the name.
            // Example: "Bow_Draw_Fire" gives 3, while "draw_sword" gives 0.
            if (key.Contains("bow"))
            {
                if (key.Contains("draw")) value |= 1;
                if (key.Contains("fire") || key.Contains("release") || key.Contains("shoot") || key.Contains("attack")) value |= 2;
            }
            clipKinds.Add(clip, value);
            return value;
        }
        private bool BowClips(int layer, bool next, bool drawOnly = false)
        {
            clipInfo.Clear();
            if (next) sourceAnimator.GetNextAnimatorClipInfo(layer, clipInfo); else sourceAnimator.GetCurrentAnimatorClipInfo(layer, clipInfo);
            // A draw-only check tests bit 1; otherwise a clip with either bit passes. Clips
            // weighted at .001 or less are ignored.
            byte required = drawOnly ? (byte)1 : (byte)3;
            foreach (var info in clipInfo) if (info.clip != null && info.weight > .001f && (ClipKind(info.clip) & required) != 0) return true;
            return false;
        }
        private bool ReleaseClips(int layer, bool next)
        {
            clipInfo.Clear();
            if (next) sourceAnimator.GetNextAnimatorClipInfo(layer, clipInfo); else sourceAnimator.GetCurrentAnimatorClipInfo(layer, clipInfo);
            // Tests only bit 2, the fire, release, shoot or attack clips.
            foreach (var info in clipInfo) if (info.clip != null && info.weight > .001f && (ClipKind(info.clip) & 2) != 0) return true;
            return false;
        }
        private void RefreshBowSources()
        {
            var left = equipment != null ? LeftItemField?.GetValue(equipment) as GameObject : null;
            // Re-binds only when the held item object has been replaced by another one with the
            // same name; a different item keeps the old bindings.
            if (left == null || left == boundHeldItem || left.name != heldItemName) return;
            boundHeldItem = left;
            for (int i = 0; i < bowBones.Count; i++)
                bowBones[i] = new KeyValuePair<Transform, Transform>(bowPaths[i].Length == 0 ? left.transform : left.transform.Find(bowPaths[i]), bowBones[i].Value);
        }

        private Snapshot CreateSnapshot()
        {
            return new Snapshot
            {
                Floats = new float[parameters.Length], Ints = new int[parameters.Length], Bools = new bool[parameters.Length],
                States = new AnimatorStateInfo[animator.layerCount], DrawStates = new bool[animator.layerCount], Weights = new float[animator.layerCount],
                Positions = new Vector3[bowBones.Count], Rotations = new Quaternion[bowBones.Count], Scales = new Vector3[bowBones.Count]
            };
        }
        private Snapshot AcquireSnapshot()
        {
            // Reaction delay is only 150-400 ms, so the mirror ring is capped and reused.
            if (snapshots.Count < 40) return CreateSnapshot();
            // Below 40 entries a new snapshot is allocated; after that the oldest entry leaves the
            // list. At the 1/60 s capture rate, 40 snapshots cover about .67 s.
            var snapshot = snapshots[0]; snapshots.RemoveAt(0);
            // The oldest snapshot is only reused if nothing still refers to it; a pose held as
            // last drawing, release, resting or a queued shot gets a fresh allocation instead.
            if (snapshot == lastDrawing || snapshot == releasePose || snapshot == resting) return CreateSnapshot();
            foreach (var queued in queuedDraws) if (snapshot == queued.Pose) return CreateSnapshot();
            // Reused arrays are zeroed, because Capture skips block parameters and may leave layer
            // states unset.
            Array.Clear(snapshot.Floats, 0, snapshot.Floats.Length); Array.Clear(snapshot.Ints, 0, snapshot.Ints.Length);
            Array.Clear(snapshot.Bools, 0, snapshot.Bools.Length); Array.Clear(snapshot.States, 0, snapshot.States.Length);
            Array.Clear(snapshot.DrawStates, 0, snapshot.DrawStates.Length); Array.Clear(snapshot.Weights, 0, snapshot.Weights.Length);
            Array.Clear(snapshot.Positions, 0, snapshot.Positions.Length); Array.Clear(snapshot.Rotations, 0, snapshot.Rotations.Length); Array.Clear(snapshot.Scales, 0, snapshot.Scales.Length);
            return snapshot;
        }

        private void Capture()
        {
            RefreshBowSources();
            bool blocking = SourceBlocking();
            var frame = AcquireSnapshot();
            frame.Time = clock;
            // Blocking cancels drawing for this frame, so a blocked draw never starts a new cycle
            // or becomes a pose.
            frame.Drawing = !blocking && hasDraw && sourceAnimator.GetBool(drawHash);
            frame.Aim = owner.GetLookDir();
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                // Block parameters are never recorded and stay zero.
                if (blockParameters[i]) continue;
                if (parameter.type == AnimatorControllerParameterType.Float) frame.Floats[i] = sourceAnimator.GetFloat(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Int) frame.Ints[i] = sourceAnimator.GetInteger(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Bool) frame.Bools[i] = sourceAnimator.GetBool(parameter.nameHash);
            }
            for (int i = 0; i < animator.layerCount; i++)
            {
                AnimatorStateInfo state = sourceAnimator.GetCurrentAnimatorStateInfo(i);
                bool invalidState = BowState(state) || BowClips(i, false);
                bool next = sourceAnimator.IsInTransition(i);
                AnimatorStateInfo nextState = next ? sourceAnimator.GetNextAnimatorStateInfo(i) : default;
                bool invalidNext = next && (BowState(nextState) || BowClips(i, true));
                bool activeDraw = state.IsName(drawStateName) || state.IsName("bow_draw") || BowClips(i, false, true);
                bool nextDraw = next && (nextState.IsName(drawStateName) || nextState.IsName("bow_draw") || BowClips(i, true, true));
                // Priority per layer: a draw state the player is moving into, the current draw
                // state, a bow state it is moving into, then the current bow state. While
                // blocking, or for layers with none of these, the state keeps a zero hash, and
                // Apply skips such layers.
                if (!blocking && frame.Drawing && nextDraw) { frame.States[i] = nextState; frame.DrawStates[i] = true; }
                else if (!blocking && frame.Drawing && activeDraw) { frame.States[i] = state; frame.DrawStates[i] = true; }
                else if (!blocking && invalidNext) frame.States[i] = nextState;
                else if (!blocking && invalidState) frame.States[i] = state;
                frame.Weights[i] = sourceAnimator.GetLayerWeight(i);
                // Without a fire trigger, the player's release state, current or next, is stored
                // for Apply to play directly; states with a zero hash are ignored.
                if (!hasFireTrigger && !blocking && !frame.Drawing)
                {
                    bool nextRelease = next && ReleaseClips(i, true);
                    if (nextRelease || ReleaseClips(i, false))
                    {
                        var releaseState = nextRelease ? nextState : state;
                        if (releaseState.fullPathHash != 0)
                        {
                            releaseStateHash = releaseState.fullPathHash;
                            releaseStateLayer = i;
                            releaseStateWeight = frame.Weights[i];
                        }
                    }
                }
            }
            for (int i = 0; i < bowBones.Count; i++)
            {
                var source = bowBones[i].Key;
                // Falls back to the copy's own transform when the source bone is gone, so the copy
                // holds its pose.
                if (source == null) source = bowBones[i].Value;
                if (source == null) continue;
                frame.Positions[i] = source.localPosition;
                frame.Rotations[i] = source.localRotation;
                frame.Scales[i] = source.localScale;
            }
            // A new cycle begins only on the frame the player switches from not drawing to
            // drawing.
            if (frame.Drawing && !sourceDrawing) sourceCycle++;
            sourceDrawing = frame.Drawing;
            frame.Cycle = sourceCycle;
            if (frame.Drawing) lastDrawing = frame;
            snapshots.Add(frame); lastCapture = clock;
        }

        private void Apply(Snapshot frame, Vector3 velocity, float dt, bool allowDraw = true)
        {
            float now = UnityEngine.Time.time;
            var queued = queuedDraws.Count > 0 ? queuedDraws[0] : null;
            bool releasing = bowCycle.Releasing(now);
            // Drawing needs draw permission, no release, a due head shot and the bow cycle's
            // consent for that cycle.
            bool drawing = allowDraw && !releasing && queued != null && now >= queued.Due && bowCycle.WantsDraw(queued.Cycle, now);
            // The pose is the queued pose while drawing, the fired pose while releasing, and
            // resting otherwise; aim follows the same order.
            var control = releasing && releasePose != null ? releasePose : resting;
            var pose = drawing ? queued.Pose : control;
            IsAiming = drawing || releasing;
            AimDirection = releasing ? releaseAim : drawing ? queued.Aim : control.Aim;
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i]; bool blocking = blockParameters[i];
                if (p.type == AnimatorControllerParameterType.Float)
                {
                    // Floats: weapon values from Build, movement speeds from velocity, drawpercent
                    // from the bow cycle, draw-named floats from the pose while drawing, and zero
                    // for the rest.
                    float value = equipmentParameters[i] ? weaponFloats[i]
                        : p.name == "forward_speed" ? velocity.z
                        : p.name == "sideway_speed" ? velocity.x
                        : p.nameHash == DrawPercentHash ? (drawing ? bowCycle.DrawProgress : 0f)
                        : !blocking && drawParameters[i] && drawing ? pose.Floats[i] : 0f;
                    // Only the two speed floats are damped, with a .12 s damp time, so movement
                    // blends smoothly.
                    if (p.name == "forward_speed" || p.name == "sideway_speed") animator.SetFloat(p.nameHash, value, .12f, dt);
                    else animator.SetFloat(p.nameHash, value);
                }
                else if (p.type == AnimatorControllerParameterType.Int) animator.SetInteger(p.nameHash, !blocking && equipmentParameters[i] ? weaponValues[i] : 0);
                else if (p.type == AnimatorControllerParameterType.Bool) animator.SetBool(p.nameHash, !blocking && (p.name == "onGround" || (p.nameHash == drawHash && drawing)));
                else if (p.type == AnimatorControllerParameterType.Trigger) animator.ResetTrigger(p.nameHash);
            }
            // Every trigger was just reset, so the fire trigger is set at most once per Fired
            // call.
            if (firePending) { if (hasFireTrigger) animator.SetTrigger(fireHash); firePending = false; }
            // The release is played back faster than its recorded speed.
            animator.Update(Mathf.Max(0f, dt) * (releasing ? ReleasePlaybackRate : 1f));
            bool resolved = false;
            // Forces every layer with a recorded draw state that the copy also has to that state,
            // at a normalized time equal to draw progress capped at .95. Example: progress .5
            // gives .5, and progress 1 gives .95.
            if (drawing && pose.Drawing)
            {
                for (int i = 0; i < animator.layerCount; i++)
                {
                    var state = pose.States[i];
                    if (!pose.DrawStates[i] || state.fullPathHash == 0 || !animator.HasState(i, state.fullPathHash)) continue;
                    resolved = true; animator.SetLayerWeight(i, Mathf.Max(pose.Weights[i], animator.GetLayerWeight(i)));
                    animator.Play(state.fullPathHash, i, Mathf.Min(.95f, bowCycle.DrawProgress));
                }
            }
            else for (int i = 0; i < animator.layerCount; i++)
            {
                // Outside a draw, layer 0 stays at full weight, other layers hold their weight
                // during a release, and otherwise fade toward zero at 5 per second, reaching zero
                // from full in .2 s.
                float target = i == 0 ? 1f : releasing ? animator.GetLayerWeight(i) : Mathf.MoveTowards(animator.GetLayerWeight(i), 0f, dt * 5f);
                animator.SetLayerWeight(i, target);
            }
            if (releasing && !hasFireTrigger && releaseStateLayer >= 0 && animator.HasState(releaseStateLayer, releaseStateHash))
            {
                animator.SetLayerWeight(releaseStateLayer, Mathf.Max(releaseStateWeight, animator.GetLayerWeight(releaseStateLayer)));
                // Plays the release by elapsed share of its duration, capped at .99. Example: .3 s
                // into a .593 s release gives about .506.
                animator.Play(releaseStateHash, releaseStateLayer,
                    Mathf.Min(.99f, (now - releaseStartedAt) / Mathf.Max(HelOathGhostBowCycle.MinimumRelease, ReleaseDuration)));
                resolved = true;
            }
            // An Update of zero applies the forced Play calls within this same frame.
            if (resolved) animator.Update(0f);
            // Draw progress advances after the pose is applied, so this frame shows the progress
            // from before this step.
            if (drawing) bowCycle.Draw(queued.Cycle, now, dt);
            for (int i = 0; i < bowBones.Count; i++)
            {
                var target = bowBones[i].Value; if (target == null) continue;
                // Bow bones take the chosen pose: the queued pose while drawing, the fired pose
                // while releasing, and resting otherwise.
                target.localPosition = pose.Positions[i]; target.localRotation = pose.Rotations[i]; target.localScale = pose.Scales[i];
            }
        }

        /// <summary>
        /// A scheduled shot: its cycle number, the time its draw may start, its drawing pose, and
        /// its aim.
        /// </summary>
        private sealed class QueuedDraw
        {
            internal int Cycle;
            internal float Due;
            internal Snapshot Pose;
            internal Vector3 Aim;
        }

        /// <summary>
        /// A recorded frame. Float, int and bool arrays use parameter indices; state, draw flag and
        /// weight arrays use layer indices; transform arrays use bowBones indices.
        /// </summary>
        private sealed class Snapshot
        {
            internal float Time;
            internal bool Drawing;
            internal int Cycle;
            internal bool[] DrawStates;
            internal Vector3 Aim;
            internal float[] Floats;
            internal float[] Weights;
            internal int[] Ints;
            internal bool[] Bools;
            internal AnimatorStateInfo[] States;
            internal Vector3[] Positions;
            internal Vector3[] Scales;
            internal Quaternion[] Rotations;
        }
    }
}
