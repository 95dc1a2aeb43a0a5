/*
 * Harmony patches that, while the aim system is active, move the game camera to the aim origin and
 * redirect projectiles fired by the mount. The camera postfix acts only in first-person aim with
 * an origin bone set. The projectile postfix swaps the spawn point for that same origin and points
 * the shot at AimPoint. The two attack prefixes return true, so they never skip the original
 * methods.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterRiding.Behaviour.Aim
{
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class Selririo_GameCameraUpdateCameraAim
    {
        private static void Postfix(GameCamera __instance)
        {
            if (!AimSystem.Active)
                return;

            if (!AimSystem.FirstPersonAimActive)
                return;

            if (AimSystem.OriginBone == null)
                return;

            __instance.transform.position = AimSystem.GetOriginPoint();
            __instance.transform.rotation = AimSystem.GetAimRotation();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class Selririo_HumanoidStartAttackAimCheck
    {
        private static bool Prefix(Humanoid __instance)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    public static class Selririo_AttackStartAimCheck
    {
        private static bool Prefix(Attack __instance)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    public static class Selririo_AttackGetProjectileSpawnPointAim
    {
        private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            if (!AimSystem.Active || AimSystem.Mount == null)
                return;

            // Attacks by any other character, such as the rider's own, keep the game's spawn point
            // and direction.
            if (__instance.m_character != AimSystem.Mount)
                return;

            spawnPoint = AimSystem.GetOriginPoint();

            Vector3 aimPoint = AimSystem.AimPoint;
            Vector3 toTarget = aimPoint - spawnPoint;
            // A target closer than about 0.03 units (0.001 squared) keeps the game's own aim
            // direction, so a near-zero vector is never normalized.
            if (toTarget.sqrMagnitude > 0.001f)
            {
                aimDir = toTarget.normalized;
            }
        }
    }
}
