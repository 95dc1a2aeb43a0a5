/*
 * Appends a growth line to a tameable creature's hover text, computed as its spawn age divided by
 * Growup.m_growTime. Once growth is complete and a player is riding, it shows a
 * waiting-for-dismount message instead.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterRiding.Behavior
{
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    public static class GrowupProgressPatch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (__instance == null) return;

            Growup growup = __instance.GetComponent<Growup>();
            if (growup == null) return;

            BaseAI baseAI = __instance.GetComponent<BaseAI>();
            if (baseAI == null) return;

            // Avoid divide by zero
            if (growup.m_growTime <= 0f) return;

            Character character = __instance.GetComponent<Character>();
            if (character == null) return;

            double seconds = baseAI.GetTimeSinceSpawned().TotalSeconds;

            // Example: an age of 45 s with m_growTime 60 gives 0.75, shown as 75%. Any age past
            // the grow time clamps to 1.
            float progress = Mathf.Clamp01(
                (float)(seconds / growup.m_growTime)
            );

            int percent = Mathf.Clamp(
                Mathf.FloorToInt(progress * 100f),
                0,
                100
            );

            // Flooring keeps 99.9% shown as 99, so the waiting text appears only after the full
            // grow time.
            bool waitingForRider =
                percent >= 100 &&
                MountedGrowupDelayPatch.IsCreatureCurrentlyMounted(character);

            if (waitingForRider)
            {
                __result += "\n<color=orange>Growth: 100% - Waiting for rider to dismount</color>";
            }
            else
            {
                __result += $"\n<color=orange>Growth: {percent}%</color>";
            }
        }
    }
}
