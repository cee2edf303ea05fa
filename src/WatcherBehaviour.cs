/*
 * Decides when a Watcher comes and goes, on the owner only. Each frame it checks, in order: its
 * lifetime, a player inside the vanish distance, a player walking at it, cover blocking the view,
 * and looking away after having seen it. Looking away moves it (a blink) to a spot just outside
 * the view and a little closer, which the spawner's own spot test must accept, until the blinks
 * run out or the vanish chance comes up. Leaving after a look-away or cover tells the server, so a
 * new Watcher comes back later; timing out, being approached or backing away does not.
 */
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Sits beside the Watcher's HufsaEntity: it leaves when you come close, backs away when you walk
    /// at it, moves when you look away and is gone after a while.
    /// </summary>
    internal class WatcherBehaviour : MonoBehaviour
    {
        /// <summary>Cover only counts within this distance, as the VanishWhenViewBlocked description says.</summary>
        private const float CoverRange = 70f;

        private HufsaEntity entity;
        private float bornAt;
        private int blinksUsed;
        /// <summary>Seen since it last appeared or moved; looking away only counts after this.</summary>
        private bool seenHere;
        /// <summary>Seen at all: cover only counts against a Watcher you have looked at.</summary>
        private bool everSeen;
        private float lookAway;
        private float lastDistance = -1f, closing, approach;
        private float coverCheck;
        private bool coverBlocked;
        private int coverBlocks;
        private bool retreating, gone;

        private void Awake() => entity = GetComponent<HufsaEntity>();

        private void Start() => bornAt = Time.time;

        private void Update()
        {
            if (!entity || !entity.NView || !entity.NView.IsValid() || !entity.NView.IsOwner()) return;
            if (HufsaEntity.PhotoHold) return;
            Player me = Player.m_localPlayer;
            // Backing away keeps gliding off while its fade runs.
            if (retreating) { BackAway(me); return; }
            if (gone || entity.Vanishing || entity.IsDebug || HufsaStare.WindingUp == entity) return;
            if (!me || me.IsDead()) return;

            if (Time.time - bornAt >= HufsaConfig.WatcherLifetime.Value)
            {
                Leave("its time is up");
                entity.VanishSilently();
                return;
            }

            Vector3 pos = transform.position, playerPos = me.transform.position;
            Vector3 eye = me.m_eye ? me.m_eye.position : playerPos + Vector3.up * 1.6f;
            float d = Vector3.Distance(playerPos, pos);
            if (d < HufsaEntity.WatcherVanishDistance(pos, eye))
            {
                Leave("you came too close");
                entity.Vanish();
                return;
            }

            // Walking at it: the closing speed, smoothed, held above the limit long enough.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float flat = Flat(playerPos - pos).magnitude;
            // A jump of more than 30 m/s is a teleport or a new owner, not a walk.
            if (lastDistance >= 0f && Mathf.Abs(lastDistance - flat) / dt < 30f)
                closing = Mathf.Lerp(closing, (lastDistance - flat) / dt, Mathf.Min(1f, dt * 4f));
            lastDistance = flat;
            approach = closing > HufsaConfig.RetreatApproachSpeed.Value ? approach + dt : 0f;
            if (approach >= HufsaConfig.RetreatApproachSeconds.Value)
            {
                Leave("you walked at it: it backs away");
                entity.VanishSilently(HufsaConfig.RetreatSeconds.Value);
                retreating = true;
                return;
            }

            // Seen: stared at, or its body and face both showing enough (the stare's own bar).
            bool seen = entity.LookRate > 0f
                || Mathf.Min(entity.SightVisible, entity.SightFace) >= HufsaConfig.SightMinVisible.Value;
            if (seen) { seenHere = everSeen = true; lookAway = 0f; }

            // Cover: a tree, rock or building coming between you while close enough counts once
            // per block; it is gone while hidden, so it is not there when you look again.
            if (HufsaConfig.WatcherHidesBehindCover.Value && everSeen && (coverCheck -= dt) <= 0f)
            {
                coverCheck = 0.25f;
                bool blocked = d < CoverRange && HufsaEntity.ObstaclesBetween(eye, pos + Vector3.up * 1.5f) > 0;
                if (blocked && !coverBlocked) coverBlocks++;
                coverBlocked = blocked;
                int needed = HufsaEntity.IsDenseBiome(pos) ? Mathf.Max(1, HufsaConfig.DenseCoverBlocks.Value) : 1;
                if (blocked && coverBlocks >= needed)
                {
                    Leave("cover came between you");
                    entity.SlipAway();
                    return;
                }
            }

            if (!seenHere || seen) return;
            lookAway += dt;
            if (lookAway < HufsaConfig.WatcherLookAwaySeconds.Value) return;
            lookAway = 0f;
            if (Random.value < HufsaConfig.LookAwayVanishChance.Value) { Leave("you looked away: it is simply gone"); entity.SlipAway(); }
            else if (blinksUsed >= HufsaConfig.WatcherBlinks.Value) { Leave("you looked away and it has no blinks left"); entity.SlipAway(); }
            else if (!Blink(me, eye)) { Leave("you looked away and it found nowhere to move"); entity.SlipAway(); }
        }

        /// <summary>
        /// Moves it just outside the view and a little closer, never inside its vanish distance, to a
        /// spot the spawner's own test accepts from the camera. False when no try fits.
        /// </summary>
        private bool Blink(Player me, Vector3 eye)
        {
            Camera cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (!cam || ZoneSystem.instance == null) return false;
            Vector3 playerPos = me.transform.position, view = cam.transform.position;
            Vector3 forward = Flat(cam.transform.forward);
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            // Horizontal half-angle of the view, as the spawner works it out.
            float halfFov = Mathf.Atan(Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect) * Mathf.Rad2Deg;
            float now = Flat(transform.position - playerPos).magnitude;
            // The vanish distance without cover is the longest it can be, so this floor keeps it out.
            float floor = HufsaEntity.WatcherVanishDistanceAt(transform.position) + 3f;
            Transform visual = transform.Find("HufsaVisual");
            float scale = visual ? visual.localScale.y : 1f;
            for (int attempt = 0; attempt < 30; attempt++)
            {
                float angle = (Random.value < 0.5f ? -1f : 1f) * Random.Range(halfFov + 8f, halfFov + 35f);
                float dist = Mathf.Max(now * Random.Range(0.75f, 0.9f), floor);
                Vector3 p = playerPos + Quaternion.Euler(0f, angle, 0f) * forward * dist;
                if (!ZoneSystem.instance.GetGroundHeight(p, out float ground) || ground < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                p.y = ground;
                if (HufsaEntity.BiomeAt(p) == Heightmap.Biome.AshLands ||
                    EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 5f)) continue;
                // Still out of view (with a small margin), still out of reach, and a good perch.
                if (HufsaSight.ScreenRegion(cam, p, scale, out Rect r, out _, out _)
                    && r.xMax > -0.05f && r.xMin < 1.05f && r.yMax > -0.05f && r.yMin < 1.05f) continue;
                if (Vector3.Distance(playerPos, p) < HufsaEntity.WatcherVanishDistance(p, eye)) continue;
                if (!HufsaSpawner.IsGoodWatcherSpot(p, view, out _)) continue;
                transform.position = p;
                Vector3 facing = Flat(playerPos - p);
                if (facing.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(facing);
                blinksUsed++;
                seenHere = false;
                lastDistance = -1f;
                closing = approach = 0f;
                coverBlocked = false;
                HufsaPlugin.Log.LogInfo($"Watcher: you looked away, it moved ({blinksUsed}/{HufsaConfig.WatcherBlinks.Value}, {dist:0} m)");
                return true;
            }
            return false;
        }

        /// <summary>Glides straight away from the player over the ground while the fade runs.</summary>
        private void BackAway(Player me)
        {
            if (!me) return;
            Vector3 away = Flat(transform.position - me.transform.position);
            if (away.sqrMagnitude < 0.01f) return;
            Vector3 p = transform.position + away.normalized * Mathf.Max(1.5f, HufsaConfig.RetreatApproachSpeed.Value) * Time.deltaTime;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground)) p.y = ground;
            transform.position = p;
        }

        private void Leave(string why)
        {
            gone = true;
            HufsaPlugin.Log.LogInfo("Watcher leaves: " + why);
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
