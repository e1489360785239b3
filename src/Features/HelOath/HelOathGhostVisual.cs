/*
 * Moves one companion ghost around its owner: a root GameObject whose position, facing, opacity
 * and shot timing are refreshed by Tick from the owner's position, velocity and a formation
 * rotation. Tick chooses between fading out, recalling by teleport, and normal movement. Target
 * picks the goal (guardian slot, escort offset, focused hold or random patrol), Move and Steer
 * walk toward it over probed ground, and the model and appearance objects receive animation and
 * fade values. Ground, body and route probes share one raycast buffer and layer mask, and
 * candidate spots are also checked against the shared companions object for spacing. Create builds
 * the ghost; Dispose ends Exists.
 */
using System;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostVisual : IDisposable
    {
        /// <summary>
        /// Layers treated as solid by every ground, body-capsule and route probe below.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain","piece","static_solid","Default","Default_small","vehicle");
        /// <summary>
        /// Yaw offsets in degrees tried around the guardian's base direction, in this order, each
        /// at the far ring and then the near ring.
        /// </summary>
        private static readonly float[] GuardianAngles = { 0, 45, -45, 90, -90, 135, -135, 180 };
        /// <summary>
        /// Distances from the owner's feet for same-floor recall spots; rings are tried in this
        /// order, so 1.8 m is the last resort.
        /// </summary>
        private static readonly float[] FloorRecallRadii = { 2.8f, 4.1f, 5.5f, 1.8f };
        private readonly HelOathGhostAppearance appearance = new HelOathGhostAppearance();
        private readonly HelOathGhostModel model = new HelOathGhostModel();
        private readonly HelOathGhostIntent intent = new HelOathGhostIntent();
        private readonly HelOathGhostDeparture departure = new HelOathGhostDeparture();
        /// <summary>
        /// groundHits is one shared buffer for every non-allocating raycast here; each query
        /// overwrites it, and hits beyond 32 are not returned.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[32]; private GameObject root; private HelOathGhostCompanions companions; private float nextPeerTarget; private float nextGuardianChoice; private Vector3 guardianGoal; private bool hasGuardianGoal, guardianPositioning, initialMaterializing; private int index; private float opacity, speed; private Vector3 destination, followOffset, focusDirection, combatAim, ownerVelocity; private float nextAimCheck, blockedSeconds, detourSide, detourUntil, nextSteer; private bool repositioning; private Vector3 lastSteerGoal, steering; private float nextRoam, nextRetarget; private bool hasDestination, resting, finalShotStarted, recalling, floorRecall; private float floorMismatchSeconds, nextFloorRecallSearch;
        /// <summary>
        /// Opacity rises from 0 to 1 over 1.25 s and falls from 1 to 0 over 2.4 s; MistLeadFraction
        /// and SpawnLift shape BodyFade and the model's rise during fade-in.
        /// </summary>
        private const float FadeInSeconds = 1.25f, MistLeadFraction = 0.22f, SpawnLift = .14f, FadeOutSeconds = 2.4f;
        private bool disposed; private bool IsGuardian => index==HelOathGhostMotion.GuardianIndex;
        internal bool Exists=>root!=null&&!disposed;
        /// <summary>
        /// HasReservedTarget is false while resting or retiring, so a parked ghost holds no
        /// destination.
        /// </summary>
        internal Vector3 Position=>root.transform.position; internal Vector3 ReservedTarget=>destination; internal bool HasReservedTarget=>hasDestination&&!resting&&!departure.Retiring;
        /// <summary>
        /// While recalling or fading, the ghost still takes up space until its opacity drops to .08
        /// or below.
        /// </summary>
        internal bool ReservesSpace=>Exists&&(!recalling||opacity>.08f)&&(!departure.Fading||opacity>.08f);
        internal bool Retiring=>departure.Retiring; internal int Index=>index; internal string Token { get; private set; }
        internal bool Recalling=>recalling;
        /// <summary>
        /// CanFire adds the not-recalling rule; CanKeepShot lets an aimed shot continue during a
        /// recall.
        /// </summary>
        internal bool CanFire=>Exists&&!recalling&&departure.CanFire;
        internal bool CanKeepShot=>Exists&&departure.CanFire;
        /// <summary>
        /// Same floor means a vertical gap no larger than VerticalFloorGap; false once disposed or
        /// without a root.
        /// </summary>
        internal bool OnOwnerLevel(Vector3 ownerPosition) { return Exists&&Mathf.Abs(Position.y-ownerPosition.y)<=HelOathGhostMotion.VerticalFloorGap; }
        internal float ReactionDelay=>model.ReactionDelay; internal bool HasQueuedShots=>model.HasQueuedShots;
        /// <summary>
        /// Bolts leave 1.35 m above the root and .35 m ahead along its facing.
        /// </summary>
        internal Vector3 ShotOrigin=>root.transform.position+Vector3.up*1.35f+root.transform.forward*.35f;
        internal bool TrySwapLanding(out Vector3 position) {
            position=Vector3.zero;
            // A landing spot is offered only for a fully settled ghost: not retiring or fading and
            // at least .9 opaque.
            if(!Exists||departure.Retiring||departure.Fading||opacity<.9f) return false;
            // The landing point sits .1 below the root.
            position=Position-Vector3.up*.1f; return true;
        }
        internal void RelocateForSwap(Vector3 playerOrigin) {
            // Drops the ghost onto the highest walkable surface under the player's origin, then
            // clears all motion, recall and guardian-goal state so the next Tick starts from rest.
            if(!Exists||departure.Retiring) return; if(TrySwapGroundBelow(playerOrigin,out float y)) root.transform.position=new Vector3(playerOrigin.x,y,playerOrigin.z); else root.transform.position=Position; destination=root.transform.position; resting=true; repositioning=false; speed=0; blockedSeconds=0; nextSteer=0; nextGuardianChoice=0; hasGuardianGoal=false; guardianPositioning=IsGuardian; recalling=false; floorRecall=false; floorMismatchSeconds=0; nextFloorRecallSearch=0;
        }
        /// <summary>
        /// Moving to another slot can change IsGuardian, so the guardian goal, positioning flag and
        /// retarget timer are reset to force a fresh choice.
        /// </summary>
        internal void ReassignSlot(int newIndex) {
            if(index==newIndex) return;
            index=newIndex; nextGuardianChoice=0; hasGuardianGoal=false; guardianPositioning=IsGuardian; nextRetarget=0; resting=false;
        }
        internal void PlaySoulSwapAura() { appearance.PlaySoulSwapAura(); }
        internal void Reappear() => departure.Reappear();
        /// <summary>
        /// Order matters: pending shots are interrupted first, Retire with zero grace then marks
        /// the final shot and detaches the model, and only then is the release hold dropped.
        /// </summary>
        internal void DissolveForSwap() { model.InterruptForUltimate(); Retire(0f); departure.ReleaseHoldForSwap(); }
        /// <summary>
        /// Only the first Retire call marks the final shot as started and detaches the model; later
        /// calls just forward the new time and grace.
        /// </summary>
        internal void Retire(float grace = 0f) { bool wasRetiring=departure.Retiring; departure.Retire(Time.time,grace); if(!wasRetiring) { finalShotStarted=true; model.Detach(); } }
        internal int QueueShot(float due,Vector3 direction) => model.QueueShot(due,direction);
        internal void CancelShot(int cycle) => model.CancelShot(cycle);
        internal void InterruptForUltimate() => model.InterruptForUltimate();
        internal void HoldFinalShot(float seconds) => departure.HoldRelease(Time.time+seconds);
        /// <summary>
        /// A guardian still walking to its position may not draw, unless it is retiring.
        /// </summary>
        private bool GuardianDrawBlocked => IsGuardian && guardianPositioning && !departure.Retiring;
        /// <summary>
        /// Returns true only when the model accepts the shot for this cycle; the body then snaps to
        /// the shot's horizontal heading and departure is held for the release duration.
        /// </summary>
        internal bool Fired(Vector3 direction,int cycle) {
            if(!CanFire||GuardianDrawBlocked) return false;
            if(!model.Fired(direction,cycle)) return false;
            focusDirection=direction; Vector3 flat=direction; flat.y=0; if(flat.sqrMagnitude>.0001f) root.transform.rotation=Quaternion.LookRotation(flat);
            intent.Focus(Time.time);
            // Records whether this shot is the one fired during retirement; Tick uses it to stop
            // looping the model once retiring.
            finalShotStarted=departure.Retiring;
            departure.HoldRelease(Time.time+model.ReleaseDuration);
            return true;
        }
        /// <summary>
        /// Keeps the aim point and delays Target's automatic aim refresh by the reaction delay plus
        /// .75 s so this aim is not overwritten at once.
        /// </summary>
        internal void PrepareShot(Vector3 aim) { if(!CanKeepShot) return; combatAim=aim; if(!model.IsAiming) focusDirection=aim-ShotOrigin; nextAimCheck=Time.time+ReactionDelay+.75f; intent.Focus(Time.time); }
        /// <summary>
        /// Teleports a faded-out recalling ghost back near the owner; if no spot has room and a
        /// clear body, it stays recalling and Tick retries on later frames.
        /// </summary>
        internal void FinishRecall(Player owner,Quaternion formation,bool finalVolley=false) {
            if(!recalling||!Exists) return;
            Vector3 target=Vector3.zero; bool sameFloor=false;
            if(floorRecall) {
                // Floor recalls retry the same-floor search at most every .30 s unless this is the
                // final volley.
                if(!finalVolley&&Time.time<nextFloorRecallSearch) return;
                sameFloor=TrySameFloorRecall(owner,formation,out target);
                // Without a same-floor spot and outside the final volley, the ghost waits
                // invisibly for the next search.
                if(!sameFloor&&!finalVolley) { nextFloorRecallSearch=Time.time+.30f; return; }
            }
            if(!sameFloor) {
                // Normal recall uses the guardian goal or an initial-style formation spot, and
                // falls back to a same-floor ring spot when that target is crowded, blocked or
                // more than VerticalFloorGap off the owner's height.
                if(!TryGuardianGoal(owner,formation,out target)) target=PickDestination(owner,formation,true);
                if(!Room(target,true)||!BodyClear(target)||Mathf.Abs(target.y-owner.transform.position.y)>HelOathGhostMotion.VerticalFloorGap) if(TrySameFloorRecall(owner,formation,out Vector3 same)) target=same;
            }
            if(!Room(target,true)||!BodyClear(target)) {
                // On the final volley a blocked recall may be cancelled in place if the ghost is
                // within 27 m, keeps minimum spacing, has a clear body and stands within .5 of its
                // ground; it reappears at least .4 opaque.
                if(finalVolley&&(Position-owner.transform.position).sqrMagnitude<27*27&&(companions==null||companions.HasRoom(this,Position,false,HelOathGhostSpacing.Minimum))&&BodyClear(Position)&&TryGround(Position,Position.y,out float y)&&Mathf.Abs(y-Position.y)<.5f) { recalling=false; speed=0; opacity=Mathf.Max(opacity,.4f); }
                return;
            }
            // Same-floor targets already carry a grounded height; other targets are grounded here
            // or lifted to the owner's height plus clearance.
            if(sameFloor) root.transform.position=target;
            else { if(!TryGround(target,owner.transform.position.y,out float y)) y=owner.transform.position.y+HelOathGhostMotion.GroundClearance; root.transform.position=new Vector3(target.x,y,target.z); }
            // Opacity restarts at 0 so the ghost fades in at the new spot over FadeInSeconds.
            destination=root.transform.position; resting=false; repositioning=false; guardianPositioning=IsGuardian; hasGuardianGoal=false; nextGuardianChoice=0; floorRecall=false; floorMismatchSeconds=0; opacity=0; speed=0; blockedSeconds=0; nextSteer=0; recalling=false;
        }
        /// <summary>
        /// Tries 4 radii times 12 yaws, 48 spots in all, around the owner's back direction; yaw =
        /// index*60 + slot*30, so slot 1 starts 60 degrees round from slot 0 and their first picks
        /// differ.
        /// </summary>
        private bool TrySameFloorRecall(Player owner,Quaternion formation,out Vector3 result) {
            result=Vector3.zero;
            Vector3 foot=owner.transform.position;
            // Fails at once if the owner is not standing on ground within LevelGroundTolerance of
            // their own feet.
            if(!TryLevelGround(foot,foot.y,out float _)) return false;
            for(int ring=0;ring<FloorRecallRadii.Length;ring++) for(int slot=0;slot<12;slot++) {
                float yaw=index*60+slot*30;
                Vector3 dir=Quaternion.Euler(0,yaw,0)*(formation*Vector3.back);
                Vector3 p=foot+dir*FloorRecallRadii[ring];
                if(!TryLevelGround(p,foot.y,out float y)) continue;
                p.y=y;
                // A spot is taken only with a clear body, room with reservations counted, and a
                // clear sphere path from the owner's feet.
                if(BodyClear(p)&&Room(p,true)&&RouteClear(foot,p)) { result=p; return true; }
            }
            return false;
        }
        /// <summary>
        /// Returns null without throwing when the first destination lacks room or a clear body; any
        /// exception disposes the partly built ghost and is rethrown.
        /// </summary>
        internal static HelOathGhostVisual Create(Player owner,int index,Quaternion formation,string token,HelOathGhostCompanions companions) {
            // The root stays inactive until model and aura are built; only the guardian plays the
            // initial materializing phase.
            HelOathGhostVisual v=new HelOathGhostVisual{index=index,Token=token,companions=companions}; try { v.root=new GameObject("HE_HelGhost_"+(index+1)); v.root.SetActive(false); v.destination=v.PickDestination(owner,formation,true); if(!v.Room(v.destination,true)||!BodyClear(v.destination)) { v.Dispose(); return null; } v.hasDestination=true; if(!v.TryGround(v.destination,owner.transform.position.y,out float y)) y=owner.transform.position.y+HelOathGhostMotion.GroundClearance; v.root.transform.position=new Vector3(v.destination.x,y,v.destination.z); v.root.transform.rotation=owner.transform.rotation; v.resting=true; v.nextRoam=Time.time+UnityEngine.Random.Range(HelOathGhostMotion.IdleMinSeconds,HelOathGhostMotion.IdleMaxSeconds); v.model.Build(owner,v.root.transform,v.appearance); v.appearance.AddAura(v.root.transform,owner.transform); v.root.SetActive(true); v.initialMaterializing=v.IsGuardian; v.model.Start(); v.appearance.StartEffects(); return v; } catch { v.Dispose(); throw; }
        }
        /// <summary>
        /// Picks a grounded, roomy, reachable spot near the owner; initial placement tries the
        /// formation slot, then random spots, then a wide ring, and patrol picks random legs.
        /// </summary>
        private Vector3 PickDestination(Player owner,Quaternion formation,bool initial) {
            // Facing is the owner's flat look direction, falling back to the formation forward
            // when the look is nearly vertical.
            Vector3 center=owner.transform.position; Vector3 facing=owner.GetLookDir(); facing.y=0; if(facing.sqrMagnitude<.01f) facing=formation*Vector3.forward; facing.Normalize();
            Vector3 previous=hasDestination?root.transform.position:center; Vector3 p=center;
            // Seven yaw tries around the slot: 0, -28, +28, -56, +56, -84, +84 degrees, each
            // grounded within 2.5 m of the owner's height.
            if(initial) { Vector3 local=IsGuardian?new Vector3(0,0,-HelOathGhostMotion.GuardianSpawnDistance):new Vector3(index==1?-HelOathGhostMotion.EscortSide:HelOathGhostMotion.EscortSide,0,-HelOathGhostMotion.EscortRear); for(int slot=0;slot<7;slot++) { p=center+Quaternion.Euler(0,((slot%2==0)?1:-1)*((slot+1)/2)*28,0)*(formation*local); if(!TryGround(p,center.y,out float py)||Mathf.Abs(py-center.y)>2.5f)continue; p.y=py; if(Room(p,true)&&BodyClear(p)&&RouteClear(center,p)) return p;} }
            for(int attempt=0;attempt<16;attempt++) {
                // Directions within about 63 degrees of the owner's facing (dot above .45) are
                // skipped three times in four, biasing spots to the sides and rear.
                Vector3 dir=Quaternion.Euler(0,UnityEngine.Random.Range(0f,360f),0)*facing; if(Vector3.Dot(dir,facing)>.45f&&UnityEngine.Random.value<.75f) continue;
                float distance=initial?UnityEngine.Random.Range(HelOathGhostMotion.SpawnFallbackMinRadius,HelOathGhostMotion.SpawnFallbackMaxRadius):UnityEngine.Random.Range(HelOathGhostMotion.PatrolMinRadius,HelOathGhostMotion.PatrolMaxRadius); p=center+dir*distance; if(!TryGround(p,center.y,out float y)||Mathf.Abs(y-center.y)>2.5f) continue; p.y=y;
                if(!Room(p,true)||!BodyClear(p)||!RouteClear(initial?center:previous,p)) continue;
                // A patrol leg is rejected if shorter than MinPatrolLeg or if it passes within 1.5
                // m of the owner, measured from the owner to the nearest point on the leg.
                if(initial) return p; Vector3 step=p-previous; step.y=0; if(step.sqrMagnitude<HelOathGhostMotion.MinPatrolLeg*HelOathGhostMotion.MinPatrolLeg) continue; Vector3 toOwner=center-previous; toOwner.y=0; float n=Mathf.Clamp01(Vector3.Dot(toOwner,step)/step.sqrMagnitude); if((toOwner-step*n).sqrMagnitude<1.5f*1.5f) continue; return p;
            }
            // Last initial fallback: 24 spots, radius 3 m for tries 0-7, 6 m for 8-15, 9 m for
            // 16-23, at yaw index*120 + (try%8)*45.
            if(initial) for(int wide=0;wide<24;wide++) { float radius=3*(1+wide/8); p=center+Quaternion.Euler(0,index*120+wide%8*45,0)*Vector3.forward*radius; if(TryGround(p,center.y,out float y)&&Mathf.Abs(y-center.y)<=2.5f){p.y=y;if(Room(p,true)&&BodyClear(p)&&RouteClear(center,p))return p;} }
            // With nothing found, initial placement uses the owner's feet and patrol keeps the
            // current position.
            return initial? center : previous;
        }
        /// <summary>
        /// Only the guardian gets a goal: behind the owner relative to the threat when companions
        /// report one, otherwise behind the formation, between near and far radii.
        /// </summary>
        private bool TryGuardianGoal(Player owner,Quaternion formation,out Vector3 result) {
            result=Vector3.zero; if(!IsGuardian||companions==null) return false; bool threat=companions.HasThreat; Vector3 foot=owner.transform.position;
            Vector3 dir=threat?foot-companions.ThreatPosition:-(formation*Vector3.forward); dir.y=0; if(dir.sqrMagnitude<.01f) dir=Vector3.back; dir.Normalize();
            float min=threat?HelOathGhostMotion.GuardianCombatNear:HelOathGhostMotion.GuardianTravelNear,max=threat?HelOathGhostMotion.GuardianCombatFar:HelOathGhostMotion.GuardianTravelFar;
            // A kept goal is reused while level with the owner, body-clear and within min-1.5 to
            // max+2; during the .8 s choice cooldown it is also kept anywhere between 9 and 23 m.
            if(hasGuardianGoal) { Vector3 kept=guardianGoal-foot;kept.y=0;float d=kept.magnitude;if(Mathf.Abs(guardianGoal.y-foot.y)<=HelOathGhostMotion.GuardianLevelTolerance&&d>=min-1.5f&&d<=max+2f&&BodyClear(guardianGoal)){result=guardianGoal;return true;}if(Mathf.Abs(guardianGoal.y-foot.y)<=HelOathGhostMotion.GuardianLevelTolerance&&Time.time<nextGuardianChoice&&d>9&&d<23){result=guardianGoal;return true;} }
            // A fresh search runs at most every .8 s unless a goal already exists.
            if(!hasGuardianGoal&&Time.time<nextGuardianChoice) return false; nextGuardianChoice=Time.time+.8f;
            // If the ghost already stands in the band (min-1 to max+1), level, clear and with room
            // ignoring reservations, it keeps its own spot.
            Vector3 current=Position-foot; current.y=0; float currentDistance=current.magnitude; if(Mathf.Abs(Position.y-foot.y)<=HelOathGhostMotion.GuardianLevelTolerance&&currentDistance>=min-1&&currentDistance<=max+1&&BodyClear(Position)&&Room(Position,false)) { guardianGoal=Position; hasGuardianGoal=true; result=guardianGoal; return true; }
            float best=float.PositiveInfinity;Vector3 bestGoal=Vector3.zero;bool found=false;
            for(int a=0;a<GuardianAngles.Length;a++) for(int ring=0;ring<2;ring++) {
                float radius=ring==0?max:min; Vector3 goal=foot+Quaternion.Euler(0,GuardianAngles[a],0)*dir*radius;
                if(!TryGround(goal,foot.y,out float y)||Mathf.Abs(y-foot.y)>HelOathGhostMotion.GuardianLevelTolerance) continue; goal.y=y;
                // Spots more than 1 m away need a clear sphere route or a clear 1.3 m first step
                // toward them.
                if(!Room(goal,true)||!BodyClear(goal)) continue; Vector3 to=goal-Position;to.y=0;if(to.sqrMagnitude>1&&!RouteClear(Position,goal)&&!StepRouteClear(Position,to.normalized,1.3f)) continue;
                // Score is squared distance times .05, plus 7 for the near ring; a far spot 10 m
                // away scores 5, beating a near spot 2 m away at 7.2.
                float score=(goal-Position).sqrMagnitude*.05f+(ring==0?0:7); if(score<best) { best=score;bestGoal=goal;found=true; }
            }
            // If the search fails, an old goal survives only while within 26 m, body-clear and
            // level with the owner.
            if(found) { guardianGoal=bestGoal;hasGuardianGoal=true; } else if(hasGuardianGoal) { Vector3 gp=guardianGoal-foot;gp.y=0;if(gp.sqrMagnitude>26*26||!BodyClear(guardianGoal)||Mathf.Abs(guardianGoal.y-foot.y)>HelOathGhostMotion.GuardianLevelTolerance) hasGuardianGoal=false; }
            if(!hasGuardianGoal) return false;
            result=guardianGoal; return true;
        }
        /// <summary>
        /// Chooses this frame's goal, updating resting, repositioning and guardianPositioning as
        /// side effects that Tick and Move read.
        /// </summary>
        private Vector3 Target(Player owner,Quaternion formation) {
            // Guardian and escort use separate intent updates fed by owner speed, flat distance
            // and aiming.
            Vector3 gap=root.transform.position-owner.transform.position;gap.y=0; bool wasFollowing=intent.Following; if(IsGuardian) intent.Update(Time.time,ownerVelocity.magnitude,gap.magnitude,model.IsAiming); else intent.UpdateEscort(Time.time,ownerVelocity.magnitude,gap.magnitude,model.IsAiming);
            if(model.IsAiming) focusDirection=model.AimDirection;
            if(TryGuardianGoal(owner,formation,out Vector3 guarded)) {
                // The guardian rests within .55 of its goal; guardianPositioning stays true while
                // it is closer to the owner than the near radius minus .6, which blocks drawing.
                Vector3 d=guarded-Position;d.y=0;repositioning=d.sqrMagnitude>.55f*.55f;resting=!repositioning;Vector3 toOwner=Position-owner.transform.position;toOwner.y=0; float max=companions.HasThreat?HelOathGhostMotion.GuardianCombatNear:HelOathGhostMotion.GuardianTravelNear;guardianPositioning=toOwner.sqrMagnitude<(max-.6f)*(max-.6f);return destination=guarded;
            }
            guardianPositioning=false;
            // An escort holds still when the owner moves slower than .6 and the gap is inside the
            // hold ring; otherwise it aims at owner + formation*offset + clamped velocity lead,
            // restoring the default side offset when free and grounded within 1.5, or searching
            // every .4 s for open room and storing it as a formation-local offset.
            if(intent.Following) { if(ownerVelocity.sqrMagnitude<.6f*.6f&&gap.sqrMagnitude>=HelOathGhostMotion.EscortHoldMinRadius*HelOathGhostMotion.EscortHoldMinRadius&&gap.sqrMagnitude<HelOathGhostMotion.EscortHoldMaxRadius*HelOathGhostMotion.EscortHoldMaxRadius){resting=true;repositioning=false;return destination=root.transform.position;} if(!wasFollowing) followOffset=new Vector3(index==1?-HelOathGhostMotion.EscortSide:HelOathGhostMotion.EscortSide,0,-HelOathGhostMotion.EscortRear); resting=false;repositioning=false; Vector3 lead=Vector3.ClampMagnitude(ownerVelocity,HelOathGhostMotion.EscortMaxLeadSpeed)*HelOathGhostMotion.EscortLeadSeconds;Vector3 defaultOffset=new Vector3(index==1?-HelOathGhostMotion.EscortSide:HelOathGhostMotion.EscortSide,0,-HelOathGhostMotion.EscortRear); Vector3 defaultGoal=owner.transform.position+formation*defaultOffset+lead; if(Room(defaultGoal,true)&&BodyClear(defaultGoal)&&TryGround(defaultGoal,Position.y,out float defaultY)&&Mathf.Abs(defaultY-Position.y)<1.5f) followOffset=defaultOffset; Vector3 goal=owner.transform.position+formation*followOffset+lead; if(!Room(goal,true)&&Time.time>=nextPeerTarget) { nextPeerTarget=Time.time+.4f; if(FindRoomNear(owner,goal,out Vector3 open)) { followOffset=Quaternion.Inverse(formation)*(open-owner.transform.position-lead);followOffset.y=0; goal=open; } } return destination=goal; }
            // When following ends, the ghost stops where it is and waits an idle period before
            // roaming.
            if(wasFollowing) { destination=root.transform.position; resting=true; nextRoam=Time.time+UnityEngine.Random.Range(HelOathGhostMotion.IdleMinSeconds,HelOathGhostMotion.IdleMaxSeconds); }
            // While focused it holds position, refreshes the aim point every .25 s when no shots
            // are queued, and postpones roaming by 1.5 s.
            if(intent.Focused(Time.time)) { if(!model.HasQueuedShots&&Time.time>=nextAimCheck){nextAimCheck=Time.time+.25f; combatAim=LookPoint(owner);} repositioning=false;destination=root.transform.position;resting=true;nextRoam=Time.time+1.5f;return destination; }
            // Arrival means within .1 horizontally and slower than .15, which starts an idle wait.
            repositioning=false; Vector3 drift=destination-root.transform.position;drift.y=0;if(!resting&&drift.sqrMagnitude<.01f&&speed<.15f) { resting=true;nextRoam=Time.time+UnityEngine.Random.Range(HelOathGhostMotion.IdleMinSeconds,HelOathGhostMotion.IdleMaxSeconds); }
            // New patrol targets are picked at most every .8 s after the idle wait.
            if(resting&&Time.time>=nextRoam&&Time.time>=nextRetarget) { destination=PickDestination(owner,formation,false);nextRetarget=Time.time+.8f;resting=false; }
            return destination;
        }
        /// <summary>
        /// Aims at the nearest hit along the owner's view ray within 120 m, skipping the owner's
        /// own colliders; no hit gives the point 120 m out.
        /// </summary>
        private Vector3 LookPoint(Player owner) { Vector3 origin=owner.transform.position+Vector3.up*1.5f,ray=owner.GetLookDir().normalized;int hits=Physics.RaycastNonAlloc(origin,ray,groundHits,120,HelOathGhostBolt.CollisionMask,QueryTriggerInteraction.Ignore);float distance=120;for(int i=0;i<hits;i++) if(groundHits[i].collider.GetComponentInParent<Character>()!=owner) distance=Mathf.Min(distance,groundHits[i].distance);return origin+ray*distance;}
        /// <summary>
        /// Capsule from .55 to 1.35 above the feet with radius .25; any overlap on the ground
        /// layers fails.
        /// </summary>
        private static bool BodyClear(Vector3 position) { return !Physics.CheckCapsule(position+Vector3.up*.55f,position+Vector3.up*1.35f,.25f,GroundMask,QueryTriggerInteraction.Ignore);}
        /// <summary>
        /// Sphere of radius .25 swept at .75 height; near-zero moves count as clear.
        /// </summary>
        private static bool RouteClear(Vector3 from,Vector3 to) { Vector3 d=to-from; return d.sqrMagnitude<.001f||!Physics.SphereCast(from+Vector3.up*.75f,.25f,d.normalized,out _,d.magnitude,GroundMask,QueryTriggerInteraction.Ignore);}
        /// <summary>
        /// Returns false once the ghost has no root or has fully faded out; otherwise true.
        /// </summary>
        internal bool Tick(Player owner,Quaternion formation,bool wanted,bool releaseSoul,Vector3 velocity,float dt) {
            if(root==null) return false; ownerVelocity=velocity;
            if(releaseSoul) Retire();
            // A retiring ghost still waiting for its shot hold stays visible even when unwanted.
            if(!wanted&&departure.Retiring&&departure.Waiting(Time.time)) wanted=true;
            // Once retiring and fading, it fades regardless of wanted.
            if(departure.Fading&&departure.Retiring) wanted=false;
            // Fading: actions are cancelled only on the first faded frame, the ghost stops moving,
            // and opacity falls by dt/2.4 per frame.
            if(!wanted) { if(!departure.Fading) model.CancelActions(); departure.BeginFade(releaseSoul); opacity=Mathf.MoveTowards(opacity,0,dt/FadeOutSeconds); Vector3 stop=Move(owner,root.transform.position,true,false,dt); model.Animate(root.transform.InverseTransformDirection(stop),false,dt,true); appearance.SetFade(BodyFade(opacity),Time.time,index,departure.Retiring,opacity); return opacity>0; }
            departure.Reappear();
            // A retiring ghost stays in place instead of picking a target.
            Vector3 goal=departure.Retiring?root.transform.position:Target(owner,formation);
            Vector3 toOwner=owner.transform.position-root.transform.position; toOwner.y=0;
            if(!departure.Retiring&&!recalling) {
                // Floor mismatch time only accumulates while the owner stands on level ground, so
                // a jumping or falling owner does not start a floor recall.
                if(Mathf.Abs(owner.transform.position.y-Position.y)>HelOathGhostMotion.VerticalFloorGap&&TryLevelGround(owner.transform.position,owner.transform.position.y,out float _)) floorMismatchSeconds+=dt; else floorMismatchSeconds=0;
                // Recall starts after a lasting floor mismatch, on exceeding the recall distance,
                // or when blocked too long while far (guardian: over 3 s and beyond 10 m).
                if(floorMismatchSeconds>=HelOathGhostMotion.VerticalRecallDelay) { floorRecall=true; recalling=true; }
                else if(toOwner.sqrMagnitude>(IsGuardian?HelOathGhostMotion.RecallDistance:HelOathGhostMotion.EscortRecallDistance)*(IsGuardian?HelOathGhostMotion.RecallDistance:HelOathGhostMotion.EscortRecallDistance)||(blockedSeconds>(IsGuardian?3:HelOathGhostMotion.EscortBlockedRecallSeconds)&&toOwner.sqrMagnitude>(IsGuardian?10:HelOathGhostMotion.EscortBlockedRecallDistance)*(IsGuardian?10:HelOathGhostMotion.EscortBlockedRecallDistance))) { floorRecall=!OnOwnerLevel(owner.transform.position); recalling=true; }
            }
            // Recall fades out in .25 s, then tries the teleport each frame while invisible.
            if(recalling) { opacity=Mathf.MoveTowards(opacity,0,dt/.25f); if(opacity<=0) FinishRecall(owner,formation); appearance.SetFade(BodyFade(opacity),Time.time,index,false,opacity);return true; }
            // The guardian's materializing phase ends once opacity reaches .95.
            opacity=Mathf.MoveTowards(opacity,1,dt/FadeInSeconds); bool materializing=initialMaterializing&&opacity<.95f; if(!materializing) initialMaterializing=false;
            // Shot facing is suppressed while a positioning guardian is not yet releasing; the
            // body stops while materializing, facing a shot, retiring, resting, or aiming when
            // neither following nor repositioning.
            bool aiming=intent.Focused(Time.time)||model.IsAiming,fire=model.ShouldFaceShot&&(!IsGuardian||!guardianPositioning||departure.Retiring||model.ReleasingShot); if(fire) focusDirection=model.ReleasingShot?model.AimDirection:combatAim-ShotOrigin; bool body=materializing||fire||departure.Retiring||resting||aiming&&!intent.Following&&!repositioning;
            Vector3 localVelocity=Move(owner,goal,body,aiming,dt,fire);
            // Animation plays only on the owner's level or while retiring, and never for a
            // guardian still materializing or positioning.
            bool play=(!IsGuardian||(!materializing&&!GuardianDrawBlocked))&&(departure.Retiring||OnOwnerLevel(owner.transform.position));
            model.Animate(root.transform.InverseTransformDirection(localVelocity),!departure.Retiring||!finalShotStarted,dt,play);
            // Below opacity .22 the body is invisible and sunk by .14; it rises smoothly to 0 as
            // the fade reaches 1.
            float visibleFade=BodyFade(opacity); model.SetRise(-SpawnLift*(1-visibleFade));
            appearance.SetFade(visibleFade,Time.time,index,false,opacity);
            return true;
        }
        /// <summary>
        /// Preferred spacing applies; with no companions every point has room.
        /// </summary>
        private bool Room(Vector3 point,bool reservations) { return companions==null || companions.HasRoom(this,point,reservations,HelOathGhostSpacing.Preferred); }
        private bool PeerStep(Vector3 from,Vector3 to) { return companions==null || companions.CanStep(this,from,to); }
        /// <summary>
        /// Tries 8 spots 3 m from the goal at yaw index*120 + i*45, kept within 11 m of the owner,
        /// within 9 m after subtracting .3 s of owner velocity, and within 2.5 m of the ghost's
        /// height.
        /// </summary>
        private bool FindRoomNear(Player owner,Vector3 goal,out Vector3 result) {
            result=goal;
            for(int i=0;i<8;i++) { Vector3 p=goal+Quaternion.Euler(0,index*120+i*45,0)*Vector3.forward*3; Vector3 gap=p-owner.transform.position;gap.y=0;Vector3 lead=gap-ownerVelocity*.3f;if(gap.sqrMagnitude>11*11||lead.sqrMagnitude>9*9||!TryGround(p,Position.y,out float y)||Mathf.Abs(y-Position.y)>2.5f)continue;p.y=y;if(Room(p,true)&&BodyClear(p)&&RouteClear(Position,p)){result=p;return true;} }
            return false;
        }
        /// <summary>
        /// Advances the root one frame and returns the achieved flat velocity; speed and
        /// blockedSeconds persist across frames.
        /// </summary>
        private Vector3 Move(Player owner,Vector3 target,bool stop,bool aiming,float dt,bool shotFacing=false) {
            Vector3 previous=root.transform.position;
            // Companion separation overrides the goal with a .65 m push unless facing a shot,
            // retiring or fading.
            if(!shotFacing&&!departure.Retiring&&!departure.Fading&&companions!=null) { Vector3 gap=companions.Separation(this); if(gap.sqrMagnitude>.001f) { target=previous+gap.normalized*.65f; stop=false; } }
            Vector3 toGoal=target-previous;toGoal.y=0;float distance=toGoal.magnitude;
            // Steering probes max(1, speed*.35) ahead, so faster ghosts check further.
            Vector3 step=!stop&&distance>.001f?Steer(previous,toGoal/distance,Mathf.Max(1,speed*.35f)):Vector3.zero;
            bool moving=!stop&&step.sqrMagnitude>.001f;
            bool followStyle=!departure.Retiring&&(intent.Following||IsGuardian&&guardianPositioning);
            // Facing priority: shot direction, steering step, current forward while speed exceeds
            // .2, aim direction, or none.
            Vector3 face=shotFacing?focusDirection:moving?step:speed>.2f?root.transform.forward:aiming?focusDirection:Vector3.zero;face.y=0;
            if(face.sqrMagnitude>.001f) root.transform.rotation=Quaternion.RotateTowards(root.transform.rotation,Quaternion.LookRotation(face),(shotFacing?HelOathGhostMotion.ShotTurnDegrees:moving?followStyle?HelOathGhostMotion.FollowTurnDegrees:HelOathGhostMotion.PatrolTurnDegrees:HelOathGhostMotion.AimTurnDegrees)*Mathf.Max(0,dt));
            // While facing a shot the ghost decelerates toward zero and does not move.
            if(shotFacing) { speed=HelOathGhostMotion.FacingSpeed(speed,0,1,dt,followStyle,true);blockedSeconds=0;return Vector3.zero; }
            Vector3 forward=root.transform.forward;forward.y=0;forward.Normalize();
            float facing=moving?Mathf.Clamp(Vector3.Dot(forward,step),-1,1):1;
            // Escorts far from the owner while following get the catch-up cap; following a moving
            // owner uses pursuit speed, otherwise distance-based speed.
            Vector3 toOwner=owner.transform.position-previous;toOwner.y=0; float maxSpeed=!IsGuardian&&followStyle&&toOwner.sqrMagnitude>HelOathGhostMotion.EscortCatchUpDistance*HelOathGhostMotion.EscortCatchUpDistance?HelOathGhostMotion.EscortCatchUpMaxSpeed:HelOathGhostMotion.FollowSpeed;float desired=!moving?0:followStyle&&ownerVelocity.sqrMagnitude>.6f*.6f?HelOathGhostMotion.PursuitSpeed(distance,distance>.01f?Vector3.Dot(ownerVelocity,toGoal/distance):0,maxSpeed):HelOathGhostMotion.DesiredSpeed(distance,followStyle?maxSpeed:HelOathGhostMotion.WalkSpeed); speed=HelOathGhostMotion.FacingSpeed(speed,desired,facing,dt,followStyle,!moving);
            Vector3 next=previous+forward*(speed*Mathf.Max(0,dt));
            // A step is taken only onto ground at most .65 above or under 1.5 below the current
            // height, with a clear body, route and peer step; otherwise speed resets to 0.
            if(TryGround(next,previous.y,out float support)&&support-previous.y<=.65f&&previous.y-support<1.5f) { next.y=HelOathGhostMotion.GroundY(previous.y,support,dt); if(!BodyClear(next)||!RouteClear(previous,next)||!PeerStep(previous,next)) { next=previous;speed=0; } }
            else { next=previous;speed=0; }
            // Blocked time grows only while trying to move more than 1 m toward the goal without
            // progress; Tick's recall rule reads it.
            if(!stop&&distance>1&&(next-previous).sqrMagnitude<.000001f) blockedSeconds+=dt; else blockedSeconds=0;
            root.transform.position=next;
            Vector3 actual=dt>.0001f?(next-previous)/dt:Vector3.zero;actual.y=0;
            return actual;
        }
        /// <summary>
        /// Returns a flat direction toward the goal or a detour, or zero when all are blocked;
        /// results are cached for .12 s.
        /// </summary>
        private Vector3 Steer(Vector3 origin,Vector3 desired,float distance) {
            // The cached direction is reused while the goal direction is within about 16 degrees
            // (dot above .96) and its peer step still passes.
            if(Time.time<nextSteer&&Vector3.Dot(lastSteerGoal,desired)>.96f&&PeerStep(origin,origin+steering*distance)) return steering;
            nextSteer=Time.time+.12f;lastSteerGoal=desired;steering=Vector3.zero;
            if(StepRouteClear(origin,desired,distance)) return steering=desired;
            // Detours try 35, 70 and 105 degrees on both sides; for .8 s after a success only the
            // remembered side is tried.
            foreach(float angle in new[]{35f,70f,105f})for(int side=0;side<2;side++) {
                float direction=Time.time<detourUntil?detourSide:(side==0?1:-1);
                if(Time.time<detourUntil&&side>0)continue;
                Vector3 candidate=Quaternion.Euler(0,angle*direction,0)*desired;
                if(StepRouteClear(origin,candidate,distance)){detourSide=direction;detourUntil=Time.time+.8f; return steering=candidate;}
            }
            return steering;
        }
        /// <summary>
        /// A step needs ground within 1.2 times its length vertically, plus clear body, route and
        /// peer step.
        /// </summary>
        private bool StepRouteClear(Vector3 origin,Vector3 direction,float distance) { Vector3 point=origin+direction*distance; if(!TryGround(point,origin.y,out float support)||Mathf.Abs(support-origin.y)>distance*1.2f) return false; point.y=support;return BodyClear(point)&&RouteClear(origin,point)&&PeerStep(origin,point); }
        /// <summary>
        /// Example: opacity .61 maps to .5 before smoothing; .22 or less gives 0.
        /// </summary>
        private static float BodyFade(float amount) { return Mathf.SmoothStep(0,1,Mathf.InverseLerp(MistLeadFraction,1,amount)); }
        /// <summary>
        /// Finds the highest walkable surface under an airborne point, at most .25 above it:
        /// terrain and downward hits from five footprint samples, excluding characters.
        /// </summary>
        private bool TrySwapGroundBelow(Vector3 airborne,out float support)
        {
            support=float.NegativeInfinity;
            for(int i=0;i<5;i++)
            {
                Vector3 sample=airborne; if(i==1)sample.x+=HelOathGhostMotion.FootprintRadius; else if(i==2)sample.x-=HelOathGhostMotion.FootprintRadius; else if(i==3)sample.z+=HelOathGhostMotion.FootprintRadius; else if(i==4)sample.z-=HelOathGhostMotion.FootprintRadius;
                if(ZoneSystem.instance!=null&&ZoneSystem.instance.GetGroundHeight(sample,out float terrainY)&&terrainY<=airborne.y+.25f) support=Mathf.Max(support,terrainY+HelOathGhostMotion.GroundClearance);
                int hits=Physics.RaycastNonAlloc(new Vector3(sample.x,airborne.y+.4f,sample.z),Vector3.down,groundHits,256f,GroundMask,QueryTriggerInteraction.Ignore);
                for(int h=0;h<hits;h++) { RaycastHit hit=groundHits[h]; if(hit.normal.y>=.25f&&hit.point.y<=airborne.y+.25f&&hit.collider.GetComponentInParent<Character>()==null) support=Mathf.Max(support,hit.point.y+HelOathGhostMotion.GroundClearance); }
            }
            return !float.IsNegativeInfinity(support);
        }
        /// <summary>
        /// Accepts only ground within LevelGroundTolerance of the owner's feet, from terrain or a 4
        /// m ray starting 1.65 above them, keeping the smallest mismatch.
        /// </summary>
        private bool TryLevelGround(Vector3 sample,float ownerFootY,out float support)
        {
            float bestMismatch=float.PositiveInfinity; support=float.NegativeInfinity;
            if(ZoneSystem.instance!=null&&ZoneSystem.instance.GetGroundHeight(sample,out float terrainY))
            {
                float mismatch=Mathf.Abs(terrainY-ownerFootY);
                if(mismatch<=HelOathGhostMotion.LevelGroundTolerance) { bestMismatch=mismatch; support=terrainY+HelOathGhostMotion.GroundClearance; }
            }
            int hits=Physics.RaycastNonAlloc(new Vector3(sample.x,ownerFootY+1.65f,sample.z),Vector3.down,groundHits,4f,GroundMask,QueryTriggerInteraction.Ignore);
            // Surfaces steeper than normal.y .35 and character colliders are ignored.
            for(int i=0;i<hits;i++) { RaycastHit hit=groundHits[i]; if(hit.normal.y<.35f||hit.collider.GetComponentInParent<Character>()!=null) continue; float mismatch=Mathf.Abs(hit.point.y-ownerFootY);if(mismatch>HelOathGhostMotion.LevelGroundTolerance||mismatch>=bestMismatch) continue; bestMismatch=mismatch; support=hit.point.y+HelOathGhostMotion.GroundClearance; }
            return bestMismatch<float.PositiveInfinity;
        }
        /// <summary>
        /// Five samples (centre and plus or minus FootprintRadius on x and z); each takes the hit
        /// nearest referenceY, else terrain, and the result is the highest of them plus clearance.
        /// </summary>
        private bool TryGround(Vector3 position,float referenceY,out float support) {
            support=float.NegativeInfinity;
            for(int s=0;s<5;s++) { Vector3 sample=position; if(s==1)sample.x+=HelOathGhostMotion.FootprintRadius; else if(s==2)sample.x-=HelOathGhostMotion.FootprintRadius; else if(s==3)sample.z+=HelOathGhostMotion.FootprintRadius; else if(s==4)sample.z-=HelOathGhostMotion.FootprintRadius; float terrain=float.NegativeInfinity;if(ZoneSystem.instance==null||!ZoneSystem.instance.GetGroundHeight(sample,out terrain))terrain=float.NegativeInfinity;
                // Rays start 1.5 above the higher of the reference and terrain, so floors above
                // head height are not chosen.
                float ceiling=Mathf.Max(referenceY+1.5f,terrain+1.5f);
                int hits=Physics.RaycastNonAlloc(new Vector3(sample.x,ceiling,sample.z),Vector3.down,groundHits,32,GroundMask,QueryTriggerInteraction.Ignore);float nearest=float.PositiveInfinity,floor=terrain;
                // Hits steeper than normal.y .25 or more than .05 below terrain are ignored.
                for(int h=0;h<hits;h++) { RaycastHit hit=groundHits[h]; if(hit.normal.y<.25f||hit.point.y<terrain-.05f)continue;float d=Mathf.Abs(hit.point.y-referenceY);if(d<nearest){nearest=d;floor=hit.point.y;}}
                if(!float.IsNegativeInfinity(floor)) support=Mathf.Max(support,floor+HelOathGhostMotion.GroundClearance);
            }
            return !float.IsNegativeInfinity(support);
        }
        /// <summary>
        /// Repeat calls do nothing; disposed is set first so Exists turns false immediately.
        /// </summary>
        public void Dispose() { if(disposed)return;disposed=true; if(root!=null){root.SetActive(false);UnityEngine.Object.Destroy(root);} appearance.Dispose(); }
    }
}
