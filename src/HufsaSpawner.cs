/*
 * Runs only on the server and drives a single shared hunt plus per-player Watcher visits. Once a
 * second it refreshes the player list, advances the hunt state and brings back vanished Watchers.
 * On a longer interval it detects nightfall and rolls spawns for each player. The server never
 * creates a creature itself: it sends a routed request to the chosen player's client, and that
 * client picks a hidden spot around its own player and instantiates the creature there. Clients
 * report deaths, prey changes, safety, vanished Watchers, night-hunt requests and dread counts
 * back through routed calls that only the server acts on. CollectTargets must run before HuntTick,
 * TrySpawnFor or OnNightHunt, because they all read the shared target list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    internal class HufsaSpawner : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and read by the RPC handlers, which do nothing while it is null.
        /// </summary>
        private static HufsaSpawner instance;

        // a Watcher vanished near this player; when it may come back
        private readonly Dictionary<long, float> respawnAt = new Dictionary<long, float>();
        /// <summary>
        /// Accumulates frame time; at one second it is reset and drives the hunt tick and the
        /// Watcher respawns.
        /// </summary>
        private float respawnTimer;
        /// <summary>
        /// Accumulates frame time toward the configured spawn check interval, which runs the
        /// nightfall check and the spawn rolls.
        /// </summary>
        private float timer;
        /// <summary>
        /// Night state at the previous spawn check; a change from false to true counts as
        /// nightfall.
        /// </summary>
        private bool wasNight;
        /// <summary>
        /// Counts the nightfalls seen since this component started; the per-night records for night
        /// hunts and Watchers compare against it.
        /// </summary>
        private int nightNumber;

        // -- the Hunt ---------------------------------------------------
        private bool huntActive;
        /// <summary>
        /// Uid of the hunted player; changed by StartHunt, AdoptHunter and the clients' prey-change
        /// reports.
        /// </summary>
        private long huntPrey;
        /// <summary>
        /// Time.time when the hunt began; a Hunter must appear within 20 seconds of it.
        /// </summary>
        private float huntStarted;
        /// <summary>
        /// While false, a missing Hunter means it never appeared rather than that it lost its prey.
        /// </summary>
        private bool hunterSeen;
        private Vector3 lastPreyPos;
        private float lastPreyJump = -999f; // when the prey last jumped far (a teleport)
        /// <summary>
        /// Time at which a pending retarget fires; negative means none is pending.
        /// </summary>
        private float retargetAt = -1f;
        /// <summary>
        /// The player left out of the next retarget: the one who died, became safe or left the
        /// game.
        /// </summary>
        private long retargetExclude;
        /// <summary>
        /// When true, the retarget only considers players within the configured radius of
        /// retargetCentre; only a death sets it.
        /// </summary>
        private bool retargetNear;
        private Vector3 retargetCentre;
        /// <summary>
        /// Set by a prey death, so that once the Hunter is gone the hunt ends instead of following.
        /// </summary>
        private bool huntKilled;
        /// <summary>
        /// Time at which a lost prey is checked again; negative means no follow is pending.
        /// </summary>
        private float followAt = -1f;
        /// <summary>
        /// Time at which the followed prey was first found unhuntable; negative until then.
        /// </summary>
        private float followSafeSince = -1f;
        /// <summary>
        /// Random hunts in TrySpawnFor wait until this time; every hunt start, adoption and end
        /// sets it.
        /// </summary>
        private float hunterCooldownUntil;
        /// <summary>
        /// nightNumber of the last granted night hunt, which limits those to one per nightfall.
        /// </summary>
        private int nightHuntNight = -1;
        /// <summary>
        /// Per player, the time before which no chance-based Watcher is rolled.
        /// </summary>
        private readonly Dictionary<long, float> watcherCooldownUntil = new Dictionary<long, float>();
        /// <summary>
        /// Per player, the nightNumber in which that player last got a Watcher at night; the
        /// every-night guarantee compares against it.
        /// </summary>
        private readonly Dictionary<long, int> watcherNight = new Dictionary<long, int>();
        /// <summary>
        /// Per player, when this night's guaranteed Watcher is due; cleared at each nightfall so
        /// new times are drawn.
        /// </summary>
        private readonly Dictionary<long, float> guaranteedAt = new Dictionary<long, float>();

        // the Hunter's grudge: a count per player, reported by their own client; none of it is saved
        private readonly Dictionary<long, int> dread = new Dictionary<long, int>();

        /// <summary>
        /// Routed call names; the handlers are registered under the same strings in RegisterRpcs,
        /// and the senders here use them.
        /// </summary>
        public const string RpcRequestSpawn = "Hufsa_RequestSpawn";
        public const string RpcWatcherGone = "Hufsa_WatcherGone";
        public const string RpcPreySafe = "Hufsa_PreySafe";
        public const string RpcPreyDied = "Hufsa_PreyDied";
        public const string RpcPreyChanged = "Hufsa_PreyChanged";

        /// <summary>
        /// Shared scratch list for prefab searches; AnyExists and AdoptHunter clear and refill it,
        /// so its contents are only valid right after one of those calls.
        /// </summary>
        private readonly List<ZDO> zdoBuffer = new List<ZDO>();
        /// <summary>
        /// Snapshot of the players filled by CollectTargets; hunt and spawn logic reads positions
        /// from it and not from live objects.
        /// </summary>
        private readonly List<Target> targets = new List<Target>();

        /// <summary>
        /// One player as the server sees him: peer uid, reference position, and character id for
        /// the hunt-state check.
        /// </summary>
        private struct Target { public long Uid; public Vector3 Pos; public ZDOID CharId; }

        // -------- RPCs ----------------------------------------------------------------------------
        internal static void RegisterRpcs()
        {
            // Runs on the client that receives the request. Only the two creature prefabs are
            // accepted, and the spawn is not forced, so SpawnNearLocalPlayer still applies its
            // time and huntable checks and may refuse.
            ZRoutedRpc.instance.Register<string>(RpcRequestSpawn, (sender, prefab) =>
            {
                if (prefab != "Hufsa_Hunter" && prefab != "Hufsa_Watcher") return;
                SpawnNearLocalPlayer(prefab, false);
            });
            // sender is the peer whose Watcher vanished; it becomes the key of respawnAt.
            ZRoutedRpc.instance.Register(RpcWatcherGone, (sender) =>
            {
                if (instance != null) instance.OnWatcherGone(sender);
            });
            ZRoutedRpc.instance.Register<long>(RpcPreySafe, (sender, preyUid) => instance?.OnPreySafe(preyUid));
            ZRoutedRpc.instance.Register<Vector3>(RpcPreyDied, (sender, where) => instance?.OnPreyDied(sender, where));
            ZRoutedRpc.instance.Register<long>(RpcPreyChanged, (sender, uid) => instance?.OnPreyChanged(uid));
            ZRoutedRpc.instance.Register("Hufsa_NightHunt", (sender) => instance?.OnNightHunt(sender));
            // Each client pushes its own count; only the server stores it, overwriting that
            // sender's previous value.
            ZRoutedRpc.instance.Register<int>("Hufsa_Dread", (sender, count) =>
            {
                if (instance && ZNet.instance && ZNet.instance.IsServer()) instance.dread[sender] = count;
            });
        }

        /// <summary>
        /// A player who has never reported has zero dread.
        /// </summary>
        private int DreadOf(long uid)
        {
            int d;
            return dread.TryGetValue(uid, out d) ? d : 0;
        }

        // a client asks for its night hunt; at most one is granted per night, and none while a hunt runs
        private void OnNightHunt(long uid)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !HufsaConfig.HunterEnabled.Value) return;
            // Refreshes the list so that the requester must be a ready peer with a character right
            // now.
            CollectTargets();
            int i = targets.FindIndex(x => x.Uid == uid);
            // Refused when the peer is not in the list, a night hunt was already granted since the
            // last nightfall, a hunt is active, any Hunter exists anywhere, or the player is not
            // huntable.
            if (i < 0 || nightHuntNight == nightNumber || huntActive ||
                AnyExists("Hufsa_Hunter", Vector3.zero, float.MaxValue) || !Huntable(targets[i]))
            {
                HufsaPlugin.Log.LogInfo("Night hunt for " + uid + ": not tonight");
                return;
            }
            // Recorded before the hunt starts, so a hunt that fails at once still uses up this
            // night's grant.
            nightHuntNight = nightNumber;
            HufsaPlugin.Log.LogInfo("Night hunt for " + uid);
            StartHunt(uid, targets[i].Pos);
        }

        /// <summary>
        /// Client side: the report goes to the server peer; without a routed RPC system it is
        /// dropped.
        /// </summary>
        internal static void ReportDeath(Vector3 where)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcPreyDied, where);
        }

        internal static void ReportPreyChanged(long uid)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcPreyChanged, uid);
        }

        /// <summary>
        /// Switches the prey without restarting the hunt, so start time, cooldown and dread are
        /// left as they were.
        /// </summary>
        private void OnPreyChanged(long uid)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !huntActive || uid == huntPrey) return;
            HufsaPlugin.Log.LogInfo("Hunt: now hunting " + uid);
            huntPrey = uid;
            // Reads the list from the last CollectTargets; if the new prey is not in it,
            // lastPreyPos keeps its previous value.
            int i = targets.FindIndex(x => x.Uid == uid);
            if (i >= 0) lastPreyPos = targets[i].Pos;
            // Clearing this stops the old prey's recent teleport from being logged as the new
            // prey's.
            lastPreyJump = -999f;
        }

        /// <summary>
        /// uid is the sender, the peer that reported its own death.
        /// </summary>
        private void OnPreyDied(long uid, Vector3 where)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !huntActive) return;
            HufsaPlugin.Log.LogInfo("Hunt: " + uid + " died");
            huntKilled = true;
            // While a Hunter still exists only the kill flag is set, and HuntTick ends the hunt
            // once it is gone; otherwise a retarget around the death position is scheduled three
            // seconds later.
            if (AnyExists("Hufsa_Hunter", Vector3.zero, float.MaxValue)) return;
            retargetExclude = uid;
            retargetNear = true;
            retargetCentre = where;
            retargetAt = Time.time + 3f;
        }

        /// <summary>
        /// Counts the other players within 50 m of each candidate, over the whole target list, and
        /// keeps the lowest count. The first candidate always replaces the random start, and each
        /// later tie replaces the current best on a coin flip. Example: A with 2 near, B with 0 and
        /// C with 0 give B, then C by a 50% chance. An empty list throws when it is indexed, so
        /// callers pass at least one candidate.
        /// </summary>
        private Target PickLoneliest(List<Target> candidates)
        {
            Target best = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            int bestCount = int.MaxValue;
            foreach (Target c in candidates)
            {
                int nearby = 0;
                foreach (Target t in targets)
                    if (t.Uid != c.Uid && Vector3.Distance(t.Pos, c.Pos) < 50f) nearby++;
                if (nearby < bestCount || (nearby == bestCount && UnityEngine.Random.value < 0.5f))
                {
                    bestCount = nearby;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// The last component to wake becomes the instance that the RPC handlers use.
        /// </summary>
        void Awake()
        {
            instance = this;
        }

        internal static void ReportPreySafe(long preyUid)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcPreySafe, preyUid);
        }

        /// <summary>
        /// Schedules a retarget in three seconds to any huntable player other than this one, with
        /// no distance limit; the hunt stays active meanwhile.
        /// </summary>
        private void OnPreySafe(long preyUid)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            if (!huntActive) return;
            HufsaPlugin.Log.LogInfo("Hunt: prey " + preyUid + " is safe, looking for another");
            retargetExclude = preyUid;
            retargetNear = false;
            retargetAt = Time.time + 3f;
        }

        /// <summary>
        /// Resets every per-hunt field and asks the prey's client to spawn the Hunter. That client
        /// may refuse; if no Hunter shows up within 20 seconds, HuntTick ends the hunt.
        /// </summary>
        private void StartHunt(long uid, Vector3 pos)
        {
            huntActive = true;
            huntPrey = uid;
            huntStarted = Time.time;
            hunterSeen = false;
            lastPreyPos = pos;
            lastPreyJump = -999f;
            retargetAt = -1f;
            followAt = -1f;
            huntKilled = false;
            // The cooldown runs from the start, so random hunts also wait after this one.
            hunterCooldownUntil = Time.time + HufsaConfig.HunterCooldownMinutes.Value * 60f;
            Send(uid, "Hufsa_Hunter");
            // the grudge it carries is that player's own; a new hunt resets it here and on their client
            dread[uid] = 0;
            // Routed to the prey's own peer, which resets its side of the count.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "Hufsa_DreadReset");
            HufsaPlugin.Log.LogInfo("Hunt: hunting " + uid);
        }

        // a Hunter that exists without a hunt (a Watcher turned, or the console) is adopted: its prey
        // is the player nearest to it
        private void AdoptHunter()
        {
            // Runs every second while no hunt is active. It takes the first Hunter found and the
            // nearest listed player to it, without a huntable check, and sends no spawn request
            // because the Hunter already exists. hunterSeen starts true, so losing this Hunter
            // counts as losing the prey.
            zdoBuffer.Clear();
            int sector = 0;
            // Repeats the iterative search until it reports completion, so every sector is
            // searched in this one frame.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Hufsa_Hunter", zdoBuffer, ref sector)) { }
            if (zdoBuffer.Count == 0 || targets.Count == 0) return;
            Vector3 hunterPos = zdoBuffer[0].GetPosition();
            Target prey = targets[0];
            foreach (Target t in targets)
                if (Vector3.Distance(t.Pos, hunterPos) < Vector3.Distance(prey.Pos, hunterPos)) prey = t;
            huntActive = true;
            huntPrey = prey.Uid;
            huntStarted = Time.time;
            hunterSeen = true;
            lastPreyPos = prey.Pos;
            lastPreyJump = -999f;
            retargetAt = followAt = -1f;
            huntKilled = false;
            hunterCooldownUntil = Time.time + HufsaConfig.HunterCooldownMinutes.Value * 60f;
            dread[huntPrey] = 0;
            HufsaPlugin.Log.LogInfo("Hunt: adopted a Hunter (a Watcher turned, or the console), hunting " + huntPrey);
        }

        // -------- the Hunt ------------------------------------------------------------------------
        private void EndHunt(string why)
        {
            // Sets the cooldown again, so random hunts wait a full cooldown after the end as well;
            // existing Hunter objects are left alone.
            if (!huntActive) return;
            huntActive = false;
            retargetAt = -1f;
            followAt = -1f;
            hunterCooldownUntil = Time.time + HufsaConfig.HunterCooldownMinutes.Value * 60f;
            HufsaPlugin.Log.LogInfo("Hunt over: " + why);
        }

        private static bool Huntable(Target t)
        {
            // Needs a position below 3000 m, the hunter time at that position, and a character
            // that passes the hunt-state check.
            return t.Pos.y < 3000f && HufsaEntity.IsHufsaTime(t.Pos) &&
                   HufsaHuntState.IsHuntable(ZDOMan.instance.GetZDO(t.CharId));
        }

        private void HuntTick()
        {
            // Steps run in a fixed order and every branch returns. Teleport tracking always runs
            // first. An existing Hunter keeps the hunt as it is. Without one, it checks in turn a
            // pending retarget, a departed prey, a pending follow, a Hunter that never appeared, a
            // kill, and a lost prey. With no hunt, any Hunter found is adopted.
            if (!huntActive) { AdoptHunter(); return; }
            float now = Time.time;
            int i = targets.FindIndex(x => x.Uid == huntPrey);
            if (i >= 0)
            {
                // a far jump between ticks is the fingerprint of a teleport
                if (Vector3.Distance(targets[i].Pos, lastPreyPos) > 250f) lastPreyJump = now;
                // Updated on every tick, so a jump is measured over about one second: 0 m to 400 m
                // gives 400 > 250, and for the next 20 s a loss is logged as a teleport.
                lastPreyPos = targets[i].Pos;
            }
            // While any Hunter exists, pending retargets and follows wait.
            if (AnyExists("Hufsa_Hunter", Vector3.zero, float.MaxValue)) { hunterSeen = true; return; }
            if (retargetAt > 0f)
            {
                // Example: a retarget set at 100 s fires on the first tick at or after 103 s.
                if (now < retargetAt) return;
                retargetAt = -1f;
                float r = HufsaConfig.RetargetAfterDeathRadius.Value;
                // With retargetNear false the radius is ignored and every huntable player other
                // than the excluded one qualifies.
                List<Target> candidates = targets.FindAll(t => t.Uid != retargetExclude && Huntable(t) &&
                    (!retargetNear || Vector3.Distance(t.Pos, retargetCentre) <= r));
                if (candidates.Count == 0) { EndHunt(retargetNear ? "prey died, nobody else near" : "everyone is safe"); return; }
                Target next = PickLoneliest(candidates); // the one with the fewest other players near
                // StartHunt clears the retarget, follow and kill state and requests a new Hunter.
                StartHunt(next.Uid, next.Pos);
                return;
            }
            // a prey that is no longer in the game is let go after a short wait, and another is looked for
            if (i < 0 && followAt < 0f)
            {
                // Guarded by followAt, so during a follow a departed prey only clears the follow,
                // and the next tick comes back here.
                HufsaPlugin.Log.LogInfo("Hunt: prey " + huntPrey + " left the game");
                retargetExclude = huntPrey;
                retargetNear = false;
                retargetAt = now + 3f;
                return;
            }
            // following a prey the Hunter lost: once the delay is up it comes again if he is huntable
            if (followAt > 0f)
            {
                if (now < followAt) return;
                if (i < 0) { followAt = -1f; return; }
                // Following stops for good once the prey's position is outside the hunter time.
                if (!HufsaEntity.IsHufsaTime(targets[i].Pos)) { EndHunt("dawn"); return; }
                if (Huntable(targets[i])) { followAt = -1f; followSafeSince = -1f; StartHunt(huntPrey, targets[i].Pos); return; }
                // not huntable where he is: after he has stayed so for SafeSeconds he is let go
                if (followSafeSince < 0f) followSafeSince = now;
                // Example: with SafeSeconds at 30, a prey first found unhuntable at 200 s is
                // released at the check at or after 230 s, and OnPreySafe retargets to someone
                // else.
                if (now - followSafeSince >= HufsaConfig.SafeSeconds.Value) { followAt = -1f; followSafeSince = -1f; OnPreySafe(huntPrey); return; }
                // Checks again in five seconds while he stays unhuntable.
                followAt = now + 5f;
                return;
            }
            if (!hunterSeen)
            {
                // Also covers a client that refused the spawn request.
                if (now - huntStarted > 20f) EndHunt("Hunter never appeared");
                return;
            }
            // the Hunter is gone after a kill: the hunt is over
            if (huntKilled) { EndHunt("it has had its kill, the others got away"); return; }
            // the Hunter is gone while its prey is still out at its time: follow him after a delay
            if (i >= 0 && HufsaEntity.IsHufsaTime(targets[i].Pos) && HufsaConfig.FollowThroughPortals.Value)
            {
                // Only the log wording depends on the jump; the follow delay is the same either
                // way.
                bool jumped = now - lastPreyJump < 20f;
                HufsaPlugin.Log.LogInfo("Hunt: lost prey " + huntPrey + " (" + (jumped ? "teleported" : "outran it") + "), " +
                                        string.Format("coming again in {0:0}s", HufsaConfig.FollowDelay.Value));
                followAt = now + HufsaConfig.FollowDelay.Value;
                followSafeSince = -1f;
                hunterSeen = false;
            }
            else EndHunt("dawn");
        }

        // a Watcher vanished near this peer: it may come back after the configured delay
        private void OnWatcherGone(long uid)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            // Overwrites any earlier pending respawn for the player, so only the latest vanish
            // counts.
            respawnAt[uid] = Time.time + HufsaConfig.RespawnAfterVanish.Value;
        }

        void Update()
        {
            // Clients and a server whose networking is not up yet do nothing here.
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || ZDOMan.instance == null) return;

            respawnTimer += Time.deltaTime;
            if (respawnTimer >= 1f)
            {
                // Reset to zero, so any fraction past one second is dropped.
                respawnTimer = 0f;
                CollectTargets();
                HuntTick();
                if (respawnAt.Count > 0) ProcessRespawns();
            }

            timer += Time.deltaTime;
            if (timer < HufsaConfig.SpawnCheckInterval.Value) return;
            timer = 0f;

            // Refreshed again because the per-second refresh may be up to a second old.
            CollectTargets();
            // Nightfall is only noticed at spawn checks, so it can be counted up to one interval
            // late.
            bool night = EnvMan.IsNight();
            bool start = night && !wasNight;
            wasNight = night;
            // each nightfall is counted and renews the guaranteed Watcher times
            if (start) { nightNumber++; guaranteedAt.Clear(); }
            // with ForceEveryNight, nightfall forces spawns instead of the usual chances
            if (start && HufsaConfig.ForceEveryNight.Value && targets.Count > 0)
            {
                // Forced spawns replace the normal per-player rolls for this check.
                ForceNightSpawns();
                return;
            }
            foreach (Target t in targets)
                TrySpawnFor(t);
        }

        // Watchers that vanished come back to their player once due, unless a hunt is on
        private void ProcessRespawns()
        {
            float now = Time.time;
            // During a hunt nothing is removed, so due respawns wait until the hunt ends.
            if (huntActive) return; // one thing is hunting the area at a time
            // Due keys are gathered first and removed afterward, because a Dictionary cannot
            // change while it is being enumerated.
            List<long> due = new List<long>();
            foreach (KeyValuePair<long, float> kv in respawnAt)
                if (now >= kv.Value) due.Add(kv.Key);
            foreach (long uid in due)
            {
                // Removed before the checks, so a respawn that is skipped below is dropped and not
                // retried.
                respawnAt.Remove(uid);
                int i = targets.FindIndex(x => x.Uid == uid);
                if (i < 0) continue; // the player logged out since
                Vector3 p = targets[i].Pos;
                if (p.y > 3000f || !HufsaConfig.WatcherEnabled.Value || !HufsaEntity.WatcherMayAppear(p)) continue;
                if (AnyExists("Hufsa_Hunter", Vector3.zero, float.MaxValue)) continue;
                // No second Watcher within 250 m of the player.
                if (AnyExists("Hufsa_Watcher", p, 250f)) continue;
                // Sets the cooldown so that the chance roll does not add another Watcher right
                // away.
                watcherCooldownUntil[uid] = now + HufsaConfig.WatcherCooldown.Value;
                Send(uid, "Hufsa_Watcher");
            }
        }

        // nightfall: a hunt on the loneliest huntable player, or else a Watcher for every player
        private void ForceNightSpawns()
        {
            HufsaPlugin.Log.LogInfo("Nightfall: forcing Hufsa spawns for " + targets.Count + " player(s)");
            // Players above 3000 m are left out of both the hunt and the Watchers.
            List<Target> ok = targets.FindAll(t => t.Pos.y < 3000f);
            if (ok.Count == 0) return;
            // No forcing during a hunt or while any Hunter exists anywhere.
            if (huntActive || AnyExists("Hufsa_Hunter", Vector3.zero, float.MaxValue)) return;
            List<Target> huntable = ok.FindAll(Huntable);
            if (HufsaConfig.HunterEnabled.Value && huntable.Count > 0)
            {
                // When a hunt starts, no one gets a forced Watcher this nightfall.
                Target t = PickLoneliest(huntable);
                StartHunt(t.Uid, t.Pos);
                return;
            }
            if (HufsaConfig.WatcherEnabled.Value)
                foreach (Target t in ok)
                {
                    // Watcher time is not checked here; the receiving client checks it because the
                    // request is not forced.
                    watcherCooldownUntil[t.Uid] = Time.time + HufsaConfig.WatcherCooldown.Value;
                    Send(t.Uid, "Hufsa_Watcher");
                }
        }
        // -------- targeting ---------------------------------------------------------------------------
        private void CollectTargets()
        {
            targets.Clear();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                // Peers that are not ready or have no character yet are skipped; a peer's position
                // is its reference position.
                if (!p.IsReady() || p.m_characterID.IsNone()) continue;
                targets.Add(new Target { Uid = p.m_uid, Pos = p.GetRefPos(), CharId = p.m_characterID });
            }
            // a hosting client's own player is not in the peer list
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer)
                targets.Add(new Target
                {
                    Uid = ZNet.GetUID(),
                    Pos = Player.m_localPlayer.transform.position,
                    CharId = Player.m_localPlayer.GetZDOID()
                });
        }

        /// <summary>
        /// Runs for each listed player at every spawn check. The hunt roll is made for each player
        /// in turn until one hunt starts, so more huntable players make a hunt more likely: with a
        /// chance of 0.05 and three of them, about 1 − 0.95³ ≈ 0.14 per check.
        /// </summary>
        private void TrySpawnFor(Target t)
        {
            // players high above the world are left alone
            if (t.Pos.y > 3000f) return;
            // the Hunter and the Watcher each have their own time; outside both nothing is sent
            bool hunterTime = HufsaEntity.IsHufsaTime(t.Pos);
            bool watcherTime = HufsaEntity.WatcherMayAppear(t.Pos);
            if (!hunterTime && !watcherTime) return;

            float now = Time.time;
            // float.MaxValue makes the position irrelevant: any Hunter anywhere blocks all spawns.
            if (huntActive || AnyExists("Hufsa_Hunter", t.Pos, float.MaxValue)) return;

            // Example: dread 9 is capped to 6, and with an escalation of 0.25 that gives a factor
            // of 1 + 6 × 0.25 = 2.5.
            int d = Mathf.Min(DreadOf(t.Uid), 6); // capped so the rate stays sane
            // a huntable player also has a small chance of starting a hunt, with its own cooldown
            if (hunterTime && HufsaConfig.HunterEnabled.Value && now >= hunterCooldownUntil && Huntable(t) &&
                UnityEngine.Random.value < HufsaConfig.HunterChance.Value)
            {
                Target h = PickLoneliest(targets.FindAll(Huntable));
                StartHunt(h.Uid, h.Pos);
                return; // the hunt goes to the loneliest huntable player, not necessarily this one
            }

            // Stops when it is not Watcher time here, Watchers are disabled, or one is already
            // within 250 m.
            if (!watcherTime || !HufsaConfig.WatcherEnabled.Value ||
                AnyExists("Hufsa_Watcher", t.Pos, 250f)) return;

            // with "WatcherEveryNight", a player who has had no Watcher this night gets one at a random
            // moment within the guarantee window
            if (HufsaConfig.WatcherEveryNight.Value && EnvMan.IsNight()
                    && (!watcherNight.TryGetValue(t.Uid, out int n) || n != nightNumber))
            {
                // Drawn once per player per night and kept until the next nightfall clears it.
                // Example: a window of 600 s and a draw of 240 s at 1000 s make it due at 1240 s;
                // checks before then fall through to the normal roll.
                float dueAt;
                if (!guaranteedAt.TryGetValue(t.Uid, out dueAt))
                {
                    dueAt = now + UnityEngine.Random.Range(0f, HufsaConfig.WatcherGuaranteeWithin.Value);
                    guaranteedAt[t.Uid] = dueAt;
                }
                // The guaranteed Watcher ignores the per-player cooldown.
                if (now >= dueAt) { SendWatcher(t, now, 1f + d * HufsaConfig.WatcherEscalation.Value); return; }
            }

            float escalate = 1f + d * HufsaConfig.WatcherEscalation.Value;
            // Example: a chance of 0.1 with a factor of 3 gives 0.3; the result never exceeds 0.9.
            float chance = Mathf.Min(0.9f, HufsaConfig.WatcherChance.Value * escalate);
            float until;
            if (!watcherCooldownUntil.TryGetValue(t.Uid, out until) || now >= until)
                if (UnityEngine.Random.value < chance) SendWatcher(t, now, escalate);
        }

        // sends a Watcher and records the player's cooldown and, at night, the night it belongs to
        private void SendWatcher(Target t, float now, float escalate)
        {
            // Higher dread shortens the cooldown: 300 s divided by a factor of 2.5 is 120 s.
            watcherCooldownUntil[t.Uid] = now + HufsaConfig.WatcherCooldown.Value / escalate;
            // Only a night Watcher counts toward the nightly guarantee.
            if (EnvMan.IsNight()) watcherNight[t.Uid] = nightNumber;
            Send(t.Uid, "Hufsa_Watcher");
        }

        private bool AnyExists(string prefab, Vector3 pos, float range)
        {
            zdoBuffer.Clear();
            int sector = 0;
            // The whole world is searched in one call, as in AdoptHunter.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdoBuffer, ref sector)) { }
            foreach (ZDO z in zdoBuffer)
                if (range == float.MaxValue || Vector3.Distance(z.GetPosition(), pos) < range) return true;
            return false;
        }

        private static void Send(long uid, string prefab)
        {
            HufsaPlugin.Log.LogDebug("Requesting " + prefab + " for peer " + uid);
            // Routed to the player's own peer; whether anything spawns is decided by that client.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcRequestSpawn, prefab);
        }
        // -------- The Watcher's perch ------------------------------------------------------------
        private static int treeMask = -1;
        /// <summary>
        /// treeMask starts at −1 to mean not built yet; the first IsGoodWatcherSpot call fills both
        /// masks.
        /// </summary>
        private static int losMask;
        /// <summary>
        /// Fixed buffer: one overlap query reports at most 96 colliders, and any beyond that are
        /// not counted.
        /// </summary>
        private static readonly Collider[] spotHits = new Collider[96];
        /// <summary>
        /// Shared across calls and cleared before each tree count; it holds trees, not colliders,
        /// so one tree with several colliders counts once.
        /// </summary>
        private static readonly HashSet<TreeBase> spotTrees = new HashSet<TreeBase>();

        // a Watcher spot needs an unbroken view from the eye to its head and chest and through the
        // canopy; in wooded biomes it also needs two trees close by, or a hilltop
        internal static bool IsGoodWatcherSpot(Vector3 c, Vector3 eye, out bool hilltop)
        {
            if (treeMask < 0)
            {
                treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
                losMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            // Computed first, so the out value is set on every return path.
            hilltop = IsHilltop(c);
            // the head and the chest, against terrain, buildings, trunks and rocks alike
            if (Physics.Linecast(eye, c + Vector3.up * 2.3f, losMask, QueryTriggerInteraction.Ignore)) return false;
            if (Physics.Linecast(eye, c + Vector3.up * 1.2f, losMask, QueryTriggerInteraction.Ignore)) return false;
            // the canopy has its own check
            if (HufsaSight.CanopyBlocks(eye, c + Vector3.up * HufsaModel.EyeHeight * HufsaModel.Height)) return false;
            // the tree rule only applies in wooded biomes that are not too open
            if (!HufsaEntity.IsWoodedBiome(c) || HufsaEntity.Openness(c) > 0.6f) return true;
            spotTrees.Clear();
            Vector3 mid = c + Vector3.up * 1.5f;
            // Example: colliders of two different trees, both at least 1.6 m from the spot, give a
            // count of 2 and the spot passes.
            int n = Physics.OverlapSphereNonAlloc(mid, 7f, spotHits, treeMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                TreeBase tr = spotHits[i].GetComponentInParent<TreeBase>();
                if (!tr) continue;
                // Nearest point of the collider bounds to the spot's mid-height, lowered to the
                // spot's height so that only horizontal distance is compared.
                Vector3 inside = spotHits[i].bounds.ClosestPoint(mid);
                inside.y = c.y;
                // too close: neither on a tree nor buried in it
                if ((inside - c).sqrMagnitude < 1.6f * 1.6f) return false;
                spotTrees.Add(tr);
            }
            // A hilltop stands in for the trees, but a tree closer than 1.6 m rejects even a
            // hilltop.
            return hilltop || spotTrees.Count >= 2;
        }

        // on screen: inside the view, with a small margin
        private static bool OnScreen(Camera cam, Vector3 point)
        {
            Vector3 v = cam.WorldToViewportPoint(point);
            // z > 0 means in front of the camera; the margin counts points up to 5% beyond each
            // edge as visible.
            return v.z > 0f && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f;
        }
        // a real valley between the man and the spot: ground low across the middle of the way
        private static bool AcrossValley(Vector3 from, Vector3 to)
        {
            // Samples the ground at 30%, 40%, 50%, 60% and 70% of the way; the 0.71 bound keeps
            // the last sample despite rounding in the repeated additions. Example: ends at 20 m
            // and 30 m give a limit of 15 m, and any sampled ground below that is a valley; points
            // without ground are skipped.
            float lower = Mathf.Min(from.y, to.y) - 5f;
            for (float f = 0.3f; f <= 0.71f; f += 0.1f)
            {
                float g;
                if (ZoneSystem.instance.GetGroundHeight(Vector3.Lerp(from, to, f), out g) && g < lower) return true;
            }
            return false;
        }

        // no ground around is higher, and the spot stands at least 2m above the average around it
        private static bool IsHilltop(Vector3 c)
        {
            float surround = 0f;
            int n = 0;
            // Checks eight points 12 m out at 45° steps; one point more than 0.5 m above the spot
            // rejects it, and at least six must have ground.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = c + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 12f;
                float ground;
                if (!ZoneSystem.instance.GetGroundHeight(p, out ground)) continue;
                if (ground > c.y + 0.5f) return false;
                surround += ground;
                n++;
            }
            // Example: a spot at 50 m with a ring averaging 47 m stands 3 m above it and is a
            // hilltop.
            return n >= 6 && c.y - surround / n >= 2f;
        }

        // spawns the prefab out of view near the local player: the Hunter behind him, a Watcher at the
        // best scored spot among the candidates
        internal static HufsaEntity SpawnNearLocalPlayer(string prefabName, bool force)
        {
            // Returns null on every refusal; force skips the time and huntable checks and allows a
            // fallback spot.
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.InIntro() || player.IsTeleporting()) return null;
            Vector3 playerPos = player.transform.position;
            if (playerPos.y > 3000f) return null;
            bool hunter = prefabName == "Hufsa_Hunter";
            if (!force && !(hunter ? HufsaEntity.IsHufsaTime(playerPos) : HufsaEntity.IsWatcherTime(playerPos))) return null;
            if (hunter && !force && !HufsaHuntState.IsHuntable(player)) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (!prefab) return null;

            bool lowVisibility = !hunter && HufsaEntity.LowVisibility(playerPos);
            // For Hunters and in low visibility, openness is 0, so the Lerp below uses only the
            // Watcher range.
            float openness = hunter || lowVisibility ? 0f : HufsaEntity.Openness(playerPos);
            Vector3 forward = GameCamera.instance ? GameCamera.instance.transform.forward : player.transform.forward;
            forward.y = 0f;
            // Looking almost straight up or down leaves a near-zero flat vector, so the world
            // forward is used.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            Camera cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            // Horizontal half-angle from the vertical field of view and aspect: 60° at 16:9 gives
            // atan(tan 30° × 1.78) ≈ 45.7°; 50° without a camera.
            float halfFov = cam ? Mathf.Atan(Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect) * Mathf.Rad2Deg : 50f;
            Vector3 eye = GameCamera.instance ? GameCamera.instance.transform.position : playerPos + Vector3.up * 1.7f;

            Vector3 spot = Vector3.zero;
            Vector3 highest = Vector3.zero;
            bool found = false;
            bool haveHighest = false;
            float bestScore = -1f;
            int goodSpots = 0;
            // A Hunter takes the first acceptable point of 25 tries; a Watcher scores up to 100
            // tries and may stop early.
            for (int attempt = 0; attempt < (hunter ? 25 : 100); attempt++)
            {
                // The Hunter comes from 110° to 250°, behind the player; a Watcher comes from
                // either side, from halfFov + 10° up to 150°, so outside the view cone.
                float angle = hunter
                    ? 180f + UnityEngine.Random.Range(-70f, 70f)
                    : (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(halfFov + 10f, 150f);
                // A Watcher blends a dense-range draw and an open-range draw by openness; at 0.5
                // it lands halfway between the two.
                float distance = hunter
                    ? UnityEngine.Random.Range(HufsaConfig.HunterMinDistance.Value, HufsaConfig.HunterMaxDistance.Value)
                    : lowVisibility
                        ? UnityEngine.Random.Range(HufsaConfig.LowVisibilityMinDistance.Value, HufsaConfig.LowVisibilityMaxDistance.Value)
                        : Mathf.Lerp(UnityEngine.Random.Range(HufsaConfig.WatcherMinDistance.Value, HufsaConfig.WatcherMaxDistance.Value),
                                     UnityEngine.Random.Range(HufsaConfig.OpenSpawnMinDistance.Value, HufsaConfig.OpenSpawnMaxDistance.Value),
                                     openness);
                // a player who has met Watchers before sees them closer, but never inside their vanishing range
                if (!hunter && HufsaDread.Instance && HufsaDread.Instance.Count > 0)
                {
                    float familiarity = HufsaDread.Instance.Familiarity;
                    float minDistance = Mathf.Lerp(HufsaConfig.WatcherVanishDense.Value, HufsaConfig.WatcherVanishDistance.Value, openness) + 10f;
                    // Example: familiarity 0 scales by 0.65 and 1 by 0.45, so 100 m at 0.5 becomes
                    // 55 m, then rises to the vanish distance for this openness plus 10 m if that
                    // is larger.
                    distance = Mathf.Max(distance * Mathf.Lerp(0.65f, 0.45f, familiarity), minDistance);
                }
                Vector3 p = playerPos + Quaternion.Euler(0f, angle, 0f) * forward * distance;
                float ground;
                // Points without ground, or less than 0.3 m above the water level, are dropped.
                if (!ZoneSystem.instance.GetGroundHeight(p, out ground) || ground < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                p.y = ground;
                if (HufsaEntity.BiomeAt(p) == Heightmap.Biome.AshLands ||
                    EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 5f)) continue;
                // A point counts as seen when either its top at 2.3 m or its base at 0.5 m is on
                // screen.
                if (cam && (OnScreen(cam, p + Vector3.up * 2.3f) || OnScreen(cam, p + Vector3.up * 0.5f))) continue;
                if (hunter)
                {
                    spot = p;
                    found = true;
                    break;
                }
                // Recorded before the spot check, so the forced fallback can use a point that
                // failed it.
                if (!haveHighest || p.y > highest.y)
                {
                    highest = p;
                    haveHighest = true;
                }
                bool hilltop;
                if (!IsGoodWatcherSpot(p, eye, out hilltop)) continue;
                goodSpots++;
                bool valley = AcrossValley(playerPos, p);
                int obstacles = HufsaEntity.ObstaclesBetween(eye, p + Vector3.up * 1.2f);
                // Example: across a valley, on a hilltop and 4 m above the player gives 2.5 + 2 +
                // 1 + 0.4 = 5.9, minus 0.4 per obstacle, plus up to 0.5 at random.
                float score = (valley ? 2.5f : 0f) + (hilltop ? 2f : 0f) + (p.y >= playerPos.y - 1f ? 1f : 0f)
                              + Mathf.Clamp01((p.y - playerPos.y) / 10f) - 0.4f * obstacles + UnityEngine.Random.value * 0.5f;
                if (score > bestScore)
                {
                    bestScore = score;
                    spot = p;
                    found = true;
                }
                // Stops at a point that is both across a valley and on a hilltop, or after 12 good
                // points.
                if ((valley && hilltop) || goodSpots >= 12) break;
            }
            if (!hunter && !found)
            {
                // A forced Watcher falls back to the highest off-screen point, even one that
                // failed the view and tree checks.
                if (!force || !haveHighest)
                {
                    HufsaPlugin.Log.LogInfo("Watcher skipped: no visible spot (between trees or on a hilltop in wooded biomes)");
                    return null;
                }
                spot = highest;
                found = true;
            }
            // Reached when all 25 Hunter tries failed.
            if (!found) return null;
            // A Watcher that is not forced is refused when its spot lies more than 3 m below the
            // player.
            if (!hunter && !force && spot.y < playerPos.y - 3f)
            {
                HufsaPlugin.Log.LogInfo("Watcher skipped: player is above every candidate spot");
                return null;
            }
            // The creature faces the player horizontally.
            Vector3 facing = playerPos - spot;
            facing.y = 0f;
            GameObject spawned = Instantiate(prefab, spot, Quaternion.LookRotation(facing));
            // The Hunter is given this client's player as its prey.
            if (hunter) HunterBehaviour.SetPrey(spawned.GetComponent<ZNetView>(), player);
            HufsaPlugin.Log.LogInfo(string.Format("Spawned {0} at {1} ({2:0}m)", prefabName, spot, Vector3.Distance(playerPos, spot)));
            HufsaEntity entity = spawned.GetComponent<HufsaEntity>();
            // Only forced spawns are marked, and only when the object has the entity component.
            if (force && entity) entity.MarkForced();
            return entity;
        }
    }
}
