/*
 * Replaces the follow logic for tamed creatures: within the configured distance they stop,
 * otherwise they move toward the leader. Untamed creatures keep the original logic.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterRiding.Behaviour
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
    public static class FollowDistance
    {
        [HarmonyPrefix]
        public static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            if (!__instance.m_character.IsTamed())
                return true;
            var followDistance = BetterRidingPlugin.FollowDistance.Value;
            //distance from leader
            var targetDistance = Vector3.Distance(go.transform.position, __instance.transform.position);
            // Example with a follow distance of 3: at 2 it stops, at 10 it walks, and beyond 18 it
            // runs.
            var run = targetDistance > (followDistance * 6);
            if (targetDistance <= followDistance)
            {
                __instance.StopMoving();
            }
            else
            {
                __instance.MoveTo(dt, go.transform.position, followDistance, run);
            }
            return false;
        }
    }
}
