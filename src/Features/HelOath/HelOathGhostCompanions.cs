/*
 * Keeps a formation of ghost bodies around one player, queues their shots and plays them out, and
 * carries out the soul swap that uses up one body. Bodies sit in slots indexed by formation
 * position. A body that is replaced, released or swapped away moves to a capped retiring list,
 * where it keeps ticking until it finishes. Local shots enter one queue through Schedule and
 * remote shots enter another through RemoteShot. LateUpdate drains both queues once each body
 * reports its shot fired, smooths the owner's horizontal motion into the formation heading, ticks
 * every body, and destroys the component when nothing is alive and no visible formation is wanted.
 * SetCount supplies the owner and slot count that the other methods read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostCompanions : MonoBehaviour
    {
        /// <summary>
        /// Release grace in seconds for bodies belonging to a player other than the local one, and
        /// for remote special shots; local releases use 0.
        /// </summary>
        private const float RemoteReleaseGrace = 0.9f;
        /// <summary>
        /// Entries below count form the formation; a slot can still hold a Retiring body, and slots
        /// at or past count hold bodies being released in place.
        /// </summary>
        private readonly HelOathGhostVisual[] ghosts = new HelOathGhostVisual[HelOathGhostRules.Limit];
        /// <summary>
        /// Bodies taken out of their slot that still tick until Tick reports them finished;
        /// RetireSlot and ConsumeSwapBody keep at most six by disposing the oldest.
        /// </summary>
        private readonly List<HelOathGhostVisual> retiring = new List<HelOathGhostVisual>();
        private readonly List<PendingShot> pending = new List<PendingShot>();
        private readonly List<RemotePending> remotePending = new List<RemotePending>();
        private Player owner;
        /// <summary>
        /// Number of formation slots wanted; the special strike in Schedule and an invalid, dead or
        /// teleporting owner in LateUpdate drop it to 0.
        /// </summary>
        private int count;
        private bool visible;
        private Vector3 previousOwnerPosition;
        private Vector3 ownerVelocity;
        /// <summary>
        /// Shared by all slots, so one failed creation delays creation in every slot.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// Formation heading, which turns toward the smoothed owner velocity in LateUpdate.
        /// </summary>
        private Quaternion formationRotation;
        private Character nearestThreat;
        private float nextThreatScan;
        private bool initialized;

        internal bool HasThreat => nearestThreat != null && !nearestThreat.IsDead();
        internal Vector3 ThreatPosition => HasThreat ? nearestThreat.GetCenterPoint() : Vector3.zero;

        /// <summary>
        /// Rescans at most every 0.35 seconds and clears the old threat first, so an empty or
        /// hidden formation reports no threat.
        /// </summary>
        private void UpdateThreat(Player player)
        {
            if (Time.time < nextThreatScan) return;
            nextThreatScan = Time.time + 0.35f;
            nearestThreat = null;
            if (count <= 0 || !visible) return;
            // 484 is 22 squared, so only enemies within 22 m horizontally and 7 m vertically
            // qualify; best then shrinks to the closest squared distance found so far.
            float best = 484f;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate.IsDead() || candidate.IsPlayer()) continue;
                Vector3 delta = candidate.transform.position - player.transform.position;
                if (Mathf.Abs(delta.y) > 7f) continue;
                delta.y = 0f;
                // The distance test runs before IsEnemy, so the faction check runs only for
                // candidates that would beat the current best.
                if (delta.sqrMagnitude >= best || !BaseAI.IsEnemy(player, candidate)) continue;
                best = delta.sqrMagnitude;
                nearestThreat = candidate;
            }
        }

        /// <summary>
        /// Only for the local owner; returns the first of slots 0 to 2 below count whose body
        /// offers a swap landing, with its token so later calls can confirm it is still the same
        /// body.
        /// </summary>
        internal bool TrySelectSwap(out int selected, out string token, out Vector3 landing)
        {
            selected = -1;
            token = null;
            landing = Vector3.zero;
            if (owner == null || owner != Player.m_localPlayer || !visible || !HelOathGhostPreview.Eligible(owner)) return false;
            foreach (int slot in new[] { 0, 1, 2 })
            {
                if (slot >= count) continue;
                HelOathGhostVisual ghost = ghosts[slot];
                if (ghost == null || !ghost.TrySwapLanding(out Vector3 candidateLanding)) continue;
                selected = slot;
                token = ghost.Token;
                landing = candidateLanding;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Plays nothing if the slot has since been refilled with another token or its body is
        /// already retiring.
        /// </summary>
        internal void BeginSwapAura(int selected, string token)
        {
            if (selected < 0 || selected >= ghosts.Length) return;
            HelOathGhostVisual ghost = ghosts[selected];
            if (ghost != null && ghost.Token == token && !ghost.Retiring)
                HelOathSoulSwapEffects.PlayGhostAura(ghost);
        }

        /// <summary>
        /// Rechecks owner, eligibility and token, because the slot may have been compacted or
        /// refilled since TrySelectSwap chose it.
        /// </summary>
        internal bool TryResolveSwap(int selected, string token, out Vector3 landing)
        {
            landing = Vector3.zero;
            if (owner != Player.m_localPlayer || !visible || !HelOathGhostPreview.Eligible(owner)) return false;
            if (selected < 0 || selected >= count) return false;
            HelOathGhostVisual ghost = ghosts[selected];
            return ghost != null && ghost.Token == token && ghost.TrySwapLanding(out landing);
        }

        /// <summary>
        /// Re-basing the previous position and zeroing velocity makes the next LateUpdate measure
        /// motion only from here, and nextThreatScan = 0 forces a fresh threat scan on that frame.
        /// </summary>
        internal void CompleteSwap(int selected, string token, bool auraAlreadyStarted = false)
        {
            ConsumeSwapBody(selected, token, auraAlreadyStarted);
            previousOwnerPosition = owner.transform.position;
            ownerVelocity = Vector3.zero;
            nextThreatScan = 0f;
        }

        /// <summary>
        /// Same steps as CompleteSwap.
        /// </summary>
        internal void RemoteSwap(int selected, string token, bool auraAlreadyStarted = false)
        {
            ConsumeSwapBody(selected, token, auraAlreadyStarted);
            previousOwnerPosition = owner.transform.position;
            ownerVelocity = Vector3.zero;
            nextThreatScan = 0f;
        }

        /// <summary>
        /// Dissolves the swapped body and closes the gap it leaves. An empty token or an
        /// out-of-range slot does nothing.
        /// </summary>
        private void ConsumeSwapBody(int selected, string token, bool auraAlreadyStarted)
        {
            if (selected < 0 || selected >= ghosts.Length || string.IsNullOrEmpty(token)) return;
            HelOathGhostVisual ghost = ghosts[selected];
            // A body that already reached its soul-dissolve is Retiring, not a
            // bodiless placeholder. Treat it as the same dissolve rather than
            // falling through and fading it a second time.
            if (ghost != null && ghost.Token == token && ghost.Retiring)
            {
                ghost.DissolveForSwap();
                return;
            }
            // The slot no longer holds this token, so only a matching retiring shell is dissolved
            // and count stays as it is.
            if (ghost == null || ghost.Token != token)
            {
                foreach (HelOathGhostVisual old in retiring) if (old.Token == token) old.DissolveForSwap();
                return;
            }
            if (!auraAlreadyStarted) HelOathSoulSwapEffects.PlayGhostAura(ghost);
            // Both queues are searched backwards so removals don't skip entries; each removed shot
            // is also cancelled on the body.
            for (int i = pending.Count - 1; i >= 0; i--)
                if (pending[i].Ghost == ghost) DropShot(i);
            for (int i = remotePending.Count - 1; i >= 0; i--)
                if (remotePending[i].Ghost == ghost) { ghost.CancelShot(remotePending[i].Cycle); remotePending.RemoveAt(i); }
            // Keep the old body around for its dissolve, while the formation
            // fills the vacated point with the next soul.
            ghost.DissolveForSwap();
            // Disposing the oldest shell also drops its queued local shots without cancelling them
            // on the body.
            if (retiring.Count >= 6)
            {
                HelOathGhostVisual oldest = retiring[0];
                pending.RemoveAll(p => p.Ghost == oldest);
                oldest.Dispose();
                retiring.RemoveAt(0);
            }
            retiring.Add(ghost);
             // The last active slot moves into the vacated one. With count 3 and slot 0 swapped,
             // the body in slot 2 moves to 0, slot 2 is cleared and count becomes 2. When the
             // swapped slot is the last one, it is simply cleared.
             int last = Mathf.Clamp(count - 1, 0, ghosts.Length - 1);
             if (selected != last)
             {
                 HelOathGhostVisual moved = ghosts[last];
                 ghosts[selected] = moved;
                 if (moved != null && !moved.Retiring)
                 {
                     moved.ReassignSlot(selected);
                     // Queued shots follow the moved body, so their bolts launch with its new slot
                     // index.
                     foreach (PendingShot shot in pending) if (shot.Ghost == moved) shot.Index = selected;
                 }
             }
             else ghosts[selected] = null;
             ghosts[last] = null;
            count = Mathf.Max(0, count - 1);
        }

        /// <summary>
        /// Spacing checks see slot bodies first and then retiring ones, so a dissolving body that
        /// still reserves space keeps others away.
        /// </summary>
        private int PeerCount => ghosts.Length + retiring.Count;

        private HelOathGhostVisual Peer(int i)
        {
            return i < ghosts.Length ? ghosts[i] : retiring[i - ghosts.Length];
        }

        /// <summary>
        /// Fails when point is within clearance horizontally of any space-reserving peer at a
        /// similar height; with reservations, the peers' reserved targets also block.
        /// </summary>
        internal bool HasRoom(HelOathGhostVisual self, Vector3 point, bool reservations, float clearance = HelOathGhostSpacing.Preferred)
        {
            for (int i = 0; i < PeerCount; i++)
            {
                HelOathGhostVisual peer = Peer(i);
                if (peer == null || peer == self || !peer.ReservesSpace) continue;
                Vector3 body = point - peer.Position;
                if (Mathf.Abs(body.y) < HelOathGhostSpacing.HeightTolerance &&
                    body.x * body.x + body.z * body.z < clearance * clearance) return false;
                if (!reservations || !peer.HasReservedTarget) continue;
                Vector3 reservation = point - peer.ReservedTarget;
                if (Mathf.Abs(reservation.y) < HelOathGhostSpacing.HeightTolerance &&
                    reservation.x * reservation.x + reservation.z * reservation.z < clearance * clearance) return false;
            }
            return true;
        }

        /// <summary>
        /// Peers whose height differs from both ends of the step by the tolerance or more are
        /// ignored; the rest go to HelOathGhostSpacing.CanMove on the horizontal plane.
        /// </summary>
        internal bool CanStep(HelOathGhostVisual self, Vector3 from, Vector3 to)
        {
            for (int i = 0; i < PeerCount; i++)
            {
                HelOathGhostVisual peer = Peer(i);
                if (peer == null || peer == self || !peer.ReservesSpace) continue;
                Vector3 other = peer.Position;
                if (Mathf.Min(Mathf.Abs(from.y - other.y), Mathf.Abs(to.y - other.y)) >= HelOathGhostSpacing.HeightTolerance) continue;
                if (!HelOathGhostSpacing.CanMove(from.x, from.z, to.x, to.z, other.x, other.z)) return false;
            }
            return true;
        }

        /// <summary>
        /// Sums horizontal pushes away from close peers. Each peer closer than 2.58 m pushes with
        /// strength 3 minus the distance, for example 2 at 1 m and 0.42 at the cutoff.
        /// </summary>
        internal Vector3 Separation(HelOathGhostVisual self)
        {
            Vector3 force = Vector3.zero;
            for (int i = 0; i < PeerCount; i++)
            {
                HelOathGhostVisual peer = Peer(i);
                if (peer == null || peer == self || !peer.ReservesSpace) continue;
                Vector3 delta = self.Position - peer.Position;
                if (Mathf.Abs(delta.y) >= HelOathGhostSpacing.HeightTolerance) continue;
                delta.y = 0f;
                float distance = delta.magnitude;
                if (distance >= 2.58f) continue;
                // Overlapping bodies have no direction apart, so each takes a fixed heading of its
                // slot index times 120 degrees.
                if (distance < 0.001f) delta = Quaternion.Euler(0f, self.Index * 120f, 0f) * Vector3.forward;
                force += delta.normalized * (3f - distance);
            }
            return force;
        }

        /// <summary>
        /// Only the local queue; remote entries stay queued.
        /// </summary>
        internal void CancelShots()
        {
            foreach (PendingShot shot in pending) shot.Ghost.CancelShot(shot.Cycle);
            pending.Clear();
        }

        internal void InterruptForUltimate()
        {
            CancelShots();
            foreach (HelOathGhostVisual ghost in ghosts) ghost?.InterruptForUltimate();
            foreach (HelOathGhostVisual ghost in retiring) ghost.InterruptForUltimate();
        }

        private void DropShot(int index)
        {
            pending[index].Ghost.CancelShot(pending[index].Cycle);
            pending.RemoveAt(index);
        }

        /// <summary>
        /// Bodies stay in their slots, retiring with no grace; the remote queue is left alone.
        /// </summary>
        internal void ReleaseAll()
        {
            CancelShots();
            count = 0;
            foreach (HelOathGhostVisual ghost in ghosts) ghost?.Retire(0f);
        }

        /// <summary>
        /// A special shot first looks for a retiring shell with the same slot and token, then the
        /// slot itself, then any slot with the token. An ordinary shot never binds to a Retiring
        /// body.
        /// </summary>
        internal bool RemoteShot(int index, string token, bool special, Vector3 direction, Action showArrow)
        {
            if (index < 0 || index >= ghosts.Length || string.IsNullOrEmpty(token)) return false;
            HelOathGhostVisual ghost = null;
            // Swap resolution may enqueue its final shot while the old body is
            // already retiring. Match that delayed shot to its own shell before
            // considering a newer body in the same slot.
            foreach (HelOathGhostVisual old in retiring)
                if (old.Index == index && old.Token == token && special) { ghost = old; break; }
            if (ghost == null)
            {
                HelOathGhostVisual current = ghosts[index];
                if (current != null && current.Token == token && (special || !current.Retiring)) ghost = current;
            }
            if (ghost == null)
                foreach (HelOathGhostVisual current in ghosts)
                    if (current != null && current.Token == token && (special || !current.Retiring)) { ghost = current; break; }
            if (ghost == null || !ghost.CanKeepShot) return false;
            // A special shot replaces any remote shots still queued on that body, then retires it
            // and holds its last shot for the release grace.
            if (special)
            {
                for (int i = remotePending.Count - 1; i >= 0; i--)
                    if (remotePending[i].Ghost == ghost) { ghost.CancelShot(remotePending[i].Cycle); remotePending.RemoveAt(i); }
                ghost.InterruptForUltimate();
                ghost.Retire(RemoteReleaseGrace);
                ghost.HoldFinalShot(RemoteReleaseGrace);
            }
            // With no shot queued, the body aims at a point 100 m along the direction; the shot is
            // queued to fire at once.
            if (!ghost.HasQueuedShots) ghost.PrepareShot(ghost.ShotOrigin + direction * 100f);
            int cycle = ghost.QueueShot(Time.time, direction);
            remotePending.Add(new RemotePending
            {
                Ghost = ghost,
                Cycle = cycle,
                Direction = direction,
                Special = special,
                ShowArrow = showArrow,
                // Ordinary shots have no deadline; special shots expire.
                Expires = special ? Time.time + 2.5f : float.PositiveInfinity
            });
            return true;
        }

        /// <summary>
        /// Fills slots 0 to desired minus 1, creating bodies as needed, and queues one shot per
        /// body. A special shot recalls and retires every body, then sets count to 0 so no
        /// formation slot stays active.
        /// </summary>
        internal void Schedule(HelOathGhostShot shot, int desired)
        {
            for (int i = 0; i < desired; i++)
            {
                EnsureGhost(i);
                if (ghosts[i] == null) continue;
                if (shot.Special) ghosts[i].FinishRecall(owner, formationRotation, true);
                if (!ghosts[i].HasQueuedShots) ghosts[i].PrepareShot(shot.AimPoint);
                // The full triple retires together when its projectile is released.
                if (shot.Special) ghosts[i].Retire(0f);
                // Each body's own reaction delay spreads the shots in time; ordinary shots never
                // expire and special ones allow 3 seconds past their fire time.
                float at = Time.time + ghosts[i].ReactionDelay;
                int cycle = ghosts[i].QueueShot(at, shot.AimPoint - ghosts[i].ShotOrigin);
                pending.Add(new PendingShot
                    {
                        Ghost = ghosts[i],
                        Shot = shot,
                        Cycle = cycle,
                        At = at,
                        Expires = shot.Special ? at + 3f : float.PositiveInfinity,
                        Index = i
                    });
            }
            if (shot.Special) count = 0;
        }

        /// <summary>
        /// A body whose token no longer matches is released to the retiring list; a matching live
        /// body is shown again; an empty slot gets a new body once the retry wait has passed.
        /// </summary>
        private void EnsureGhost(int i)
        {
            string token = HelOathGhostPreview.BodyToken(owner, i);
            // A retiring body with the current token stays in its slot so its final shot can
            // finish.
            if (ghosts[i] != null && ghosts[i].Retiring && ghosts[i].Token == token) return;
            if (ghosts[i] != null && (ghosts[i].Retiring || ghosts[i].Token != token))
                RetireSlot(i, owner == Player.m_localPlayer ? 0f : RemoteReleaseGrace);
            if (ghosts[i] != null) { ghosts[i].Reappear(); return; }
            if (string.IsNullOrEmpty(token) || Time.time < retryAt) return;
            try
            {
                ghosts[i] = HelOathGhostVisual.Create(owner, i, formationRotation, token, this);
                // Null from Create waits 0.5 seconds before the next try; an exception logs and
                // waits 10 seconds.
                if (ghosts[i] == null) retryAt = Time.time + 0.5f;
            }
            catch (Exception ex)
            {
                HelOathGhostPreview.LogRenderFailure(ex);
                retryAt = Time.time + 10f;
            }
        }

        /// <summary>
        /// Moves the slot's body to the retiring list under the same six-entry cap as
        /// ConsumeSwapBody.
        /// </summary>
        private void RetireSlot(int slot, float grace)
        {
            HelOathGhostVisual old = ghosts[slot];
            if (old == null) return;
            old.Retire(grace);
            if (retiring.Count >= 6)
            {
                HelOathGhostVisual oldest = retiring[0];
                pending.RemoveAll(p => p.Ghost == oldest);
                oldest.Dispose();
                retiring.RemoveAt(0);
            }
            retiring.Add(old);
            ghosts[slot] = null;
        }

        /// <summary>
        /// For a remote owner, bodies are reordered first so each token returns to its own slot. A
        /// later slot holding a live body with that token moves into slot i, and whatever was in
        /// slot i retires.
        /// </summary>
        internal void SetCount(Player player, int desired, bool show)
        {
            owner = player;
            if (player != Player.m_localPlayer)
                for (int i = 0; i < desired; i++)
                {
                    string token = HelOathGhostPreview.BodyToken(player, i);
                    if (string.IsNullOrEmpty(token)) continue;
                    if (ghosts[i] != null && ghosts[i].Token == token) continue;
                    for (int from = i + 1; from < ghosts.Length; from++)
                    {
                        HelOathGhostVisual current = ghosts[from];
                        if (current == null || current.Retiring || current.Token != token) continue;
                        if (ghosts[i] != null) RetireSlot(i, RemoteReleaseGrace);
                        ghosts[i] = current;
                        ghosts[from] = null;
                        current.ReassignSlot(i);
                        break;
                    }
                }
            // Slots past desired retire in place and are cleared once Tick reports them finished.
            for (int i = desired; i < ghosts.Length; i++) ghosts[i]?.Retire(player == Player.m_localPlayer ? 0f : RemoteReleaseGrace);
            count = desired;
            visible = show;
            // On the first call the heading and previous position come from the player, so the
            // first frame measures no jump.
            if (!initialized)
            {
                formationRotation = player.transform.rotation;
                previousOwnerPosition = player.transform.position;
                initialized = true;
            }
        }

        /// <summary>
        /// Per frame it validates the owner, smooths velocity and heading, scans for a threat,
        /// drains both shot queues, then ticks slots and retiring bodies.
        /// </summary>
        private void LateUpdate()
        {
            if (owner == null) { Destroy(this); return; }
            ZNetView view = HelOathNetwork.View(owner);
            if (view == null || !view.IsValid() || owner.IsDead() || owner.IsTeleporting()) count = 0;
            // The clamp stops a long frame from turning the smoothing fully in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            Vector3 motion = owner.transform.position - previousOwnerPosition;
            previousOwnerPosition = owner.transform.position;
            motion.y = 0f;
            // Speed uses the raw frame time and is capped at 16 m/s. At dt 1/60 the blend factor 1
            // - e^(-1/6) is about 0.15, so velocity moves about 15 percent toward the measurement
            // each frame.
            Vector3 measured = Time.deltaTime > 0.0001f ? motion / Time.deltaTime : Vector3.zero;
            ownerVelocity = Vector3.Lerp(ownerVelocity, Vector3.ClampMagnitude(measured, 16f), 1f - Mathf.Exp(-10f * dt));
            // 0.36 is 0.6 squared; below 0.6 m/s the formation keeps its heading.
            if (ownerVelocity.sqrMagnitude > 0.36f)
                formationRotation = Quaternion.Slerp(formationRotation, Quaternion.LookRotation(ownerVelocity), 1f - Mathf.Exp(-3f * dt));
            UpdateThreat(owner);
            // The index advances only when an entry stays, because removed entries shift the rest
            // down.
            for (int i = 0; i < pending.Count;)
            {
                PendingShot shot = pending[i];
                // A shot is dropped when the owner is no longer eligible or has switched weapons
                // since it was scheduled.
                if (!HelOathGhostPreview.Eligible(owner) || shot.Shot.Weapon != owner.GetCurrentWeapon())
                {
                    DropShot(i);
                    continue;
                }
                // A special shot whose body is still recalling waits until the recall ends or its
                // expiry passes.
                if (shot.Shot.Special && shot.Ghost.Recalling && Time.time < shot.Expires)
                {
                    shot.Ghost.FinishRecall(owner, formationRotation, true);
                    if (shot.Ghost.Recalling) { i++; continue; }
                }
                if (!shot.Ghost.CanKeepShot) { DropShot(i); continue; }
                if (Time.time < shot.At) { i++; continue; }
                if (shot.Shot.Special && Time.time > shot.Expires) { DropShot(i); continue; }
                // The massed strike fires regardless of level; ordinary bodies
                // above or below the owner fire only on their level.
                if (!shot.Shot.Special && !shot.Ghost.OnOwnerLevel(owner.transform.position)) { i++; continue; }
                Vector3 origin = shot.Ghost.ShotOrigin;
                // Fired returns false until the body's animation releases this cycle, so the shot
                // waits.
                if (!shot.Ghost.Fired(shot.Shot.AimPoint - origin, shot.Cycle)) { i++; continue; }
                pending.RemoveAt(i);
                // After a shot is released, the body aims at its next queued shot, if any.
                for (int j = i; j < pending.Count; j++)
                    if (pending[j].Ghost == shot.Ghost)
                    {
                        shot.Ghost.PrepareShot(pending[j].Shot.AimPoint);
                        break;
                    }
                HelOathGhostBolt.Launch(owner, shot.Ghost.ShotOrigin, shot.Shot, shot.Index, shot.Ghost.Token);
            }
            for (int i = 0; i < remotePending.Count;)
            {
                RemotePending shot = remotePending[i];
                // Remote entries drop when the body can't keep a shot or a special entry has
                // expired; ordinary entries have no deadline.
                if (!shot.Ghost.CanKeepShot || Time.time > shot.Expires) { shot.Ghost.CancelShot(shot.Cycle); remotePending.RemoveAt(i); continue; }
                if (!shot.Special && !shot.Ghost.OnOwnerLevel(owner.transform.position)) { i++; continue; }
                if (!shot.Ghost.Fired(shot.Direction, shot.Cycle)) { i++; continue; }
                remotePending.RemoveAt(i);
                for (int j = i; j < remotePending.Count; j++)
                    if (remotePending[j].Ghost == shot.Ghost)
                    {
                        shot.Ghost.PrepareShot(shot.Ghost.ShotOrigin + remotePending[j].Direction * 100f);
                        break;
                    }
                // A remote release runs the caller's arrow callback instead of launching a bolt.
                shot.ShowArrow();
            }
            bool alive = false;
            for (int i = 0; i < ghosts.Length; i++)
            {
                if (i < count && visible) EnsureGhost(i);
                if (ghosts[i] == null) continue;
                // A body keeps reacting while it is in the visible formation or still has a shot
                // queued in either list.
                var reacting = (i < count && visible) || pending.Exists(p => p.Ghost == ghosts[i]) || remotePending.Exists(p => p.Ghost == ghosts[i]);
                var ghost = ghosts[i];
                // The fourth argument marks slots at or past count as being released; false from
                // Tick means finished, so the body is disposed.
                if (!ghost.Tick(owner, formationRotation, reacting, i >= count, ownerVelocity, dt))
                {
                    ghosts[i].Dispose();
                    ghosts[i] = null;
                }
                else alive = true;
            }
            // Iterated backwards so RemoveAt is safe.
            for (int i = retiring.Count - 1; i >= 0; i--)
            {
                HelOathGhostVisual ghost = retiring[i];
                if (!ghost.Tick(owner, formationRotation, pending.Exists(p => p.Ghost == ghost) || remotePending.Exists(p => p.Ghost == ghost), true, ownerVelocity, dt))
                {
                    ghost.Dispose();
                    retiring.RemoveAt(i);
                }
                else alive = true;
            }
            // A companion still ticking keeps this component alive
            // until its shot resolves or becomes stale.
            if (!alive && (count == 0 || !visible)) Destroy(this);
        }

        /// <summary>
        /// Remote entries are dropped without CancelShot, since every body is disposed right after.
        /// </summary>
        private void ClearVisuals()
        {
            CancelShots();
            remotePending.Clear();
            foreach (HelOathGhostVisual ghost in retiring) ghost.Dispose();
            retiring.Clear();
            for (int i = 0; i < ghosts.Length; i++)
            {
                ghosts[i]?.Dispose();
                ghosts[i] = null;
            }
        }

        private void OnDisable()
        {
            ClearVisuals();
        }

        private void OnDestroy()
        {
            ClearVisuals();
        }

        /// <summary>
        /// One queued local shot. Index is the slot passed to the bolt launch and is updated when
        /// compaction moves the body, and Cycle names the queued shot inside the body.
        /// </summary>
        private sealed class PendingShot
        {
            internal HelOathGhostVisual Ghost;
            internal HelOathGhostShot Shot;
            /// <summary>
            /// Fire time: the scheduling time plus the body's reaction delay.
            /// </summary>
            internal float At;
            internal float Expires;
            internal int Index;
            internal int Cycle;
        }

        private sealed class RemotePending
        {
            internal HelOathGhostVisual Ghost;
            internal int Cycle;
            internal Vector3 Direction;
            internal bool Special;
            internal Action ShowArrow;
            internal float Expires;
        }
    }
}
