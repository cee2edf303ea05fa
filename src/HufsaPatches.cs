/*
 * The game steps that Hufsa joins: the routed RPCs registered once the game has started, the local
 * player's death reported to the server with the statue standing in for the ragdoll, the game's
 * music pushed down under the Hunter's loop, and fires put out near a Hunter.
 */
using HarmonyLib;
using UnityEngine;

namespace Hufsa
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        private static void Postfix()
        {
            HufsaSpawner.RegisterRpcs();
            HufsaDread.RegisterRpcs();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) HufsaSpawner.ReportDeath(__instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    internal static class RagdollPatch
    {
        // The frozen statue already stands where the player fell: no body beside it.
        private static bool Prefix(Ragdoll __instance, Character owner)
        {
            if (!(owner is Player player) || !HufsaFrozenVictim.SkipRagdoll(player)) return true;
            Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
    internal static class MusicVolumePatch
    {
        private static void Postfix(MusicMan __instance)
        {
            if (__instance.m_musicSource) __instance.m_musicSource.volume *= HufsaAudio.GameMusicFactor;
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
    internal static class FireQuenchPatch
    {
        private static void Postfix(Fireplace __instance, ref bool __result)
        {
            float beyond = HufsaConfig.FireQuenchBeyondCold.Value;
            if (__result && beyond >= 0f
                && HufsaEntity.AnyHunterWithin(__instance.transform.position, HufsaConfig.ColdRadius.Value + beyond))
                __result = false;
        }
    }
}
