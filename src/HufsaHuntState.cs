/*
 * Every half second, the local client reads the local player's situation and writes two flags,
 * sheltered and out of reach, into their ZDO, but only when a flag has changed. Because the flags
 * live on the ZDO, any peer can call IsHuntable on that player's ZDO and get the latest reading.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hufsa
{
    // Marks on the local player's ZDO when hunting them is off the table: sheltered (in shelter,
    // an interior, in bed or far above the world), or out of reach (on a ship, on the ocean or
    // in the Ashlands).
    internal class HufsaHuntState : MonoBehaviour
    {
        public const string RefugeKey = "hufsa_refuge";
        public const string UnreachableKey = "hufsa_unreachable";

        private float timer;

        private void Update()
        {
            timer += Time.deltaTime;
            if (timer < 0.5f)
            {
                return;
            }
            // The timer resets only when a check runs, so checks happen about every 0.5 s.
            timer = 0f;

            Player player = Player.m_localPlayer;
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = player.m_nview.GetZDO();
            bool refuge = IsRefuge(player);
            bool unreachable = IsUnreachable(player);
            // Each flag is written only when it changes, so an unchanged reading doesn't rewrite
            // the ZDO twice a second.
            if (zdo.GetBool(RefugeKey, false) != refuge)
            {
                zdo.Set(RefugeKey, refuge);
            }
            if (zdo.GetBool(UnreachableKey, false) != unreachable)
            {
                zdo.Set(UnreachableKey, unreachable);
            }
        }

        private static bool IsRefuge(Player player)
        {
            return player.InShelter()
                   || player.InInterior() || player.InBed()
                   || player.transform.position.y > 3000f;
        }

        private static bool IsUnreachable(Player player)
        {
            if (player.IsAttachedToShip() || player.GetStandingOnShip() != null)
            {
                return true;
            }

            // Any other place the player is counts as reachable, depending on the biome reported
            // by HufsaEntity.BiomeAt.
            Heightmap.Biome biome = HufsaEntity.BiomeAt(player.transform.position);
            return biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.Ocean;
        }

        public static bool IsHuntable(ZDO zdo)
        {
            // Missing keys read as false, so a player whose ZDO was never marked counts as
            // huntable. A null ZDO never does.
            return zdo != null && !zdo.GetBool(RefugeKey, false) && !zdo.GetBool(UnreachableKey, false);
        }

        // A live, valid player whose latest reading allows the hunt.
        public static bool IsHuntable(Player p)
        {
            return p != null && !p.IsDead() && p.m_nview != null && p.m_nview.IsValid()
                   && IsHuntable(p.m_nview.GetZDO());
        }
    }
}
