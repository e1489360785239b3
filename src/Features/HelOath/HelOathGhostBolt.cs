/*
 * Simulates a spectral bolt frame by frame and turns its first character contact or its arrival
 * into damage. Launch runs only for the local player. It aims the shot's speed at the captured aim
 * point, spawns a local bolt that carries the damage payload, and broadcasts the flight values
 * over the RPC that Register installs. Receiving clients check the packet and spawn a copy with no
 * payload, which only draws. Update moves the bolt under gravity in substeps and sweeps each one
 * for characters other than the owner. The static hit buffers are shared by all bolts and double
 * in size until they reach MaxCachedHits.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostBolt : MonoBehaviour
    {
        /// <summary>
        /// Launch sends on this name and Register listens on it, so the two must match exactly for
        /// remote copies to appear.
        /// </summary>
        private const string VisualRpc = "HE_HelGhostArrowFx_v4";
        /// <summary>
        /// Buffers double from their start size (32 cast slots gives 64, 128, 256, 512). Once a
        /// buffer holds 512, a full result switches to the allocating query instead of growing
        /// further.
        /// </summary>
        private const int MaxCachedHits = 512;

        private Player owner;
        /// <summary>
        /// Stays null on copies created from the RPC, which is why Impact deals no damage for them.
        /// </summary>
        private HelOathGhostShot shot;
        private Vector3 velocity;
        private float gravity;
        private float age;
        /// <summary>
        /// originChecked makes the spawn-point overlap test run on the first Update only.
        /// </summary>
        private bool empowered, finished, originChecked;
        private Vector3 terminalPoint;
        /// <summary>
        /// Used only by empowered bolts, which count down to land exactly on terminalPoint.
        /// </summary>
        private float flightRemaining;

        private LineRenderer shaft;
        private TrailRenderer trail;
        private Material material;

        internal static readonly int CollisionMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
            "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox");
        /// <summary>
        /// CaptureAim and FirstCharacter both use this one buffer, and it is resized in place, so
        /// the grown size persists for every bolt.
        /// </summary>
        private static RaycastHit[] castHits = new RaycastHit[32];
        private static Collider[] overlapHits = new Collider[16];

        internal static void Register(Player player, ZNetView view)
        {
            view.Register<ZPackage>(VisualRpc, (sender, packet) =>
            {
                // Only packets from the ZDO owner are accepted. The owner ignores its own
                // broadcast because Launch has already spawned its local bolt.
                if (!view.IsValid() || sender != view.GetZDO().GetOwner() || view.IsOwner())
                    return;

                // Without a graphics device there is nothing to draw, so the copy is not spawned.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                    return;
                Vector3 position = packet.ReadVector3();
                Vector3 speed = packet.ReadVector3();
                float fall = packet.ReadSingle();
                bool empowered = packet.ReadBool();
                int ghostIndex = packet.ReadInt();
                string bodyToken = packet.ReadString();
                Vector3 aimPoint = packet.ReadVector3();
                float flightDuration = packet.ReadSingle();
                // The token must be 32 hex digits in the Guid "N" form, which is the form the
                // roster generates.
                if (bodyToken == null || bodyToken.Length != 32 || !System.Guid.TryParseExact(bodyToken, "N", out _))
                    return;
                if (ghostIndex < 0 || ghostIndex >= HelOathGhostRules.Limit)
                    return;
                // The speed is capped at 1000 units per second (sqrMagnitude 1,000,000), and
                // gravity must lie between 0 and 100.
                if (!Finite(position) || !Finite(speed) || !Finite(fall) || speed.sqrMagnitude > 1000000f || fall < 0f || fall > 100f)
                    return;
                // The spawn point must be within 30 units of the sender's player as this client
                // sees it.
                if ((position - player.transform.position).sqrMagnitude > 900f)
                    return;
                // The aim point must be within 200 units of the spawn point. An empowered duration
                // must fall inside the same 0.025 to 8 second clamp Launch applies, and a normal
                // one must be exactly 0, as Launch sends it.
                if (!Finite(aimPoint) || !Finite(flightDuration) ||
                    (aimPoint - position).sqrMagnitude > 40000f ||
                    (empowered ? flightDuration < 0.025f || flightDuration > 8f : flightDuration != 0f))
                    return;
                // The bolt is created at once when there is no companions component or RemoteShot
                // returns false. Otherwise creation is left to the callback passed to RemoteShot.
                var comp = player.GetComponent<HelOathGhostCompanions>();
                if (comp == null || !comp.RemoteShot(ghostIndex, bodyToken, empowered, speed.normalized,
                    () => Create(player, position, speed, fall, empowered, null, aimPoint, flightDuration)))
                    Create(player, position, speed, fall, empowered, null, aimPoint, flightDuration);
            });
        }

        internal static void Launch(Player player, Vector3 origin, HelOathGhostShot shot, int ghostIndex, string bodyToken)
        {
            if (player != Player.m_localPlayer || !HelOathGhostPreview.Eligible(player)) return;
            float speed = shot.Velocity.magnitude;
            if (!Finite(speed) || speed < 0.1f) return;
            // The shot's speed is kept, but its direction is replaced by the line from origin to
            // aim point.
            Vector3 toAim = shot.AimPoint - origin;
            Vector3 actualVelocity = toAim.normalized * speed;
            float duration = 0f;
            if (shot.Special)
            {
                // Gravity over the flight drops the bolt by g·t²/2, and adding g·t/2 to vertical
                // speed cancels that drop, so the bolt lands exactly on the aim point. For
                // example, 20 units at speed 40 gives t = 0.5 s, and with gravity 10, y rises by
                // 2.5.
                duration = Mathf.Clamp(toAim.magnitude / speed, 0.025f, 8f);
                actualVelocity = toAim / duration;
                actualVelocity.y += shot.Gravity * duration * 0.5f;
            }
            else
            {
                // Here the flight time only sizes the lift. Speed is not rescaled, and the time is
                // clamped to 3 s, so the bolt arrives near the aim point, not exactly on it.
                float flightTime = Mathf.Clamp(toAim.magnitude / speed, 0f, 3f);
                actualVelocity.y += shot.Gravity * flightTime * 0.5f;
            }
            // Only the local bolt gets the shot payload. It is created before the broadcast, so it
            // flies even when the view check below fails.
            Create(player, origin, actualVelocity, shot.Gravity, shot.Special, shot, shot.AimPoint, duration);
            ZNetView view = HelOathNetwork.View(player);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // The write order must match the read order in Register field for field.
            var packet = new ZPackage();
            HelOathNetwork.Write(packet, origin);
            HelOathNetwork.Write(packet, actualVelocity);
            HelOathNetwork.Write(packet, shot.Gravity);
            HelOathNetwork.Write(packet, shot.Special);
            HelOathNetwork.Write(packet, ghostIndex);
            HelOathNetwork.Write(packet, bodyToken);
            HelOathNetwork.Write(packet, shot.AimPoint);
            HelOathNetwork.Write(packet, duration);
            view.InvokeRPC(ZNetView.Everybody, VisualRpc, packet);
        }

        /// <summary>
        /// If the shader is missing, the bolt still flies and hits but has no renderers. Draw
        /// tolerates this by checking shaft for null.
        /// </summary>
        private static void Create(Player owner, Vector3 position, Vector3 velocity, float gravity, bool empowered, HelOathGhostShot payload, Vector3 aimPoint, float flightDuration)
        {
            var go = new GameObject("HE_HelSpectralArrow");
            go.transform.position = position;
            var bolt = go.AddComponent<HelOathGhostBolt>();
            bolt.owner = owner;
            bolt.velocity = velocity;
            bolt.gravity = gravity;
            bolt.shot = payload;
            bolt.empowered = empowered;
            bolt.terminalPoint = aimPoint;
            bolt.flightRemaining = flightDuration;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            // The bolt owns this material instance, and OnDestroy frees it.
            bolt.material = new Material(shader) { color = new Color(0.18f, 0.8f, 0.68f, 0.7f) };
            bolt.shaft = go.AddComponent<LineRenderer>();
            bolt.shaft.sharedMaterial = bolt.material;
            bolt.shaft.positionCount = 2;
            bolt.shaft.useWorldSpace = true;
            bolt.shaft.startWidth = empowered ? 0.065f : 0.035f;
            bolt.shaft.endWidth = 0.008f;
            bolt.shaft.shadowCastingMode = ShadowCastingMode.Off;
            bolt.shaft.receiveShadows = false;
            bolt.trail = go.AddComponent<TrailRenderer>();
            bolt.trail.sharedMaterial = bolt.material;
            bolt.trail.time = 0.18f;
            bolt.trail.minVertexDistance = 0.08f;
            bolt.trail.startWidth = empowered ? 0.13f : 0.07f;
            bolt.trail.endWidth = 0f;
            bolt.trail.startColor = new Color(0.2f, 0.9f, 0.7f, 0.35f);
            bolt.trail.endColor = new Color(0.1f, 0.6f, 0.5f, 0f);
            bolt.trail.shadowCastingMode = ShadowCastingMode.Off;
            bolt.trail.receiveShadows = false;
            // Setting the shaft now means it is correct on the spawn frame, before the first
            // Update.
            bolt.Draw();
        }

        private void Update()
        {
            if (finished) return;
            // When the owner dies, teleports or goes inactive, the bolt is removed without any
            // impact.
            if (owner == null || !owner.gameObject.activeInHierarchy || owner.IsDead() || owner.IsTeleporting())
            { Finish(); return; }
            age += Time.deltaTime;
            // The 8 second age limit applies only to normal bolts. Empowered bolts end on arrival
            // when flightRemaining runs out.
            if (!empowered && age > 8f) { Finish(); return; } // lost in terrain; no damage

            if (!originChecked)
            {
                originChecked = true;
                // A spawn point already inside another character's collider counts as a hit before
                // any movement.
                Collider host = OriginCharacter(transform.position);
                if (host != null) { Impact(host.GetComponentInParent<Character>(), transform.position, host); return; }
            }
            // The time simulated per frame is capped. Empowered bolts never run past their
            // remaining flight, and normal ones advance at most 0.25 s per frame.
            float left = empowered ? Mathf.Min(Time.deltaTime, flightRemaining) : Mathf.Min(Time.deltaTime, 0.25f);
            // Substeps are at least 0.025 s. At 60 fps one step covers the frame, and a capped
            // 0.25 s frame splits into 10 steps.
            float maxStep = Mathf.Max(0.025f, left / 16f);
            while (left > 0f && !finished)
            {
                float step = Mathf.Min(left, maxStep);
                // The epsilon lets float leftovers from repeated subtraction still count as
                // arriving.
                bool arrive = empowered && step >= flightRemaining - 1e-6f;
                left -= step;
                Vector3 point = transform.position;
                // This is the exact constant-gravity displacement, taken from the velocity at the
                // start of the step, which is only updated afterwards.
                Vector3 move = velocity * step + Vector3.down * (gravity * step * step * 0.5f);
                velocity += Vector3.down * gravity * step;
                if (empowered) flightRemaining = Mathf.Max(0f, flightRemaining - step);
                // On the arriving step the move is replaced so that the swept segment ends exactly
                // at terminalPoint.
                if (arrive) move = terminalPoint - point;
                if (move.sqrMagnitude > 1e-6f && FirstCharacter(point, move, out RaycastHit hit))
                {
                    transform.position = hit.point;
                    Impact(hit.collider.GetComponentInParent<Character>(), hit.point, hit.collider);
                    return;
                }
                transform.position = arrive ? terminalPoint : point + move;
                // Arriving without touching a character still calls Impact with no target, so an
                // empowered shot resolves at the aim point.
                if (arrive) { Impact(null, terminalPoint, null); return; }
            }
            Draw();
        }

        /// <summary>
        /// Finds the nearest hit within 120 units that does not belong to the owner. With no hit,
        /// it returns origin + direction·120.
        /// </summary>
        internal static Vector3 CaptureAim(Vector3 origin, Vector3 direction, Player owner)
        {
            int count;
            RaycastHit[] hits;
            for (;;)
            {
                count = Physics.RaycastNonAlloc(origin, direction, castHits, 120f, CollisionMask, QueryTriggerInteraction.Ignore);
                // A full buffer may mean results were cut off, so the buffer grows and the query
                // is repeated.
                if (count < castHits.Length) { hits = castHits; break; }
                if (castHits.Length >= MaxCachedHits) { hits = Physics.RaycastAll(origin, direction, 120f, CollisionMask, QueryTriggerInteraction.Ignore); count = hits.Length; break; }
                System.Array.Resize(ref castHits, castHits.Length * 2);
            }
            float best = 120f;
            Vector3 point = origin + direction * best;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.collider.GetComponentInParent<Character>() == owner || hit.distance > best) continue;
                best = hit.distance;
                point = hit.point;
            }
            return point;
        }

        /// <summary>
        /// Among colliders touching a 0.035 radius sphere, picks the one on a non-owner character
        /// whose closest point is nearest the origin.
        /// </summary>
        private Collider OriginCharacter(Vector3 origin)
        {
            int count;
            Collider[] colliders;
            for (;;)
            {
                count = Physics.OverlapSphereNonAlloc(origin, 0.035f, overlapHits, CollisionMask, QueryTriggerInteraction.Ignore);
                if (count < overlapHits.Length) { colliders = overlapHits; break; }
                if (overlapHits.Length >= MaxCachedHits) { colliders = Physics.OverlapSphere(origin, 0.035f, CollisionMask, QueryTriggerInteraction.Ignore); count = colliders.Length; break; }
                System.Array.Resize(ref overlapHits, overlapHits.Length * 2);
            }
            Collider host = null;
            float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                Collider collider = colliders[i];
                if (collider == null) continue;
                Character character = collider.GetComponentInParent<Character>();
                if (character == null || character == owner) continue;
                float distance = (collider.ClosestPoint(origin) - origin).sqrMagnitude;
                if (distance >= best) continue;
                best = distance; host = collider;
            }
            return host;
        }

        /// <summary>
        /// Only characters other than the owner count as hits. Terrain and buildings never stop the
        /// bolt, which is why normal bolts need the age limit.
        /// </summary>
        private bool FirstCharacter(Vector3 origin, Vector3 move, out RaycastHit closest)
        {
            int count;
            RaycastHit[] hits;
            for (;;)
            {
                count = Physics.SphereCastNonAlloc(origin, 0.035f, move.normalized, castHits, move.magnitude, CollisionMask, QueryTriggerInteraction.Ignore);
                if (count < castHits.Length) { hits = castHits; break; }
                if (castHits.Length >= MaxCachedHits) { hits = Physics.SphereCastAll(origin, 0.035f, move.normalized, move.magnitude, CollisionMask, QueryTriggerInteraction.Ignore); count = hits.Length; break; }
                System.Array.Resize(ref castHits, castHits.Length * 2);
            }

            closest = default(RaycastHit);
            float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.distance >= best) continue;
                Character character = hit.collider.GetComponentInParent<Character>();
                if (character == null || character == owner) continue;
                best = hit.distance; closest = hit;
            }
            // The default RaycastHit has a null collider, so this is false when nothing qualified.
            return closest.collider != null;
        }

        private void Draw()
        {
            if (shaft == null) return;
            // The shaft trails 0.65 units behind the bolt, along its current velocity.
            shaft.SetPosition(0, transform.position - velocity.normalized * 0.65f);
            shaft.SetPosition(1, transform.position);
        }

        private void Impact(Character target, Vector3 point, Collider collider)
        {
            if (finished) return;
            // Finishing first makes any later Impact call in the same frame return at the guard
            // above.
            Finish();
            // Remote copies, and bolts whose owner is not the local player, just vanish here.
            if (shot == null || owner != Player.m_localPlayer) return;
            var echo = new HelOathShot { Owner = owner, Echo = true, Epoch = shot.Epoch, Special = shot.Special, TouchV = shot.TouchV, Splash = shot.Splash, Radius = shot.Radius };
            // Players, the dead, the owner and non-enemies take no direct hit, but an empowered
            // shot still resolves below.
            if (Enemy(target))
            {
                var hit = new HitData { m_damage = shot.Damage, m_point = point, m_dir = velocity.normalized, m_pushForce = shot.Push, m_backstabBonus = shot.Backstab, m_ranged = true, m_dodgeable = true, m_blockable = true, m_skill = Skills.SkillType.Bows, m_skillRaiseAmount = 0f, m_hitType = HitData.HitType.PlayerHit };
                hit.SetAttacker(owner);
                // An empowered shot passes the direct hit through the echo to Resolve. A normal
                // one sends it to the target straight away.
                if (shot.Special) { echo.DirectTarget = target; echo.DirectHit = hit; }
                else HelOathNetwork.Send(target, echo, hit, 0f, point);
            }
            if (shot.Special) HelOathProjectile.Resolve(echo, point);
        }

        private bool Enemy(Character target) => target != null && target != owner && !target.IsPlayer() && !target.IsDead() && BaseAI.IsEnemy(owner, target);
        private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        private static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);

        private void Finish()
        {
            if (finished) return;
            finished = true;
            // Destroy is deferred to the end of the frame, so the finished flag is what stops the
            // rest of this Update.
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The material was created per bolt in Create, so it is freed with the bolt.
            if (material != null) Destroy(material);
        }
    }
}
