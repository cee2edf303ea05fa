using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// Runs on the world host. Every few seconds it collects every player's position,
    /// and when any of them may be visited, it sends that player's own client a request
    /// to spawn a Hufsa.
    ///
    /// It cannot instantiate the entity itself: the host never simulates other players' spawn
    /// points, so nothing near another player would ever appear from here.
    internal class HufsaSpawner : MonoBehaviour
    {
        public const string RpcRequestSpawn = "Hufsa_RequestSpawn";
        public const string RpcWatcherGone = "Hufsa_WatcherGone";
        public const string RpcPreySafe = "Hufsa_PreySafe";
        public const string RpcPreyDied = "Hufsa_PreyDied";

        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<string>(RpcRequestSpawn,
                (sender, prefab) => SpawnNearLocalPlayer(prefab, false));
            ZRoutedRpc.instance.Register(RpcWatcherGone, sender =>
            {
                instance?.OnWatcherGone(sender);
            });
            ZRoutedRpc.instance.Register<long>(RpcPreySafe, (sender, preyUid) =>
            {
                instance?.OnPreySafe(preyUid);
            });
            ZRoutedRpc.instance.Register<Vector3>(RpcPreyDied, (sender, where) =>
            {
                instance?.OnPreyDied(sender, where);
            });
            ZRoutedRpc.instance.Register<int>("Hufsa_Dread", (sender, count) =>
            {
                if (instance != null && ZNet.instance && ZNet.instance.IsServer())
                    instance.dread[sender] = count;
            });
        }

        private int DreadOf(long uid)
        {
            return dread.TryGetValue(uid, out var d) ? d : 0;
        }

        private static HufsaSpawner instance;

        private float respawnTimer;

        private readonly Dictionary<long, float> respawnAt = new Dictionary<long, float>();

        private bool huntActive;
        private long huntPrey;           // UID of the person being hunted
        private float huntStarted;
        private bool hunterSeen;
        private Vector3 lastPreyPos;     // where the prey was last seen, for portals
        private float lastPreyJump = -999f;
        private float retargetAt = -1f;    // when to look for a new prey
        private float followAt = -1f;      // when a Hunter may come again after it lost the prey
        private long retargetExclude;      // the prey that just died or left
        private bool retargetNear;         // must the next prey be near the death
        private Vector3 retargetCentre;

        private readonly Dictionary<long, float> watcherCooldownUntil = new Dictionary<long, float>();
        private readonly Dictionary<long, int> dread = new Dictionary<long, int>();

        private readonly List<ZDO> zdoBuffer = new List<ZDO>();

        private float timer;
        private float hunterCooldownUntil;
        private bool wasNight;
        private int nightNumber;

        private static int treeMask = -1;

        private readonly List<Target> targets = new List<Target>();

        private struct Target
        {
            public long Uid;
            public Vector3 Pos;
            public ZDOID CharId;
        }

        internal static void ReportDeath(Vector3 where)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                RpcPreyDied, where);
        }

        private void OnPreyDied(long uid, Vector3 where)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !huntActive) return;
            HufsaPlugin.Log.LogInfo($"Hunt: {uid} died");
            retargetExclude = uid;
            retargetNear = true;
            retargetCentre = where;
            // give the drop a moment to pop and anything nearby a moment to notice
            retargetAt = Time.time + 3f;
        }

        // the candidate with the fewest other players within 50 m, ties broken at random
        private Target PickLoneliest(List<Target> candidates)
        {
            Target best = candidates[Random.Range(0, candidates.Count)];
            int bestCount = int.MaxValue;
            foreach (var c in candidates)
            {
                int near = 0;
                foreach (var o in targets)
                    if (o.Uid != c.Uid && Vector3.Distance(o.Pos, c.Pos) < 50f) near++;
                if (near < bestCount || (near == bestCount && Random.value < 0.5f))
                {
                    bestCount = near;
                    best = c;
                }
            }
            return best;
        }

        private void Awake()
        {
            instance = this;
        }

        internal static void ReportPreySafe(long preyUid)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                RpcPreySafe, preyUid);
        }

        /// The prey is out of reach; look for another one shortly.
        private void OnPreySafe(long preyUid)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !huntActive) return;
            HufsaPlugin.Log.LogInfo($"Hunt: prey {preyUid} is safe, looking for another");
            retargetExclude = preyUid;
            retargetNear = false;
            retargetAt = Time.time + 3f;
        }

        private float followSafeSince = -1f;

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
            hunterCooldownUntil = Time.time + HufsaConfig.HunterCooldownMinutes.Value * 60f;
            Send(uid, HufsaEntity.Prefab);
            dread[uid] = 0;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "Hufsa_DreadReset");
            HufsaPlugin.Log.LogInfo($"Hunt: hunting {uid}");
        }

        /// A Hunter that appeared on its own, by converting a Watcher instead of a night spawn,
        /// by a console command, or by a save that still has one in it. It is given the player
        /// nearest to it as its prey.
        private void AdoptHunter()
        {
            zdoBuffer.Clear();
            int tok = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(HufsaEntity.Prefab, zdoBuffer, ref tok)) { }
            if (zdoBuffer.Count == 0 || targets.Count == 0) return;

            var p = zdoBuffer[0].GetPosition();
            var best = targets[0];
            foreach (var t in targets)
                if (Vector3.Distance(t.Pos, p) < Vector3.Distance(best.Pos, p)) best = t;

            huntActive = true;
            huntPrey = best.Uid;
            huntStarted = Time.time;
            hunterSeen = true;
            lastPreyPos = best.Pos;
            lastPreyJump = -999f;
            retargetAt = followAt = -1f;
            hunterCooldownUntil = Time.time + HufsaConfig.HunterCooldownMinutes.Value * 60f;
            dread[huntPrey] = 0;
            HufsaPlugin.Log.LogInfo($"Hunt: adopted a Hunter (a Watcher turned, or the console), hunting {huntPrey}");
        }

        private void EndHunt(string why)
        {
            if (!huntActive) return;
            huntActive = false;
            retargetAt = -1f;
            followAt = -1f;
            hunterCooldownUntil = Time.time + HufsaConfig.HunterCooldownMinutes.Value * 60f;
            HufsaPlugin.Log.LogInfo("Hunt over: " + why);
        }

        private static bool Huntable(Target t)
        {
            return t.Pos.y < 3000f && HufsaEntity.IsHufsaTime(t.Pos) &&
                   HufsaHuntState.IsHuntable(ZDOMan.instance.GetZDO(t.CharId));
        }

        private void HuntTick()
        {
            if (!huntActive) { AdoptHunter(); return; }
            float now = Time.time;

            var preyIdx = targets.FindIndex(t => t.Uid == huntPrey);
            if (preyIdx >= 0)
            {
                if (Vector3.Distance(targets[preyIdx].Pos, lastPreyPos) > 250f)
                    lastPreyJump = now;
                lastPreyPos = targets[preyIdx].Pos;
            }

            // While the Hunter exists the hunt goes on.
            if (AnyExists(HufsaEntity.Prefab, Vector3.zero, float.MaxValue))
            {
                hunterSeen = true;
                return;
            }

            // a new prey is due
            if (retargetAt > 0f)
            {
                if (now < retargetAt) return;
                retargetAt = -1f;
                float radius = HufsaConfig.RetargetAfterDeathRadius.Value;
                var cand = targets.FindAll(t => t.Uid != retargetExclude && Huntable(t) &&
                    (!retargetNear || Vector3.Distance(t.Pos, retargetCentre) <= radius));
                if (cand.Count == 0) { EndHunt(retargetNear ? "prey died, nobody else near" : "everyone is safe"); return; }
                var newPrey = PickLoneliest(cand);
                StartHunt(newPrey.Uid, newPrey.Pos);
                return;
            }

            // prey left the game: look for another
            if (preyIdx < 0 && followAt < 0f)
            {
                HufsaPlugin.Log.LogInfo($"Hunt: prey {huntPrey} left the game");
                retargetExclude = huntPrey;
                retargetNear = false;
                retargetAt = now + 3f;
                return;
            }

            // waiting until they are back out in the open or the hour is over
            if (followAt > 0f)
            {
                if (now < followAt) return;
                if (preyIdx < 0) { followAt = -1f; return; }

                // daylight ends it
                if (!HufsaEntity.IsHufsaTime(targets[preyIdx].Pos)) { EndHunt("dawn"); return; }

                if (Huntable(targets[preyIdx]))
                {
                    followAt = -1f;
                    followSafeSince = -1f;
                    StartHunt(huntPrey, targets[preyIdx].Pos);
                    return;
                }
                // only staying safe for SafeSeconds in a row clears it; checked every 5s
                if (followSafeSince < 0f) followSafeSince = now;
                if (now - followSafeSince >= HufsaConfig.SafeSeconds.Value)
                {
                    followAt = -1f;
                    followSafeSince = -1f;
                    OnPreySafe(huntPrey);
                    return;
                }
                followAt = now + 5f;
                return;
            }

            if (!hunterSeen)
            {
                if (now - huntStarted > 20f) EndHunt("Hunter never appeared");
                return;
            }

            // the Hunter is gone but the prey is still out at night: come again after a delay
            if (preyIdx >= 0 && HufsaEntity.IsHufsaTime(targets[preyIdx].Pos) &&
                HufsaConfig.FollowThroughPortals.Value)
            {
                bool teleported = now - lastPreyJump < 20f;
                HufsaPlugin.Log.LogInfo($"Hunt: lost prey {huntPrey} ({(teleported ? "teleported" : "outran it")}), " +
                    $"coming again in {HufsaConfig.FollowDelay.Value:0}s");
                followAt = now + HufsaConfig.FollowDelay.Value;
                followSafeSince = -1f;
                hunterSeen = false;   // the next one really gives up
            }
            else EndHunt("dawn");
        }

        /// A Watcher vanished; schedule the next one for that player.
        private void OnWatcherGone(long uid)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            respawnAt[uid] = Time.time + HufsaConfig.RespawnAfterVanish.Value;
        }

        private void ProcessRespawns()
        {
            float now = Time.time;
            // never start a watcher while a Hunter is out.
            if (huntActive) return;

            var due = new List<long>();
            foreach (var kv in respawnAt)
                if (now >= kv.Value) due.Add(kv.Key);

            foreach (var uid in due)
            {
                respawnAt.Remove(uid);
                var tIdx = targets.FindIndex(t => t.Uid == uid);
                if (tIdx < 0) continue;
                var pos = targets[tIdx].Pos;
                if (pos.y > 3000f || !HufsaConfig.WatcherEnabled.Value || !HufsaEntity.WatcherMayAppear(pos)) continue;
                // do not start a watcher while any Hunter exists,
                // nor next to a Watcher that is still there.
                if (AnyExists(HufsaEntity.Prefab, pos, float.MaxValue)) continue;
                if (AnyExists(HufsaEntity.WatcherPrefab, pos, 250f)) continue;
                watcherCooldownUntil[uid] = now + HufsaConfig.WatcherCooldown.Value;
                Send(uid, HufsaEntity.WatcherPrefab);
            }
        }

        private void Update()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null || ZDOMan.instance == null) return;

            // Once a second: the hunt and any respawns that are due.
            respawnTimer += Time.deltaTime;
            if (respawnTimer >= 1f)
            {
                respawnTimer = 0f;
                CollectTargets();
                HuntTick();
                if (respawnAt.Count > 0) ProcessRespawns();
            }

            timer += Time.deltaTime;
            if (timer < HufsaConfig.SpawnCheckInterval.Value) return;
            timer = 0f;

            CollectTargets();

            bool night = EnvMan.IsNight();
            bool justCame = night && !wasNight;
            wasNight = night;
            if (justCame)
            {
                nightNumber++;
                // A new night gets new guarantee times.
                guaranteedAt.Clear();
            }

            if (justCame && HufsaConfig.ForceEveryNight.Value && targets.Count > 0)
            {
                ForceNightSpawns();
                return;
            }

            foreach (var t in targets)
                TrySpawnFor(t);
        }

        /// <summary>
        /// Night started: the loneliest huntable player is hunted, or, failing that,
        /// every player gets a Watcher.
        /// </summary>
        private void ForceNightSpawns()
        {
            HufsaPlugin.Log.LogInfo($"Nightfall: forcing Hufsa spawns for {targets.Count} player(s)");

            var eligible = targets.FindAll(t => t.Pos.y < 3000f);
            if (eligible.Count == 0) return;

            // Only one hunt at a time.
            if (huntActive || AnyExists(HufsaEntity.Prefab, Vector3.zero, float.MaxValue))
                return;

            var eligibleHunt = eligible.FindAll(Huntable);
            bool watcherIn = HufsaConfig.WatcherEnabled.Value;
            if (HufsaConfig.HunterEnabled.Value && eligibleHunt.Count > 0)
            {
                var pick = PickLoneliest(eligibleHunt);
                StartHunt(pick.Uid, pick.Pos);
            }
            else if (watcherIn)
            {
                foreach (var t in eligible)
                {
                    watcherCooldownUntil[t.Uid] = Time.time + HufsaConfig.WatcherCooldown.Value;
                    Send(t.Uid, HufsaEntity.WatcherPrefab);
                }
            }
        }

        private void CollectTargets()
        {
            targets.Clear();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.IsReady() && !p.m_characterID.IsNone())
                    targets.Add(new Target { Uid = p.m_uid, Pos = p.GetRefPos(), CharId = p.m_characterID });
            }

            // A listen host has no peer for itself.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer)
                targets.Add(new Target
                {
                    Uid = ZNet.GetUID(),
                    Pos = Player.m_localPlayer.transform.position,
                    CharId = Player.m_localPlayer.GetZDOID(),
                });
        }

        private void TrySpawnFor(Target t)
        {
            // Nothing above 3000 m.
            if (t.Pos.y > 3000f) return;
            bool hunterTime = HufsaEntity.IsHufsaTime(t.Pos);
            bool watcherTime = HufsaEntity.WatcherMayAppear(t.Pos);
            if (!hunterTime && !watcherTime) return;

            float now = Time.time;
            if (huntActive || AnyExists(HufsaEntity.Prefab, t.Pos, float.MaxValue)) return;

            int d = DreadOf(t.Uid);

            if (hunterTime && HufsaConfig.HunterEnabled.Value && now >= hunterCooldownUntil && Huntable(t))
            {
                if (d >= HufsaConfig.SightingsForHunt.Value && Random.value < 0.5f)
                {
                    StartHunt(t.Uid, t.Pos);
                    return;
                }
                if (Random.value < HufsaConfig.HunterChance.Value)
                {
                    var pick = PickLoneliest(targets.FindAll(Huntable));
                    StartHunt(pick.Uid, pick.Pos);
                    return;
                }
            }

            if (!watcherTime || !HufsaConfig.WatcherEnabled.Value) return;
            if (AnyExists(HufsaEntity.WatcherPrefab, t.Pos, 250f)) return;

            // One Watcher each night at a random time within the guarantee window, the rest at the base chance.
            if (HufsaConfig.WatcherEveryNight.Value && EnvMan.IsNight() &&
                (!watcherNight.TryGetValue(t.Uid, out var nn) || nn != nightNumber))
            {
                if (!guaranteedAt.TryGetValue(t.Uid, out float at))
                {
                    at = now + Random.Range(0f, HufsaConfig.WatcherGuaranteeWithin.Value);
                    guaranteedAt[t.Uid] = at;
                }
                if (now >= at)
                {
                    SendWatcher(t, now, 1f + d * HufsaConfig.WatcherEscalation.Value);
                    return;
                }
            }

            float esc = 1f + d * HufsaConfig.WatcherEscalation.Value;
            float chance = Mathf.Min(0.9f, HufsaConfig.WatcherChance.Value * esc);
            if (watcherCooldownUntil.TryGetValue(t.Uid, out float next) && now < next) return;
            if (Random.value >= chance) return;
            SendWatcher(t, now, esc);
        }

        private void SendWatcher(Target t, float now, float escalate)
        {
            watcherCooldownUntil[t.Uid] = now + HufsaConfig.WatcherCooldown.Value / escalate;
            if (EnvMan.IsNight()) watcherNight[t.Uid] = nightNumber;
            Send(t.Uid, HufsaEntity.WatcherPrefab);
        }

        private readonly Dictionary<long, int> watcherNight = new Dictionary<long, int>();
        private readonly Dictionary<long, float> guaranteedAt = new Dictionary<long, float>();

        private bool AnyExists(string prefab, Vector3 pos, float range)
        {
            zdoBuffer.Clear();
            int tok = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdoBuffer, ref tok)) { }
            foreach (var z in zdoBuffer)
                if (range == float.MaxValue || Vector3.Distance(z.GetPosition(), pos) < range) return true;
            return false;
        }

        private static void Send(long uid, string prefab)
        {
            HufsaPlugin.Log.LogDebug($"Requesting {prefab} for peer {uid}");
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcRequestSpawn, prefab);
        }

        /// A spot the player can see clearly, head and shoulders; in a wooded biome that is not
        /// open, it must also stand between trees or on a hilltop.
        // Anything that blocks it, not just Default, or a spot behind a wall would count.
        private static int losMask;

        private const float STANDING_IN_TREE = 1.6f;

        internal static bool IsGoodWatcherSpot(Vector3 c, Vector3 eye, out bool hilltop)
        {
            if (treeMask < 0)
            {
                treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
                losMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "terrain", "vehicle");
            }

            hilltop = IsHilltop(c);

            // Head and shoulders, not one point.
            if (Physics.Linecast(eye, c + Vector3.up * 2.3f, losMask, QueryTriggerInteraction.Ignore))
                return false;
            if (Physics.Linecast(eye, c + Vector3.up * 1.2f, losMask, QueryTriggerInteraction.Ignore))
                return false;

            // Outside wooded biomes, or in open ground, clear sight is enough.
            if (!HufsaEntity.IsWoodedBiome(c) || HufsaEntity.Openness(c) > 0.6f) return true;

            // A tree's own collider usually does not include its trunk or its canopy, so a
            // linecast right up against one passes and a figure appears on top of it. Reject if
            // any tree is practically touching the spot, and count the rest.
            spotTrees.Clear();
            Vector3 p = c + Vector3.up * 1.5f;
            int n = Physics.OverlapSphereNonAlloc(p, 7f, spotHits, treeMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var tree = spotHits[i].GetComponentInParent<TreeBase>();
                if (!tree) continue;
                var cp = spotHits[i].bounds.ClosestPoint(p);
                // measured at the spot's own height, so a tall tree does not read as overhead
                cp.y = c.y;
                if ((cp - c).sqrMagnitude < STANDING_IN_TREE * STANDING_IN_TREE) return false;
                spotTrees.Add(tree);
            }

            return hilltop || spotTrees.Count >= 2;
        }

        private static readonly Collider[] spotHits = new Collider[96];
        private static readonly HashSet<TreeBase> spotTrees = new HashSet<TreeBase>();

        private static bool OnScreen(Camera cam, Vector3 point)
        {
            Vector3 vp = cam.WorldToViewportPoint(point);
            return vp.z > 0f && vp.x > -0.05f && vp.x < 1.05f && vp.y > -0.05f && vp.y < 1.05f;
        }

        /// A lower stretch of land between the player and the spot.
        private static bool AcrossValley(Vector3 from, Vector3 to)
        {
            float low = Mathf.Min(from.y, to.y) - 5f;
            for (float t = 0.3f; t <= 0.71f; t += 0.1f)
            {
                if (ZoneSystem.instance.GetGroundHeight(Vector3.Lerp(from, to, t), out float gy) && gy < low)
                    return true;
            }
            return false;
        }

        /// Nothing within 12 m rises above the spot, and it stands at least 2 m above the
        /// average ground around it.
        private static bool IsHilltop(Vector3 c)
        {
            float sum = 0f;
            int count = 0;
            for (int i = 0; i < 8; i++)
            {
                var p = c + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 12f;
                if (ZoneSystem.instance.GetGroundHeight(p, out float gy))
                {
                    if (gy > c.y + 0.5f) return false;   // something above us is there
                    sum += gy;
                    count++;
                }
            }
            return count >= 6 && c.y - sum / count >= 2f;
        }

        /// Runs on the client that owns the player, inside their RPC. Picks a spot out of the
        /// player's view and spawns the entity locally, and the network copies the ZNetView.
        ///
        /// The candidates that pass are scored: across a valley from the player and on a hilltop
        /// score highest, then higher ground, then a clear line of sight.
        internal static HufsaEntity SpawnNearLocalPlayer(string prefabName, bool force)
        {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.InIntro() || player.IsTeleporting()) return null;

            Vector3 origin = player.transform.position;
            if (origin.y > 3000f) return null;

            // Re-checked on the client, where weather and biome actually apply.
            bool hunter = prefabName == HufsaEntity.Prefab;
            if (!force && !(hunter ? HufsaEntity.IsHufsaTime(origin) : HufsaEntity.IsWatcherTime(origin))) return null;
            if (hunter && !force && !HufsaHuntState.IsHuntable(player)) return null;

            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (!prefab) return null;

            // Mistlands is dark and low, so it gets a shallow distance range of its own. openness
            // is forced to 0 or the meadow rule would hide them at range in a clearing.
            bool lowVisibility = !hunter && HufsaEntity.LowVisibility(origin);
            float openness = hunter || lowVisibility ? 0f : HufsaEntity.Openness(origin);

            Vector3 forward = GameCamera.instance ? GameCamera.instance.transform.forward : player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();

            // Never in the player's field of view.
            var cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            float halfHfov = cam
                ? Mathf.Atan(Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect) * Mathf.Rad2Deg
                : 50f;
            var eyePos = GameCamera.instance ? GameCamera.instance.transform.position : origin + Vector3.up * 1.7f;

            // Fallback if no spot passes every test.
            Vector3 best = Vector3.zero, highest = Vector3.zero;
            bool found = false, haveHighest = false;
            float bestScore = -1f;
            int goodSpots = 0;

            for (int attempt = 0; attempt < (hunter ? 25 : 100); attempt++)
            {
                // A Hunter comes from behind. A Watcher is bounded by its config range and its
                // line of sight instead.
                float angle = hunter ? 180f + Random.Range(-70f, 70f)
                                     : (Random.value < 0.5f ? -1f : 1f) * Random.Range(halfHfov + 10f, 150f);
                float dist = hunter ? Random.Range(HufsaConfig.HunterMinDistance.Value, HufsaConfig.HunterMaxDistance.Value)
                           : lowVisibility ? Random.Range(HufsaConfig.LowVisibilityMinDistance.Value, HufsaConfig.LowVisibilityMaxDistance.Value)
                           : Mathf.Lerp(Random.Range(HufsaConfig.WatcherMinDistance.Value, HufsaConfig.WatcherMaxDistance.Value),
                                        Random.Range(HufsaConfig.OpenSpawnMinDistance.Value, HufsaConfig.OpenSpawnMaxDistance.Value),
                                        openness);
                // The more sightings, the nearer they may stand, with a floor.
                if (!hunter && HufsaDread.Instance && HufsaDread.Instance.Count > 0)
                {
                    float prog = Mathf.Clamp01((float)HufsaDread.Instance.Count / Mathf.Max(1, HufsaConfig.SightingsForHunt.Value));
                    float floor = Mathf.Lerp(HufsaConfig.WatcherVanishDense.Value, HufsaConfig.WatcherVanishDistance.Value, openness) + 10f;
                    dist = Mathf.Max(dist * Mathf.Lerp(0.65f, 0.45f, prog), floor);
                }
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * forward;
                Vector3 candidate = origin + dir * dist;

                if (!ZoneSystem.instance.GetGroundHeight(candidate, out float groundY)) continue;
                if (groundY < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                candidate.y = groundY;

                // Not in the Ashlands, and never inside a player base.
                if (HufsaEntity.BiomeAt(candidate) == Heightmap.Biome.AshLands) continue;
                if (EffectArea.IsPointInsideArea(candidate, EffectArea.Type.PlayerBase, 5f)) continue;

                // never a spot that is on screen
                if (cam && (OnScreen(cam, candidate + Vector3.up * 2.3f) || OnScreen(cam, candidate + Vector3.up * 0.5f)))
                    continue;
                if (hunter) { best = candidate; found = true; break; }

                // the highest spot out of view, kept as a fallback for forced spawns
                if (!found && !haveHighest || groundY > highest.y) { highest = candidate; haveHighest = true; }

                if (!IsGoodWatcherSpot(candidate, eyePos, out bool onHill)) continue;
                goodSpots++;

                // things between the player's eye and the spot
                int blockers = HufsaEntity.ObstaclesBetween(eyePos, candidate + Vector3.up * 1.2f);

                // Across a stretch of lower ground between player and spot.
                bool across = AcrossValley(origin, candidate);

                float score = (across ? 2.5f : 0f) + (onHill ? 2f : 0f)
                            + (candidate.y >= origin.y - 1f ? 1f : 0f)
                            + Mathf.Clamp01((candidate.y - origin.y) / 10f)
                            - 0.4f * blockers                   // clear sight is best
                            + Random.value * 0.5f;              // and never two spots alike

                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                    found = true;
                }

                // good enough
                if (across && onHill) break;
                if (goodSpots >= 12) break;
            }

            if (!hunter && !found)
            {
                // forced spawns fall back to the highest spot out of view; natural ones give up
                if (!force || !haveHighest) { HufsaPlugin.Log.LogInfo("Watcher skipped: no visible spot (between trees or on a hilltop in wooded biomes)"); return null; }
                best = highest;
                found = true;
            }
            if (!found) return null;

            // A Watcher never stands well below the player.
            if (!hunter && !force && best.y < origin.y - 3f)
            {
                HufsaPlugin.Log.LogInfo("Watcher skipped: player is above every candidate spot");
                return null;
            }

            Vector3 toPlayer = player.transform.position - best;
            toPlayer.y = 0f;

            var go = Object.Instantiate(prefab, best, Quaternion.LookRotation(toPlayer));
            HufsaPlugin.Log.LogInfo($"Spawned {prefabName} at {best} ({Vector3.Distance(origin, best):0}m)");

            var he = go.GetComponent<HufsaEntity>();
            if (force && he) he.MarkForced();
            return he;
        }
    }
}
