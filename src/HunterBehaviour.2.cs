using UnityEngine;

namespace Hufsa
{
    // Chases the nearest huntable player, faster the further away it is. It climbs onto what
    // the prey stands on, goes over what blocks it, opens doors and glides across shallow water.
    internal class HunterBehaviour : MonoBehaviour
    {
        public const string LungeKey = "hufsa_lunge";

        private const float StuckCheckSeconds = 2f;
        private const float PathfindSeconds = 6f;

        private HufsaEntity entity;
        private Character character;
        private BaseAI ai;
        private Collider body;
        private Vector3 lastProgressPos;
        private float stuckTimer;
        private float pathfindUntil;
        private float scanTimer;
        private float safeTimer;
        private float waitCloseTimer;

        // Seconds spent stalled without getting closer.
        private float noProgress;
        private readonly Collider[] nearby = new Collider[96];
        private float lungeStart = -1f;
        private bool lungeChecked;
        private int scanMask;

        // Getting on top of something.
        private bool climbing;
        private float climbTime;
        private readonly RaycastHit[] surfaceHits = new RaycastHit[16];
        private int surfaceMask;

        // Going over whatever stopped it in the open, until it stands level on the far side.
        private bool traversing;
        private Vector3 traverseStart;
        private float chaseSpeed;

        // Mask for built pieces, looked up on first use.
        private int pieceMask;

        // Strength of the current lunge, eased from 1 back to 0.
        private float rush;

        private void Awake()
        {
            entity = GetComponent<HufsaEntity>();
            character = GetComponent<Character>();
            ai = GetComponent<BaseAI>();
            body = GetComponent<CapsuleCollider>();

            scanMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

            character.m_acceleration = 2f;

            SetSpeed(HufsaConfig.HunterSpeed.Value);
            lastProgressPos = transform.position;
        }

        private void FixedUpdate()
        {
            ZNetView view = entity.NView;
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            float dt = Time.fixedDeltaTime;

            // Vanishing or held still: it stops dead.
            if (entity.Vanishing || HufsaEntity.PhotoHold)
            {
                ai.StopMoving();
                return;
            }
            Vector3 pos = transform.position;

            // Forced spawns stay; everything else is bound to the Hufsa window.
            if (!entity.Forced && !HufsaEntity.IsHufsaTime(pos))
            {
                Leave();
                return;
            }

            Player prey = NearestPlayer(pos, huntableOnly: true, out float preyDist);
            if (!prey)
            {
                // No one huntable. It follows the nearest player anyway, and leaves once that
                // player has been safe long enough or has kept close long enough.
                Player safe = NearestPlayer(pos, huntableOnly: false, out float safeDist);
                if (!safe)
                {
                    Leave();
                    return;
                }

                safeTimer += dt;

                waitCloseTimer = safeDist <= HufsaConfig.SafeCloseDistance.Value ? waitCloseTimer + dt : 0f;

                if (safeTimer >= HufsaConfig.SafeSeconds.Value ||
                    waitCloseTimer >= HufsaConfig.SafeCloseSeconds.Value)
                {
                    // Tell the spawner who it left.
                    HufsaSpawner.ReportPreySafe(safe.GetOwner());
                    Leave();
                    return;
                }
                if (door)
                {
                    EndDoor(failed: false);
                }
                EndClimb();
                // Follows without using doors.
                Chase(safe, safeDist, dt, allowDoors: false);
                return;
            }

            waitCloseTimer = 0f;

            // A door it is using comes first.
            if (door)
            {
                safeTimer = 0f;
                UseDoor(prey, dt);
                return;
            }

            // Already climbing or going over something, or the prey is above it.
            if (climbing || traversing || WantsToClimb(prey, pos))
            {
                safeTimer = 0f;
                Climb(prey, dt);
                return;
            }
            if (noProgress > 12f)
            {
                // Long stalled: the time counts as safe, and after the usual wait it gives up.
                safeTimer += dt;
                if (safeTimer >= HufsaConfig.SafeSeconds.Value)
                {
                    HufsaSpawner.ReportPreySafe(prey.GetOwner());
                    Leave();
                    return;
                }
            }
            else
            {
                safeTimer = 0f;
            }

            Chase(prey, preyDist, dt);
        }

        private void Leave()
        {
            if (door)
            {
                EndDoor(failed: false);
            }
            EndClimb();
            EndGlide();
            ai.StopMoving();
            entity.Vanish();
        }

        /// <summary>True while it climbs or glides rather than walks.</summary>
        public bool Climbing => climbing || gliding;

        private bool WantsToClimb(Player prey, Vector3 pos)
        {
            Vector3 toPrey = prey.transform.position - pos;
            float yDiff = toPrey.y;
            toPrey.y = 0;
            return (yDiff > 2.5f && toPrey.magnitude < 12f) ||
                   (noProgress > 4f && yDiff > 1.2f);
        }

        /// <summary>Walks up whatever it hit rather than standing at the bottom of it.</summary>
        private void Climb(Player prey, float dt)
        {
            if (!climbing)
            {
                EndGlide();
                climbing = true;
                climbTime = 0;
                ai.StopMoving();
                character.SetMoveDir(Vector3.zero);
                if (character.m_body)
                {
                    character.m_body.isKinematic = true;
                }
                if (surfaceMask == 0)
                {
                    surfaceMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");
                }
            }
            climbTime += dt;

            Vector3 pos = transform.position;
            Vector3 preyPos = prey.transform.position;
            Vector3 toGoal = preyPos - pos;
            float rise = toGoal.y;
            toGoal.y = 0;
            Vector3 fwd = toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : transform.forward;
            if (toGoal.sqrMagnitude > 0.01f)
            {
                TurnTowards(fwd, dt);
            }

            // Climbing speed upward, and half again as fast across.
            float up = HufsaConfig.ClimbSpeed.Value;
            float across = up * 1.5f;

            // Going over something it keeps up with the chase.
            if (traversing)
            {
                up = Mathf.Max(up, chaseSpeed * 0.7f);
                across = Mathf.Max(across, chaseSpeed);
            }

            // Surfaces are probed from above both the hunter and the prey.
            float probeHeight = Mathf.Max(pos.y, preyPos.y) + 8f;
            float groundHere = SurfaceAt(pos, probeHeight);
            float groundAhead = SurfaceAt(pos + fwd * 1.2f, probeHeight);

            Vector3 next = pos;
            bool onSurface;
            if (toGoal.magnitude > 1.4f && groundAhead > pos.y + 0.4f)
            {
                // A wall ahead: go straight up.
                next.y += up * dt;
            }
            else if (toGoal.magnitude > 1.4f)
            {
                // Move across, rising quickly onto higher surfaces and settling onto lower ones.
                next += fwd * across * dt;
                float top = SurfaceAt(next, probeHeight);
                next.y = top > next.y
                    ? Mathf.MoveTowards(next.y, top, up * 2f * dt)
                    : Mathf.MoveTowards(next.y, top, 3f * dt);
            }
            else
            {
                next.y = Mathf.MoveTowards(next.y, groundHere, 3f * dt);
            }
            if (character.m_body)
            {
                character.m_body.position = next;
            }
            transform.position = next;

            onSurface = Mathf.Abs(next.y - SurfaceAt(next, probeHeight)) < 0.3f;

            // Going over ends once it stands level some way past where it started. The climb
            // ends on a surface once the prey is no longer above it.
            if (traversing)
            {
                Vector3 along = next - traverseStart;
                along.y = 0;
                if ((onSurface && along.magnitude > 3f && groundAhead <= next.y + 0.4f) || climbTime > 12f)
                {
                    traversing = false;
                }
            }
            if (!traversing && rise < 1f && onSurface)
            {
                EndClimb();
            }
            else if (climbTime > 60f)
            {
                HufsaSpawner.ReportPreySafe(prey.GetOwner());
                Leave();
            }
        }

        private void StartTraverse()
        {
            traversing = true;
            traverseStart = transform.position;
            HufsaPlugin.Log.LogInfo("Hufsa is going over what's in its way");
        }

        private Door door;
        private DoorStep doorStep;
        private float doorStepTime;
        private bool doorPushed;
        private Vector3 doorOutside;
        private Vector3 doorInside;
        private Door lastFailedDoor;
        private float normalRadius = -1f;
        private readonly Collider[] doorHits = new Collider[128];

        /// <summary>Whether a built piece stands just ahead.</summary>
        private bool BuildingAhead(Vector3 pos, Vector3 dir)
        {
            if (pieceMask == 0)
            {
                pieceMask = LayerMask.GetMask("piece");
            }
            Vector3 probe = pos + dir * 2f + Vector3.up * 1.2f;
            int n = Physics.OverlapSphereNonAlloc(probe, 1.3f, doorHits, pieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = doorHits[i];
                if (c && c != body && c.GetComponentInParent<Piece>())
                {
                    return true;
                }
            }
            return false;
        }

        private void EndClimb()
        {
            traversing = false;
            if (!climbing)
            {
                return;
            }
            climbing = false;
            noProgress = 0;
            lastProgressPos = transform.position;
            if (character.m_body)
            {
                character.m_body.isKinematic = false;
                character.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>The height of the highest surface under a point, taken from colliders so it
        /// climbs what has been built; trees and characters are skipped. Falls back to the
        /// terrain height when nothing is hit.</summary>
        private float SurfaceAt(Vector3 p, float fromHeight)
        {
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, fromHeight, p.z), Vector3.down, surfaceHits, fromHeight - p.y + 30f, surfaceMask, QueryTriggerInteraction.Ignore);
            float best = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = surfaceHits[i].collider;
                if (!c || c == body || c.GetComponentInParent<TreeBase>() || c.GetComponentInParent<Character>())
                {
                    continue;
                }
                best = Mathf.Max(best, surfaceHits[i].point.y);
            }
            if (best > float.MinValue)
            {
                return best;
            }
            return ZoneSystem.instance.GetGroundHeight(p, out float ground) ? ground : p.y;
        }

        private static Player NearestPlayer(Vector3 pos, bool huntableOnly, out float distance)
        {
            Player best = null;
            distance = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead())
                {
                    continue;
                }
                if (huntableOnly && !HufsaHuntState.IsHuntable(p))
                {
                    continue;
                }
                float d = Vector3.Distance(p.transform.position, pos);
                if (d < distance)
                {
                    distance = d;
                    best = p;
                }
            }
            return best;
        }

        private float RushBlend(float dist, float normal, float dt)
        {
            // The lunge flag is read once and cleared.
            if (!lungeChecked)
            {
                lungeChecked = true;
                ZNetView view = entity.NView;
                if (view && view.IsValid() && view.GetZDO().GetBool(LungeKey, false))
                {
                    lungeStart = Time.time;
                    rush = 1f;
                    view.GetZDO().Set(LungeKey, false);
                }
            }

            // The lunge holds while it lasts and the prey is not yet near; after that it eases off.
            if (rush <= 0f)
            {
                return normal;
            }
            bool keeping = Time.time - lungeStart < HufsaConfig.LungeSeconds.Value &&
                           dist >= HufsaConfig.LungeStopDistance.Value;
            if (!keeping)
            {
                rush = Mathf.MoveTowards(rush, 0f, dt / Mathf.Max(0.1f, HufsaConfig.RushEaseOut.Value));
            }

            // Smoothstep, so the push eases off instead of stopping dead.
            float shaped = rush * rush * (3f - 2f * rush);
            return Mathf.Lerp(normal, Mathf.Max(normal, HufsaConfig.LungeSpeed.Value), shaped);
        }

        private void Chase(Player target, float dist, float dt, bool allowDoors = true)
        {
            Vector3 pos = transform.position;
            Vector3 toTarget = target.transform.position - pos;
            toTarget.y = 0;
            if (toTarget.sqrMagnitude > 0.01f)
            {
                character.SetLookDir(toTarget.normalized, 0f);
            }

            // The further it is from its target, the faster it closes, up to a cap.
            float speed = HufsaConfig.HunterSpeed.Value;
            float closeness = HufsaConfig.HunterCloseDistance.Value;
            if (dist > closeness)
            {
                speed *= Mathf.Exp((dist - closeness) / Mathf.Max(HufsaConfig.HunterSpeedScale.Value, 1f));
            }
            speed = Mathf.Min(speed, HufsaConfig.HunterMaxSpeed.Value);
            chaseSpeed = RushBlend(dist, speed, dt);
            SetSpeed(chaseSpeed);

            // Within arm's reach, or with open ocean ahead, it stops.
            if (toTarget.magnitude < 1.6f || OceanAhead(pos, toTarget.normalized))
            {
                if (gliding)
                {
                    GlideOverWater(Vector3.zero, dt);
                }
                else
                {
                    ai.StopMoving();
                    character.SetMoveDir(Vector3.zero);
                }
                stuckTimer = 0f;
                lastProgressPos = pos;
                return;
            }

            // Water under it or just ahead: glide across rather than swim.
            if (Wet(pos) || Wet(pos + toTarget.normalized * 2.5f))
            {
                GlideOverWater(toTarget.normalized, dt);
                stuckTimer = 0f;
                lastProgressPos = pos;
                return;
            }

            if (gliding)
            {
                EndGlide();
            }

            scanTimer -= dt;
            if (scanTimer <= 0f)
            {
                IgnoreNatureAround(pos);
                scanTimer = 0.5f;
            }

            if (Time.time < pathfindUntil)
            {
                ai.MoveTo(dt, target.transform.position, 1.6f, false);
            }
            else
            {
                character.SetMoveDir(toTarget.normalized);
            }

            stuckTimer += dt;
            if (stuckTimer > StuckCheckSeconds)
            {
                Vector3 moved = pos - lastProgressPos;
                moved.y = 0;

                // Under pathfinding any movement counts as progress; walking straight, only
                // movement towards the target does.
                bool stalled = Time.time < pathfindUntil
                    ? moved.sqrMagnitude < 0.25f
                    : Vector3.Dot(moved, toTarget.normalized) < 0.6f;

                if (stalled && dist > 3f)
                {
                    // In the open it goes over what stops it; at a building it looks for a door,
                    // and otherwise falls back to pathfinding for a while.
                    if (allowDoors && !BuildingAhead(pos, toTarget.normalized))
                    {
                        StartTraverse();
                    }
                    else if (!allowDoors || !TryGoForDoor(target))
                    {
                        pathfindUntil = Time.time + PathfindSeconds;
                    }
                    noProgress += stuckTimer;
                }
                else
                {
                    noProgress = 0;
                }
                lastProgressPos = pos;
                stuckTimer = 0f;
            }
        }

        private bool TryGoForDoor(Player prey)
        {
            // The prey has gone inside something. Pick the door near them with the shortest
            // route through it; doors needing a key and doors that failed before are skipped.
            int doorMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default");
            int n = Physics.OverlapSphereNonAlloc(prey.transform.position, 25f, doorHits, doorMask, QueryTriggerInteraction.Collide);
            Vector3 pos = transform.position;

            Vector3 preyPos = prey.transform.position;
            Door best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = doorHits[i];
                Door d = c ? c.GetComponentInParent<Door>() : null;
                if (!d || d == lastFailedDoor || d.m_keyItem || !d.m_nview || !d.m_nview.IsValid())
                {
                    continue;
                }
                // Scored by the route through it, so a door across the yard does not win.
                float score = Vector3.Distance(pos, d.transform.position) +
                              Vector3.Distance(d.transform.position, preyPos);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = d;
                }
            }
            if (!best)
            {
                return false;
            }

            // Outside is whichever side the hunter is on now.
            Vector3 doorPos = best.transform.position;
            Vector3 normal = best.transform.forward;
            normal.y = 0;
            normal.Normalize();
            float hunterSide = Vector3.Dot(pos - doorPos, normal) >= 0f ? 1f : -1f;
            doorOutside = doorPos + normal * hunterSide * 1.8f;
            doorInside = doorPos - normal * hunterSide * 2.2f;
            door = best;
            doorStep = DoorStep.Approach;
            doorStepTime = 0f;

            HufsaPlugin.Log.LogInfo("Hufsa is going for the door");
            return true;
        }

        private void UseDoor(Player prey, float dt)
        {
            if (!door || !door.m_nview || !door.m_nview.IsValid())
            {
                EndDoor(failed: false);
                return;
            }

            doorStepTime += dt;
            Vector3 pos = transform.position;
            Vector3 flat = new Vector3(pos.x, 0, pos.z);

            switch (doorStep)
            {
                case DoorStep.Approach:
                    SetSpeed(HufsaConfig.HunterSpeed.Value * 1.3f);
                    ai.MoveTo(dt, doorOutside, 0.6f, false);
                    if (Vector3.Distance(flat, new Vector3(doorOutside.x, 0, doorOutside.z)) < 1.4f)
                    {
                        doorStep = DoorStep.Open;
                        doorStepTime = 0f;
                        doorPushed = false;
                    }
                    else if (doorStepTime > 25f)
                    {
                        EndDoor(failed: true);
                    }
                    break;

                case DoorStep.Open:
                    ai.StopMoving();
                    character.SetLookDir((door.transform.position - pos).normalized, 0f);

                    // Opens it once, away from the hunter, if it is closed.
                    if (!doorPushed && doorStepTime > 0.3f)
                    {
                        doorPushed = true;
                        if (door.m_nview.GetZDO().GetInt("state", 0) == 0)
                        {
                            door.Open(door.transform.position - pos);
                        }
                    }

                    if (doorStepTime > 1.2f)
                    {
                        // Slimmer body and no collision with the door while going through.
                        CapsuleCollider capsule = body as CapsuleCollider;
                        if (capsule)
                        {
                            if (normalRadius < 0f)
                            {
                                normalRadius = capsule.radius;
                            }
                            capsule.radius = 0.45f;
                        }
                        foreach (Collider c in door.GetComponentsInChildren<Collider>())
                        {
                            Physics.IgnoreCollision(body, c, ignore: true);
                        }
                        doorStep = DoorStep.Through;
                        doorStepTime = 0f;
                    }
                    break;

                case DoorStep.Through:
                    SetSpeed(HufsaConfig.HunterSpeed.Value);
                    Vector3 toInside = doorInside - pos;
                    toInside.y = 0;
                    if (toInside.magnitude < 0.8f || doorStepTime > 6f)
                    {
                        EndDoor(failed: toInside.magnitude >= 0.8f);
                    }
                    else
                    {
                        character.SetMoveDir(toInside.normalized);
                        character.SetLookDir(toInside.normalized, 0f);
                    }
                    break;
            }
        }

        private enum DoorStep { Approach, Open, Through }

        private void EndDoor(bool failed)
        {
            if (failed)
            {
                lastFailedDoor = door;
            }
            if (door && body)
            {
                foreach (Collider c in door.GetComponentsInChildren<Collider>())
                {
                    Physics.IgnoreCollision(body, c, ignore: false);
                }
            }
            door = null;

            CapsuleCollider capsule = body as CapsuleCollider;
            if (capsule && normalRadius > 0f)
            {
                capsule.radius = normalRadius;
            }
            normalRadius = -1f;

            noProgress = 0;
            stuckTimer = 0f;
            lastProgressPos = transform.position;
        }

        private void SetSpeed(float speed)
        {
            character.m_speed = speed;
            character.m_walkSpeed = speed;
            character.m_runSpeed = speed;
        }

        private static bool OceanAhead(Vector3 pos, Vector3 dir)
        {
            Vector3 probe = pos + dir * 2.5f;
            if (!Wet(probe))
            {
                return false;
            }
            return HufsaEntity.BiomeAt(probe) == Heightmap.Biome.Ocean;
        }

        private static bool Wet(Vector3 p)
        {
            return ZoneSystem.instance.GetGroundHeight(p, out float h) &&
                   h < ZoneSystem.instance.m_waterLevel - 0.4f;
        }

        private bool gliding;

        /// <summary>Crosses water as a flat glide, facing the way it goes and kept at the
        /// waterline or on the ground below it, whichever is higher.</summary>
        private void GlideOverWater(Vector3 dir, float dt)
        {
            if (!gliding)
            {
                gliding = true;
                ai.StopMoving();
                character.SetMoveDir(Vector3.zero);
                if (character.m_body)
                {
                    character.m_body.isKinematic = true;
                }
            }
            TurnTowards(dir, dt);

            // With a direction it moves forwards at the chase speed scaled for water; without
            // one it holds.
            Vector3 heading = dir.sqrMagnitude > 0.01f ? transform.forward : Vector3.zero;
            heading.y = 0;
            Vector3 pos = transform.position + heading.normalized * chaseSpeed * HufsaConfig.WaterSpeedFactor.Value * dt;

            bool hasGround = ZoneSystem.instance.GetGroundHeight(pos, out float floor);
            float waterLine = ZoneSystem.instance.m_waterLevel - 0.3f;
            float height = Mathf.Max(hasGround ? floor : transform.position.y, waterLine);
            pos.y = Mathf.MoveTowards(transform.position.y, height, 3f * dt);

            if (character.m_body)
            {
                character.m_body.position = pos;
            }
            transform.position = pos;
        }

        /// <summary>Turns towards a direction at the character's turn speed, rotating both the
        /// transform and the body.</summary>
        private void TurnTowards(Vector3 dir, float dt)
        {
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            character.SetLookDir(dir.normalized, 0f);
            Quaternion step = Quaternion.RotateTowards(
                transform.rotation,
                Quaternion.LookRotation(dir),
                character.m_turnSpeed * dt);
            transform.rotation = step;
            if (character.m_body)
            {
                character.m_body.rotation = step;
            }
        }

        private void EndGlide()
        {
            if (!gliding)
            {
                return;
            }
            gliding = false;
            if (character.m_body)
            {
                character.m_body.isKinematic = false;
                character.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>Trees, rocks and other nature around it are taken out of its collision so it
        /// runs straight through them; built pieces and characters still block it.</summary>
        private void IgnoreNatureAround(Vector3 pos)
        {
            if (!body)
            {
                return;
            }
            int n = Physics.OverlapSphereNonAlloc(pos + Vector3.up * 1.4f, 3.5f, nearby, scanMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = nearby[i];
                if (!c || c == body || c.GetComponentInParent<Piece>() || c.GetComponentInParent<Character>())
                {
                    continue;
                }
                if (!IsNature(c))
                {
                    continue;
                }
                Physics.IgnoreCollision(body, c, ignore: true);
            }
        }

        private static bool IsNature(Collider c)
        {
            return c.GetComponentInParent<TreeBase>() ||
                   c.GetComponentInParent<TreeLog>() ||
                   c.GetComponentInParent<Destructible>() ||
                   c.GetComponentInParent<MineRock>() ||
                   c.GetComponentInParent<MineRock5>() ||
                   c.GetComponentInParent<Pickable>();
        }
    }
}
