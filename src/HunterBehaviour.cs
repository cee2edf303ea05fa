/*
 * Drives the hunt once per physics step, and only on the client that owns the network object. It
 * reads the prey's owner id from the ZDO, then keeps, claims or switches the prey. It then hands
 * the step to exactly one movement mode: the retarget turn, a door crossing, a climb or traverse,
 * or the ordinary chase. The chase may itself glide over water or phase through building pieces.
 * These modes share the kinematic rigidbody, the capsule radius and a set of ignored collisions,
 * so each one has an End method that puts these back, and every switch between modes calls the
 * others' End first. Progress timers feed both prey switching and the decision to leave.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Chases one player at a time. The prey is stored on the ZDO, so a new
    /// owner picks the hunt up where it was; if the prey is gone or out of
    /// reach, Hufsa turns to another nearby player.
    /// </summary>
    internal class HunterBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Chase samples progress every this many seconds. After a failed straight run,
        /// PathfindSeconds is how long the AI pathfinder steers before direct steering takes over
        /// again.
        /// </summary>
        private const float StuckCheckSeconds = 2f;
        private const float PathfindSeconds = 6f;

        /// <summary>
        /// ZDO key that stores the prey's owner id as a long. 0 means no prey has been chosen yet,
        /// and whichever client owns the object reads the same value.
        /// </summary>
        public const string PreyKey = "hufsa_prey";

        private HufsaEntity entity;
        private Character character;
        private BaseAI ai;
        private Collider body;
        /// <summary>
        /// Position at the last progress sample. Chase measures movement against it every
        /// StuckCheckSeconds, and every mode end resets it so distance from before the mode is not
        /// counted.
        /// </summary>
        private Vector3 lastProgressPos;
        private float stuckTimer;
        private float pathfindUntil;
        private float scanTimer;
        /// <summary>
        /// Seconds the prey has been unreachable or unhuntable. Reaching SafeSeconds reports the
        /// prey safe and ends the hunt.
        /// </summary>
        private float safeTimer;
        /// <summary>
        /// Seconds an unhuntable player has stayed within SafeCloseDistance. It resets whenever
        /// they step farther away, so it has to build up in one unbroken stretch.
        /// </summary>
        private float waitCloseTimer;
        /// <summary>
        /// Accumulated seconds of failed progress samples. Above 4 a smaller rise is enough to
        /// start a climb, above StuckRetargetSeconds another player is sought, and above 12 the
        /// safe timer starts to run.
        /// </summary>
        private float noProgress;
        /// <summary>
        /// Time the start ease began. It stays -1 until the first EaseIn call sets it, and this
        /// class never resets it afterwards.
        /// </summary>
        private float easeStart = -1f;
        /// <summary>
        /// Reused overlap buffer for the nature scan. A NonAlloc query fills at most 96 entries and
        /// drops the rest.
        /// </summary>
        private readonly Collider[] nearby = new Collider[96];
        /// <summary>
        /// Building colliders whose collision with the body is switched off. RestorePhasedWalls
        /// switches them back once the phase is over and they are out of reach.
        /// </summary>
        private readonly List<Collider> phased = new List<Collider>();
        /// <summary>
        /// Shared by PieceBetween and SurfaceAt. Each raycast overwrites it, so its contents only
        /// hold until the next call.
        /// </summary>
        private readonly RaycastHit[] surfaceHits = new RaycastHit[16];
        /// <summary>
        /// Capsule radius saved before a door squeeze, or -1 when no squeeze is active. EndDoor
        /// restores the radius from it.
        /// </summary>
        private float normalRadius = -1f;
        /// <summary>
        /// Shared by TryGoForDoor, PhaseWalls and BuildingAhead. PhaseWalls only calls
        /// BuildingAhead after it has finished reading its own results.
        /// </summary>
        private readonly Collider[] doorHits = new Collider[128];

        // When the prey changes, Hufsa turns to the next one in jerks, then
        // stares before it hunts.
        private int scanMask;
        /// <summary>
        /// True while the turn toward a new prey runs. FixedUpdate does nothing else with that prey
        /// until it is cleared.
        /// </summary>
        private bool retargeting;
        private bool retargetStaring;
        /// <summary>
        /// Seconds left in the still pause before the next jerk.
        /// </summary>
        private float retargetHold;
        /// <summary>
        /// Degrees the current jerk may still turn. When it is used up, a new pause and a new 25 to
        /// 55 degree jerk are drawn.
        /// </summary>
        private float retargetJerkLeft;
        /// <summary>
        /// Time at which the stare ends and the hunt resumes.
        /// </summary>
        private float retargetHuntAt;

        // Tamed creatures near Hufsa are hurt.
        private float minionTimer;
        /// <summary>
        /// Damage is applied in half-second ticks. The per-second config value is multiplied by
        /// this tick length, so the damage rate per second does not depend on the tick.
        /// </summary>
        private const float MinionTick = 0.5f;

        // Buildings: when one stands between Hufsa and the prey for long
        // enough, it passes through.
        private float buildingCheck;
        /// <summary>
        /// Seconds a building has stood between Hufsa and the prey with no headway, added in
        /// samples of about 2 seconds. Reaching PassThroughBuildingsAfter starts a phase.
        /// </summary>
        private float buildingBlocked;
        /// <summary>
        /// Position at the last building sample, used to measure headway across the sample.
        /// </summary>
        private Vector3 buildingCheckPos;
        /// <summary>
        /// Hufsa is phasing while Time.time is below this. PhaseWalls extends it and EndPhase
        /// zeroes it.
        /// </summary>
        private float phaseUntil;
        /// <summary>
        /// Start of the current phase. PhaseWalls stops extending the phase 20 seconds after this.
        /// </summary>
        private float phaseStarted;
        /// <summary>
        /// Countdown between wall scans during a phase, which run 0.2 seconds apart.
        /// </summary>
        private float phaseScan;

        // Climbing: walls, rock ridges and whatever is in the way.
        private bool climbing;
        /// <summary>
        /// Seconds in the current climb. Over 12 a traverse is dropped, over twice
        /// StuckRetargetSeconds a prey switch is sought, and over 60 the hunt ends.
        /// </summary>
        private float climbTime;
        /// <summary>
        /// Set lazily on the first climb. SurfaceAt is only called from Climb, so it is set before
        /// any surface raycast runs.
        /// </summary>
        private int surfaceMask;
        /// <summary>
        /// Set when a straight run stalls with no building ahead. Climb then moves at no less than
        /// chase pace until it is on the far side.
        /// </summary>
        private bool traversing;
        private Vector3 traverseStart;
        /// <summary>
        /// Last eased speed from Chase. Traverse speed and glide speed are both derived from it.
        /// </summary>
        private float chaseSpeed;
        private int pieceMask;

        // Doors: a door without a key near the prey; Hufsa goes up to it,
        // opens it, and crosses through.
        private Door door;
        private DoorStep doorStep;
        private float doorStepTime;
        /// <summary>
        /// Ensures the door is nudged only once per Open step.
        /// </summary>
        private bool doorPushed;
        /// <summary>
        /// Standing point 1.8 units in front of the door on Hufsa's side. doorInside is 2.2 units
        /// past the door on the other side.
        /// </summary>
        private Vector3 doorOutside;
        private Vector3 doorInside;
        /// <summary>
        /// Door whose approach or crossing timed out; TryGoForDoor skips it. Only one door is
        /// remembered, so a newer failure replaces the older one.
        /// </summary>
        private Door lastFailedDoor;

        // Water: Hufsa glides over it.
        private bool gliding;

        /// <summary>
        /// Caches the sibling components used every step and the layer mask for nature scans. It
        /// sets the speed fields from config so the creature starts at hunter pace.
        /// </summary>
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

        /// <summary>
        /// The order of steps matters. Minion damage runs every step whatever the prey. Then the
        /// prey is resolved, and only one of retarget turn, no-prey follow, door, climb or chase
        /// runs. Each branch returns early, so two modes never steer in the same step.
        /// </summary>
        private void FixedUpdate()
        {
            ZNetView nview = entity.NView;
            if (!nview || !nview.IsValid() || !nview.IsOwner())
                return; // ownership moved: the new owner of this thing is what counts

            float dt = Time.fixedDeltaTime;
            // While vanishing or held, Hufsa only stops. No timers advance, so the hunt resumes
            // unchanged once it is released.
            if (entity.Vanishing || HufsaEntity.PhotoHold)
            {
                ai.StopMoving();
                return;
            }
            Vector3 pos = transform.position;
            // Outside its allowed time it leaves at once, unless it is forced.
            if (!entity.Forced && !HufsaEntity.IsHufsaTime(pos))
            {
                Leave();
                return;
            }

            // Turn speed from the config.
            character.m_turnSpeed = HufsaConfig.HunterTurnSpeed.Value;

            HurtMinions(pos, dt);

            // CurrentPrey may switch to another player here. That starts a retarget turn, which
            // the branch just below handles.
            Player prey = CurrentPrey(pos);
            if (prey && !HufsaHuntState.IsHuntable(prey))
                prey = null; // the prey is no longer huntable

            // float.MaxValue keeps later distance comparisons from passing when there is no prey.
            float distance = prey ? Vector3.Distance(prey.transform.position, pos) : float.MaxValue;

            if (prey && retargeting)
            {
                // After a prey switch: a few jerks, a stare, then the hunt.
                FaceNewPrey(prey, dt);
                return;
            }

            // With no huntable prey it still follows someone instead of standing idle. It follows
            // the stored player if that player is alive, and otherwise the nearest player of any
            // state.
            if (prey == null)
            {
                // No huntable prey: follow the stored or nearest player until
                // the safe time runs out.
                Player named = FindPrey(PreyUid);
                if (named == null || named.IsDead())
                    named = NearestPlayer(pos, false, null, out _);
                if (named == null)
                {
                    Leave();
                    return;
                }
                distance = Vector3.Distance(named.transform.position, pos);
                retargeting = false;
                safeTimer += dt;
                waitCloseTimer = distance <= HufsaConfig.SafeCloseDistance.Value ? waitCloseTimer + dt : 0f;
                // Both timers run only in this branch. For example, with SafeSeconds 30 it leaves
                // after 30 seconds of following, or sooner if the player stays within
                // SafeCloseDistance for SafeCloseSeconds.
                if (safeTimer >= HufsaConfig.SafeSeconds.Value ||
                    waitCloseTimer >= HufsaConfig.SafeCloseSeconds.Value)
                {
                    HufsaSpawner.ReportPreySafe(named.GetOwner());
                    Leave();
                    return;
                }
                // The door and climb modes serve a huntable prey, so they are cancelled. Passing
                // allowDoors false also keeps Chase from phasing, traversing or using doors, which
                // leaves direct walking and pathfinding.
                if (door)
                    EndDoor(false);
                EndClimb();
                Chase(named, distance, dt, allowDoors: false);
                return;
            }
            waitCloseTimer = 0f;

            // The building check runs before the door and climb branches, so a phase that starts
            // here has already cancelled them.
            CheckBuildingBlock(prey, pos, dt);
            if (door)
            {
                safeTimer = 0f;
                UseDoor(prey, dt);
                return;
            }
            // During a phase climbs are skipped, so Hufsa walks straight through instead of going
            // up the building.
            if (!Phasing)
            {
                // A climb already under way continues until Climb ends it itself.
                if (climbing || traversing || WantsToClimb(prey, pos))
                {
                    safeTimer = 0f;
                    Climb(prey, dt);
                    return;
                }
            }

            // The safe timer only counts up after more than 12 seconds of failed progress, and any
            // recovery clears it.
            if (noProgress > 12f)
            {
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

            Chase(prey, distance, dt);
        }

        /// <summary>
        /// Undoes every mode before vanishing, so the body is no longer kinematic and the capsule
        /// radius is restored.
        /// </summary>
        private void Leave()
        {
            if (door)
                EndDoor(false);
            EndClimb();
            EndGlide();
            ai.StopMoving();
            entity.Vanish();
        }

        /// <summary>
        /// Lets a caller set the prey before the first step. With an invalid view or no player
        /// nothing is stored, and CurrentPrey later claims the nearest huntable player.
        /// </summary>
        public static void SetPrey(ZNetView nview, Player prey)
        {
            if (nview && nview.IsValid() && prey)
                nview.GetZDO().Set(PreyKey, prey.GetOwner());
        }

        // ===== prey management =====

        private long PreyUid => entity.NView.GetZDO().GetLong(PreyKey, 0L);

        /// <summary>
        /// Matches by owner id across the loaded players. An id of 0 means unset and returns null
        /// without looping.
        /// </summary>
        private static Player FindPrey(long uid)
        {
            if (uid == 0L)
                return null;
            foreach (Player player in Player.GetAllPlayers())
                if (player && player.GetOwner() == uid)
                    return player;
            return null;
        }

        /// <summary>
        /// Returns the prey to chase this step. With no id stored it claims the nearest huntable
        /// player. Otherwise it keeps the stored prey unless a reason to drop it applies. Even then
        /// it switches only when another huntable player exists, so a lone player is never
        /// abandoned here.
        /// </summary>
        private Player CurrentPrey(Vector3 pos)
        {
            long uid = PreyUid;
            Player prey = FindPrey(uid);
            // For uid 0, FindPrey has already returned null, so this branch starts afresh.
            if (uid == 0L)
            {
                prey = NearestPlayer(pos, true, null, out _);
                if (prey)
                    entity.NView.GetZDO().Set(PreyKey, prey.GetOwner());
                return prey;
            }

            string why = null;
            // The reasons are checked in order, so a dead prey reports "is gone" even if it is
            // also teleporting.
            if (!prey || prey.IsDead())
                why = "is gone";
            else if (prey.IsTeleporting())
                why = "went through a portal";
            else if (!HufsaHuntState.IsHuntable(prey))
                why = "is safe";
            else if (noProgress > HufsaConfig.StuckRetargetSeconds.Value ||
                     (climbing && climbTime > HufsaConfig.StuckRetargetSeconds.Value * 2f))
                why = "is out of reach (stuck)";

            if (why == null)
                return prey;

            // The old prey is excluded, so the search cannot pick it again.
            Player next = NearestPlayer(pos, true, prey, out _);
            if (next == null)
                return prey; // no one else: keep the current prey

            HufsaPlugin.Log.LogInfo("Hufsa's prey " + why + ": it turns to another player");
            SwitchPrey(next);
            return next;
        }

        /// <summary>
        /// Writes the new id first so any owner sees it. It then cancels the door, climb and phase
        /// modes and clears every progress timer, so the old prey's failures do not count against
        /// the new one.
        /// </summary>
        private void SwitchPrey(Player next)
        {
            entity.NView.GetZDO().Set(PreyKey, next.GetOwner());
            HufsaSpawner.ReportPreyChanged(next.GetOwner());
            if (door)
                EndDoor(false);
            EndClimb();
            EndPhase();
            pathfindUntil = 0f;
            noProgress = 0f;
            stuckTimer = 0f;
            safeTimer = 0f;
            buildingBlocked = 0f;
            lastProgressPos = transform.position;
            // While gliding, or while the entity's GlideSpeed is above 0.6, Hufsa keeps moving
            // without the stop-and-turn.
            if (gliding || entity.GlideSpeed > 0.6f)
                return; // already under way: no stop to turn

            // It stops, jerks its way around, then hunts.
            retargeting = true;
            retargetStaring = false;
            // First pause before the first jerk, between 0.05 and 0.15 seconds.
            retargetHold = Random.Range(0.05f, 0.15f);
            retargetJerkLeft = Random.Range(25f, 55f);
        }

        /// <summary>
        /// Turns in bursts. It holds still for retargetHold, then rotates up to retargetJerkLeft
        /// degrees at RetargetTurnSpeed, then draws a new hold and jerk. Once within 2 degrees of
        /// the prey it stares for a random pause between RetargetPauseMin and RetargetPauseMax,
        /// then clears retargeting. Movement is stopped on every step.
        /// </summary>
        private void FaceNewPrey(Player prey, float dt)
        {
            ai.StopMoving();
            character.SetMoveDir(Vector3.zero);
            Vector3 toPrey = prey.transform.position - transform.position;
            toPrey.y = 0f;
            Vector3 forward = transform.forward;
            forward.y = 0f;
            // With the prey straight above or below, there is no flat direction to turn to, so the
            // turn is dropped.
            if (toPrey.sqrMagnitude < 0.01f || forward.sqrMagnitude < 0.01f)
            {
                retargeting = false;
                return;
            }
            if (retargetStaring)
            {
                // Facing its prey, it stares for a pause, then hunts.
                character.SetLookDir(forward.normalized, 0f);
                if (Time.time >= retargetHuntAt)
                    retargeting = false;
                return;
            }
            float angle = Vector3.Angle(forward, toPrey);
            if (angle < 2f)
            {
                retargetStaring = true;
                // Negative config values clamp to 0, and a maximum below the minimum collapses to
                // the minimum.
                float lo = Mathf.Max(0f, HufsaConfig.RetargetPauseMin.Value);
                retargetHuntAt = Time.time + Random.Range(lo, Mathf.Max(lo, HufsaConfig.RetargetPauseMax.Value));
                return;
            }
            if (retargetHold > 0f)
            {
                retargetHold -= dt;
                character.SetLookDir(forward.normalized, 0f);
                return;
            }
            // The step is the smallest of the per-step turn, what is left of this jerk and the
            // remaining angle, so it never overshoots. For example, speed 180, dt 0.02, 30 degrees
            // of jerk left and a 10 degree angle give a 3.6 degree step.
            float step = Mathf.Min(HufsaConfig.RetargetTurnSpeed.Value * dt, retargetJerkLeft, angle);
            Quaternion rot = Quaternion.RotateTowards(Quaternion.LookRotation(forward), Quaternion.LookRotation(toPrey), step);
            transform.rotation = rot;
            if (character.m_body)
                character.m_body.rotation = rot;
            character.SetLookDir(rot * Vector3.forward, 0f);
            retargetJerkLeft -= step;
            if (retargetJerkLeft <= 0f)
            {
                retargetHold = Random.Range(0.06f, 0.18f);
                retargetJerkLeft = Random.Range(25f, 55f);
            }
        }

        // ===== anything that hurts =====

        private void HurtMinions(Vector3 pos, float dt)
        {
            minionTimer += dt;
            if (minionTimer < MinionTick)
                return;
            minionTimer = 0f;
            float tickDamage = HufsaConfig.MinionDamage.Value * MinionTick;
            float range = HufsaConfig.MinionDamageRange.Value;
            // Zero or negative damage, or a zero or negative range, turns the damage off.
            if (tickDamage <= 0f || range <= 0f)
                return;

            foreach (Character victim in Character.GetAllCharacters())
            {
                if (!victim || victim == character || victim.IsPlayer() || victim.IsDead() || !victim.IsTamed())
                    continue;
                Vector3 delta = victim.transform.position - pos;
                if (delta.sqrMagnitude > range * range)
                    continue;
                // Distance is checked in 3D first. Then the vertical part is dropped, so the hit
                // pushes horizontally away from Hufsa.
                delta.y = 0f;
                HitData hit = new HitData();
                hit.m_damage.m_damage = tickDamage;
                hit.m_point = victim.GetCenterPoint();
                // A victim at Hufsa's own position gets Hufsa's forward as the hit direction.
                hit.m_dir = delta.sqrMagnitude > 0.01f ? delta.normalized : transform.forward;
                hit.m_hitType = HitData.HitType.Freezing;
                hit.SetAttacker(character);
                victim.Damage(hit);
            }
        }

        // ===== walls =====

        private bool Phasing => Time.time < phaseUntil;

        /// <summary>
        /// Samples every 2 seconds whether Hufsa gained ground on the prey. A sample counts as good
        /// with more than 1 unit of flat movement toward the prey. A bad sample with more than 2.5
        /// flat units left and a piece on the line between them adds the sample length to
        /// buildingBlocked; any other sample clears it. For example, with PassThroughBuildingsAfter
        /// 6, three bad samples in a row start a 3-second phase.
        /// </summary>
        private void CheckBuildingBlock(Player prey, Vector3 pos, float dt)
        {
            buildingCheck += dt;
            if (buildingCheck < 2f)
                return;

            float after = HufsaConfig.PassThroughBuildingsAfter.Value;
            Vector3 toPrey = prey.transform.position - pos;
            toPrey.y = 0f;
            Vector3 moved = pos - buildingCheckPos;
            moved.y = 0f;
            bool good = toPrey.sqrMagnitude > 0.01f && Vector3.Dot(moved, toPrey.normalized) > 1f;
            // No headway toward the prey with a building in between: after a
            // while it goes through.
            if (after > 0f && !Phasing && !good && toPrey.magnitude > 2.5f && PieceBetween(pos, prey.transform.position))
                buildingBlocked += buildingCheck;
            else
                buildingBlocked = 0f;

            buildingCheck = 0f;
            buildingCheckPos = pos;
            // A setting of 0 or less turns passing through off.
            if (after <= 0f || buildingBlocked < after)
                return;

            buildingBlocked = 0f;
            // Door and climb end first because a phase walks straight. Clearing pathfindUntil
            // makes Chase steer directly.
            if (door)
                EndDoor(false);
            EndClimb();
            pathfindUntil = 0f;
            phaseStarted = Time.time;
            phaseUntil = Time.time + 3f;
            HufsaPlugin.Log.LogInfo("Hufsa is passing through the building in its way");
        }

        /// <summary>
        /// Casts a ray between points 1.2 units above each position against the piece layer only,
        /// keeping at most 16 hits. Any hit collider with a Piece parent counts.
        /// </summary>
        private bool PieceBetween(Vector3 from, Vector3 to)
        {
            if (pieceMask == 0)
                pieceMask = LayerMask.GetMask("piece");
            Vector3 a = from + Vector3.up * 1.2f;
            Vector3 b = to + Vector3.up * 1.2f;
            int n = Physics.RaycastNonAlloc(a, (b - a).normalized, surfaceHits, Vector3.Distance(a, b), pieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = surfaceHits[i].collider;
                if (c && c != body && c.GetComponentInParent<Piece>())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every 0.2 seconds it collects piece colliders in a 2.8-unit sphere centred 1.5 ahead and
        /// 1.5 up. It skips colliders whose top is less than half a unit above its feet, such as
        /// floors, and turns off their collision with the body. Each collider is added to phased
        /// only once, so RestorePhasedWalls can turn it back on.
        /// </summary>
        private void PhaseWalls(Vector3 pos, Vector3 dir, float dt)
        {
            phaseScan -= dt;
            if (phaseScan > 0f)
                return;
            phaseScan = 0.2f;
            if (pieceMask == 0)
                pieceMask = LayerMask.GetMask("piece");
            int n = Physics.OverlapSphereNonAlloc(pos + dir * 1.5f + Vector3.up * 1.5f, 2.8f, doorHits, pieceMask, QueryTriggerInteraction.Ignore);
            bool sawWall = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = doorHits[i];
                if (!c || c == body || !c.GetComponentInParent<Piece>() || c.bounds.max.y < pos.y + 0.5f)
                    continue;
                sawWall = true;
                if (!phased.Contains(c))
                {
                    Physics.IgnoreCollision(body, c, true);
                    phased.Add(c);
                }
            }
            // Keep it phasing for as long as there is something to pass through.
            if ((sawWall || BuildingAhead(pos, dir)) && Time.time - phaseStarted < 20f)
                phaseUntil = Mathf.Max(phaseUntil, Time.time + 1.5f);
        }

        /// <summary>
        /// Runs only after the phase has ended. It restores colliders whose bounds are at least 3
        /// units (squared distance 9) from a point 1.5 above its feet, so Hufsa is not trapped in a
        /// wall it is still inside. Destroyed colliders are just dropped from the list. It walks
        /// the list backwards so RemoveAt skips no entries.
        /// </summary>
        private void RestorePhasedWalls(Vector3 pos)
        {
            if (Phasing)
                return;
            Vector3 here = pos + Vector3.up * 1.5f;
            for (int i = phased.Count - 1; i >= 0; i--)
            {
                Collider c = phased[i];
                if (c && c.bounds.SqrDistance(here) < 9f)
                    continue;
                if (c && body)
                    Physics.IgnoreCollision(body, c, false);
                phased.RemoveAt(i);
            }
        }

        /// <summary>
        /// Only ends the timer. Collisions come back later through RestorePhasedWalls.
        /// </summary>
        private void EndPhase()
        {
            phaseUntil = 0f;
        }

        // ===== climbing =====

        public bool Climbing => climbing || gliding;

        /// <summary>
        /// Climbs when the prey is more than 2.5 above and within 12 flat units, or when progress
        /// has failed for over 4 seconds and the prey is more than 1.2 above. For example, a prey
        /// on a 3-unit ledge 8 units away qualifies at once; the same ledge 20 units away only
        /// qualifies after a stall.
        /// </summary>
        private bool WantsToClimb(Player prey, Vector3 pos)
        {
            Vector3 toPrey = prey.transform.position - pos;
            float rise = toPrey.y;
            toPrey.y = 0f;
            return (rise > 2.5f && toPrey.magnitude < 12f) || (noProgress > 4f && rise > 1.2f);
        }

        /// <summary>
        /// Moves the body by hand while it is kinematic. It rises in place while the surface 1.2
        /// units ahead is more than 0.4 above its feet. Otherwise it moves toward the prey while
        /// easing onto the surface below, and within 1.4 flat units of the prey it settles down. It
        /// ends itself once it is not traversing, the prey is less than 1 above, and it is within
        /// 0.3 of the surface.
        /// </summary>
        private void Climb(Player prey, float dt)
        {
            if (!climbing)
            {
                EndGlide();
                climbing = true;
                climbTime = 0f;
                ai.StopMoving();
                character.SetMoveDir(Vector3.zero);
                // A kinematic body lets the direct position writes work without gravity or
                // collisions pushing back. EndClimb turns this off again.
                if (character.m_body)
                    character.m_body.isKinematic = true;
                // Terrain and static_solid (rock ridges), plus loose pieces.
                if (surfaceMask == 0)
                    surfaceMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");
            }
            climbTime += dt;

            // While climbing it keeps turning toward the prey.
            Vector3 from = transform.position;
            Vector3 to = prey.transform.position;
            Vector3 flatToPrey = to - from;
            float deltaY = flatToPrey.y;
            flatToPrey.y = 0f;
            Vector3 dir = flatToPrey.sqrMagnitude > 0.01f ? flatToPrey.normalized : transform.forward;
            if (flatToPrey.sqrMagnitude > 0.01f)
                TurnTowards(dir, dt);

            float rise = HufsaConfig.ClimbSpeed.Value;
            float advance = rise * 1.5f;
            if (traversing)
            {
                // Going over an obstacle: at least at the chase pace.
                rise = Mathf.Max(rise, chaseSpeed * 0.7f);
                advance = Mathf.Max(advance, chaseSpeed);
            }
            // Rays start 8 units above the higher of Hufsa and the prey, so surfaces up to the
            // prey's height are caught.
            float reference = Mathf.Max(from.y, to.y) + 8f;
            float ground = SurfaceAt(from, reference);
            float aheadGround = SurfaceAt(from + dir * 1.2f, reference);
            Vector3 next = from;
            if (flatToPrey.magnitude > 1.4f && aheadGround > from.y + 0.4f)
                next.y += rise * dt; // climbing the thing
            else if (flatToPrey.magnitude > 1.4f)
            {
                // Over the top: carry on forward, tracking the surface so it
                // lands on whatever it reached.
                next += dir * advance * dt;
                float landing = SurfaceAt(next, reference);
                // Rises toward a higher landing at twice the climb rate, and sinks toward a lower
                // one at 3 units per second.
                next.y = landing > next.y ? Mathf.MoveTowards(next.y, landing, rise * 2f * dt) : Mathf.MoveTowards(next.y, landing, 3f * dt);
            }
            else
            {
                next.y = Mathf.MoveTowards(next.y, ground, 3f * dt);
            }
            if (character.m_body)
                character.m_body.position = next;
            transform.position = next;

            bool onSurface = Mathf.Abs(next.y - SurfaceAt(next, reference)) < 0.3f;
            if (traversing)
            {
                Vector3 covered = next - traverseStart;
                covered.y = 0f;
                // On the far side and covered some ground, or it has been
                // going far too long.
                if ((onSurface && covered.magnitude > 3f && aheadGround <= next.y + 0.4f) || climbTime > 12f)
                    traversing = false;
            }

            // deltaY was measured before this step's move.
            if (!traversing && deltaY < 1f && onSurface)
            {
                EndClimb();
                return;
            }
            // A climb lasting over 60 seconds gives up on the hunt entirely.
            if (climbTime > 60f)
            {
                HufsaSpawner.ReportPreySafe(prey.GetOwner());
                Leave();
            }
        }

        /// <summary>
        /// Only sets the flag. The next FixedUpdate sees traversing and hands control to Climb.
        /// </summary>
        private void StartTraverse()
        {
            traversing = true;
            traverseStart = transform.position;
            HufsaPlugin.Log.LogInfo("Hufsa is going over what's in its way");
        }

        /// <summary>
        /// True when any building piece overlaps a 1.3-unit sphere 2 ahead and 1.2 up. Chase uses
        /// it to choose between going over an obstacle and trying a door.
        /// </summary>
        private bool BuildingAhead(Vector3 pos, Vector3 dir)
        {
            if (pieceMask == 0)
                pieceMask = LayerMask.GetMask("piece");
            Vector3 ahead = pos + dir * 2f + Vector3.up * 1.2f;
            int n = Physics.OverlapSphereNonAlloc(ahead, 1.3f, doorHits, pieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = doorHits[i];
                if (c && c != body && c.GetComponentInParent<Piece>())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Clears traversing even when not climbing, because StartTraverse sets the flag before
        /// Climb has run. Progress counters are reset so climbing time does not count as being
        /// stuck.
        /// </summary>
        private void EndClimb()
        {
            traversing = false;
            if (!climbing)
                return;
            climbing = false;
            noProgress = 0f;
            lastProgressPos = transform.position;
            if (character.m_body)
            {
                character.m_body.isKinematic = false;
                // Zeroing the velocity keeps leftover motion from carrying over when physics takes
                // over again.
                character.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>Height of the highest surface under this point, ignoring
        /// the creature's own body, trees and characters; the ground height
        /// when nothing is hit.</summary>
        private float SurfaceAt(Vector3 p, float fromHeight)
        {
            // Casts down from fromHeight to 30 units below the point. The highest accepted hit
            // wins, so a roof over a floor counts as the surface.
            int hits = Physics.RaycastNonAlloc(new Vector3(p.x, fromHeight, p.z), Vector3.down,
                surfaceHits, fromHeight - p.y + 30f, surfaceMask, QueryTriggerInteraction.Ignore);
            float best = float.MinValue;
            for (int i = 0; i < hits; i++)
            {
                Collider c = surfaceHits[i].collider;
                if (!c || c == body || c.GetComponentInParent<TreeBase>() || c.GetComponentInParent<Character>())
                    continue;
                best = Mathf.Max(best, surfaceHits[i].point.y);
            }
            if (best > float.MinValue)
                return best;
            return ZoneSystem.instance.GetGroundHeight(p, out float height) ? height : p.y;
        }

        // ===== prey selection =====

        private static Player NearestPlayer(Vector3 pos, bool huntableOnly, Player except, out float distance)
        {
            Player best = null;
            distance = float.MaxValue;
            foreach (Player player in Player.GetAllPlayers())
            {
                // Dead players, teleporting players and the excluded player are never picked;
                // huntableOnly also skips unhuntable players. On a tie, the first player found is
                // kept.
                if (!player || player.IsDead() || player == except || player.IsTeleporting())
                    continue;
                if (huntableOnly && !HufsaHuntState.IsHuntable(player))
                    continue;
                float d = Vector3.Distance(player.transform.position, pos);
                if (d < distance)
                {
                    distance = d;
                    best = player;
                }
            }
            return best;
        }

        // ===== movement =====

        /// <summary>Departs at a walk and builds speed over the start ease,
        /// instead of lunging at full pace from where it appeared.</summary>
        private float EaseIn(float speed)
        {
            // Set on the first call, so the ease runs from the first chase step.
            if (easeStart < 0f)
                easeStart = Time.time;
            // Smoothstep of the elapsed fraction. With StartEaseSeconds 4, two seconds in gives t
            // 0.5 and half speed, and full speed comes from 4 seconds on. The 0.1 floor avoids
            // dividing by zero.
            float t = Mathf.Clamp01((Time.time - easeStart) / Mathf.Max(0.1f, HufsaConfig.StartEaseSeconds.Value));
            return speed * t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Steers toward the target and picks one action in order: stop at the prey or before open
        /// ocean, glide over water, walk straight during a phase, or walk directly or by
        /// pathfinding. Every 2 seconds it checks progress and escalates a stall to a traverse, a
        /// door or pathfinding.
        /// </summary>
        private void Chase(Player target, float dist, float dt, bool allowDoors = true)
        {
            Vector3 pos = transform.position;
            Vector3 toTarget = target.transform.position - pos;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.01f)
                character.SetLookDir(toTarget.normalized, 0f);

            float closeRange = HufsaConfig.HunterCloseDistance.Value;
            float speed = HufsaConfig.HunterSpeed.Value;
            if (dist > closeRange) // farther out, the run is faster still
                speed *= Mathf.Exp((dist - closeRange) / Mathf.Max(HufsaConfig.HunterSpeedScale.Value, 1f));
            speed = Mathf.Min(speed, HufsaConfig.HunterMaxSpeed.Value);
            chaseSpeed = EaseIn(speed);
            SetSpeed(chaseSpeed);

            // Within 1.6 flat units it stops. The progress sample is reset, so waiting there does
            // not count as being stuck.
            if (toTarget.magnitude < 1.6f || OceanAhead(pos, toTarget.normalized))
            {
                // Open ocean ahead or at the prey: stop and wait.
                if (gliding)
                    GlideOverWater(Vector3.zero, dt);
                else
                {
                    ai.StopMoving();
                    character.SetMoveDir(Vector3.zero);
                }
                stuckTimer = 0f;
                lastProgressPos = pos;
                return;
            }

            // Wet looks at ground height, not at the water surface: ground more than 0.4 below
            // water level counts.
            if (Wet(pos) || Wet(pos + toTarget.normalized * 2.5f))
            {
                // Water underfoot or just ahead: glide over it.
                GlideOverWater(toTarget.normalized, dt);
                stuckTimer = 0f;
                lastProgressPos = pos;
                return;
            }
            if (gliding)
                EndGlide();

            // Occasionally keep the nature in its way from blocking it.
            scanTimer -= dt;
            // Every 0.5 seconds it drops collisions with nature and restores walls it has left
            // behind.
            if (scanTimer <= 0f)
            {
                IgnoreNatureAround(pos);
                RestorePhasedWalls(pos);
                scanTimer = 0.5f;
            }

            // Only when allowDoors is true, so the no-prey follow never phases.
            if (Phasing && allowDoors)
            {
                // Through the wall, straight at the prey.
                character.SetMoveDir(toTarget.normalized);
                PhaseWalls(pos, toTarget.normalized, dt);
                stuckTimer = 0f;
                noProgress = 0f;
                lastProgressPos = pos;
                return;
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
                moved.y = 0f;
                // While pathfinding the route may bend, so any movement of 0.5 units (squared
                // 0.25) counts as progress. Walking straight needs 0.6 units along the prey
                // direction. stalled is set when the sample falls short of this.
                bool stalled = Time.time < pathfindUntil
                    ? moved.sqrMagnitude < 0.25f
                    : Vector3.Dot(moved, toTarget.normalized) < 0.6f;
                // Within 3 units of the target no stall is counted.
                if (stalled && dist > 3f)
                {
                    // Stuck: with no building ahead it goes over the obstacle;
                    // otherwise it tries a door, then pathfinding.
                    if (allowDoors && !BuildingAhead(pos, toTarget.normalized))
                        StartTraverse();
                    else if (!allowDoors || !TryGoForDoor(target))
                        pathfindUntil = Time.time + PathfindSeconds;
                    // noProgress grows by the sample length, so six failed 2-second samples pass
                    // the 12-second mark.
                    noProgress += stuckTimer;
                }
                else
                {
                    noProgress = 0f;
                }
                lastProgressPos = pos;
                stuckTimer = 0f;
            }
        }

        // ===== doors =====

        private enum DoorStep { Approach, Open, Through }

        /// <summary>
        /// Searches for doors within 25 units of the prey, trigger colliders included, and examines
        /// at most 128 colliders. It skips doors with a key item, the last failed door and invalid
        /// doors. Of the rest it picks the one with the shortest path from Hufsa to the door to the
        /// prey.
        /// </summary>
        private bool TryGoForDoor(Player prey)
        {
            int doorMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default");
            int n = Physics.OverlapSphereNonAlloc(prey.transform.position, 25f, doorHits, doorMask, QueryTriggerInteraction.Collide);
            Vector3 me = transform.position;
            Vector3 preyPos = prey.transform.position;

            Door best = null;
            float bestCost = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Door candidate = doorHits[i] ? doorHits[i].GetComponentInParent<Door>() : null;
                if (candidate == null || candidate == lastFailedDoor || candidate.m_keyItem || candidate.m_nview == null || !candidate.m_nview.IsValid())
                    continue;
                float cost = Vector3.Distance(me, candidate.transform.position) + Vector3.Distance(candidate.transform.position, preyPos);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = candidate;
                }
            }
            if (best == null)
                return false;

            Vector3 normal = best.transform.forward;
            normal.y = 0f;
            normal.Normalize();
            // side tells which side of the door plane Hufsa is on, judged by the door's flat
            // forward. Standing behind the door gives -1, so doorOutside lies behind it and
            // doorInside in front.
            float side = Vector3.Dot(me - best.transform.position, normal) >= 0f ? 1f : -1f;
            doorOutside = best.transform.position + normal * side * 1.8f;
            doorInside = best.transform.position - normal * side * 2.2f;
            door = best;
            doorStep = DoorStep.Approach;
            doorStepTime = 0f;
            HufsaPlugin.Log.LogInfo("Hufsa is going for the door");
            return true;
        }

        /// <summary>
        /// Runs three steps. First it walks to doorOutside at 1.3 times hunter speed, and fails
        /// after 25 seconds. Then it stands and nudges the door once after 0.3 seconds, and after
        /// 1.2 seconds shrinks the capsule and ignores the door's colliders. Finally it walks to
        /// doorInside, ending on arrival within 0.8 or failing after 6 seconds.
        /// </summary>
        private void UseDoor(Player prey, float dt)
        {
            if (door == null || door.m_nview == null || !door.m_nview.IsValid())
            {
                EndDoor(false);
                return;
            }
            doorStepTime += dt;
            Vector3 pos = transform.position;
            Vector3 flat = new Vector3(pos.x, 0f, pos.z);

            switch (doorStep)
            {
                case DoorStep.Approach:
                    SetSpeed(HufsaConfig.HunterSpeed.Value * 1.3f);
                    ai.MoveTo(dt, doorOutside, 0.6f, false);
                    if (Vector3.Distance(flat, new Vector3(doorOutside.x, 0f, doorOutside.z)) < 1.4f)
                    {
                        doorStep = DoorStep.Open;
                        doorStepTime = 0f;
                        doorPushed = false;
                    }
                    else if (doorStepTime > 25f)
                        EndDoor(true);
                    break;

                case DoorStep.Open:
                    ai.StopMoving();
                    character.SetLookDir((door.transform.position - pos).normalized, 0f);
                    if (!doorPushed && doorStepTime > 0.3f)
                    {
                        doorPushed = true;
                        // Only a closed door is opened: an open one must not
                        // be toggled shut by a second nudge.
                        if (door.m_nview.GetZDO().GetInt("state", 0) == 0)
                            door.Open(door.transform.position - pos);
                    }
                    if (doorStepTime > 1.2f)
                    {
                        // Through the opening: narrower, and no fight with the
                        // door panel or its frame.
                        CapsuleCollider capsule = body as CapsuleCollider;
                        if (capsule)
                        {
                            if (normalRadius < 0f)
                                normalRadius = capsule.radius;
                            capsule.radius = 0.45f;
                        }
                        foreach (Collider dc in door.GetComponentsInChildren<Collider>())
                        {
                            Physics.IgnoreCollision(body, dc, true);
                            phased.Add(dc); // back on through RestorePhasedWalls once past it
                        }
                        doorStep = DoorStep.Through;
                        doorStepTime = 0f;
                    }
                    break;

                case DoorStep.Through:
                    SetSpeed(HufsaConfig.HunterSpeed.Value);
                    Vector3 to = doorInside - pos;
                    to.y = 0f;
                    if (to.magnitude < 0.8f || doorStepTime > 6f)
                        EndDoor(to.magnitude >= 0.8f);
                    else
                    {
                        character.SetMoveDir(to.normalized);
                        character.SetLookDir(to.normalized, 0f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Restores the capsule radius if a squeeze happened, and clears the progress samples so
        /// door time does not count as being stuck. Only timeouts pass true, which bars this door
        /// from the next search.
        /// </summary>
        private void EndDoor(bool failed)
        {
            if (failed)
                lastFailedDoor = door;
            door = null;
            CapsuleCollider capsule = body as CapsuleCollider;
            if (capsule && normalRadius > 0f)
                capsule.radius = normalRadius;
            normalRadius = -1f;
            noProgress = 0f;
            stuckTimer = 0f;
            lastProgressPos = transform.position;
        }

        /// <summary>
        /// All three speed fields get the same value, so walking and running never differ.
        /// </summary>
        private void SetSpeed(float speed)
        {
            character.m_speed = speed;
            character.m_walkSpeed = speed;
            character.m_runSpeed = speed;
        }

        /// <summary>
        /// Ocean water 2.5 units ahead stops the chase. Water in any other biome is glided over
        /// instead.
        /// </summary>
        private static bool OceanAhead(Vector3 pos, Vector3 dir)
        {
            Vector3 ahead = pos + dir * 2.5f;
            return Wet(ahead) && HufsaEntity.BiomeAt(ahead) == Heightmap.Biome.Ocean;
        }

        /// <summary>
        /// Returns false where no ground height is available.
        /// </summary>
        private static bool Wet(Vector3 p)
        {
            return ZoneSystem.instance.GetGroundHeight(p, out float height) &&
                   height < ZoneSystem.instance.m_waterLevel - 0.4f;
        }

        /// <summary>Crosses water with the body kinematic, keeping to the
        /// water surface or the ground beneath, whichever is higher.</summary>
        private void GlideOverWater(Vector3 dir, float dt)
        {
            if (!gliding)
            {
                gliding = true;
                ai.StopMoving();
                character.SetMoveDir(Vector3.zero);
                if (character.m_body)
                    character.m_body.isKinematic = true;
            }
            TurnTowards(dir, dt);
            Vector3 pos = transform.position;
            Vector3 head = dir.sqrMagnitude > 0.01f ? transform.forward : Vector3.zero;
            head.y = 0f;
            Vector3 next = pos + head.normalized * chaseSpeed * HufsaConfig.WaterSpeedFactor.Value * dt;
            float floor = ZoneSystem.instance.GetGroundHeight(next, out float height) ? height : pos.y;
            float surface = Mathf.Max(floor, ZoneSystem.instance.m_waterLevel - 0.3f);
            next.y = Mathf.MoveTowards(pos.y, surface, 3f * dt);
            if (character.m_body)
                character.m_body.position = next;
            transform.position = next;
        }

        /// <summary>Turning through the body as well as the AI's look, so the
        /// creature's model swings around with the rest of it instead of the
        /// physics putting it back every fixed step.</summary>
        private void TurnTowards(Vector3 dir, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
                return;
            character.SetLookDir(dir.normalized, 0f);
            Quaternion rot = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), character.m_turnSpeed * dt);
            transform.rotation = rot;
            if (character.m_body)
                character.m_body.rotation = rot;
        }

        /// <summary>
        /// Makes the body non-kinematic again and clears its velocity only if a glide was active.
        /// </summary>
        private void EndGlide()
        {
            if (!gliding)
                return;
            gliding = false;
            if (character.m_body)
            {
                character.m_body.isKinematic = false;
                character.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>Hufsa passes through trees, logs, destructibles, rocks and
        /// pickables around it; building pieces and characters stay solid.</summary>
        private void IgnoreNatureAround(Vector3 pos)
        {
            if (!body)
                return;
            int count = Physics.OverlapSphereNonAlloc(pos + Vector3.up * 1.4f, 3.5f, nearby, scanMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = nearby[i];
                if (!c || c == body || c.GetComponentInParent<Piece>() || c.GetComponentInParent<Character>())
                    continue;
                if (!IsNature(c))
                    continue;
                Physics.IgnoreCollision(body, c, true);
            }
        }

        /// <summary>
        /// A collider counts when any parent carries one of these components.
        /// </summary>
        private static bool IsNature(Collider c)
        {
            return c.GetComponentInParent<TreeBase>() || c.GetComponentInParent<TreeLog>() ||
                   c.GetComponentInParent<Destructible>() || c.GetComponentInParent<MineRock>() ||
                   c.GetComponentInParent<MineRock5>() || c.GetComponentInParent<Pickable>();
        }
    }
}
