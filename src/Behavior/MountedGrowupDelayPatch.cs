using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BetterRiding.Behavior
{
    // Vanilla Growup.GrowUpdate()
    //
    // This prevents the client that currently owns the mounted
    // creature from executing the local transition while a player
    // is riding it. This file only delays execution.
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    public static class MountedGrowupDelayPatch
    {
        private static bool Prefix(Growup __instance)
        {
            if (__instance == null)
                return true;

            Character creature = __instance.GetComponent<Character>();
            if (creature == null)
                return true;

            BaseAI ai = __instance.GetComponent<BaseAI>();
            if (ai == null)
                return true;

            double timeSinceSpawned = ai.GetTimeSinceSpawned().TotalSeconds;

            // Vanilla has not even tried to grow yet.
            if (timeSinceSpawned <= __instance.m_growTime)
                return true;

            // Creature is currently attached to a player's saddle.
            // Delay transition locally, so interaction/navigation cannot
            // be cancelled mid-ride.
            if (IsCreatureCurrentlyMounted(creature))
            {
                // Returning false skips vanilla GrowUpdate for this frame only. Growth happens on
                // the first update after the rider dismounts, because the age test stays true.
                return false;
            }

            return true;
        }

        /// <summary>
        /// A creature counts as mounted only if some player's current doodad controller is a Sadle
        /// attached to this exact Character. Other kinds of controller are ignored.
        /// </summary>
        public static bool IsCreatureCurrentlyMounted(Character creature)
        {
            if (creature == null) return false;

            List<Player> allPlayers = Player.GetAllPlayers();
            if (allPlayers == null) return false;

            foreach (Player player in allPlayers)
            {
                if (player == null)
                    continue;

                Sadle sadle = player.GetDoodadController() as Sadle;
                if (sadle == null)
                    continue;

                Character sadleCreature = sadle.GetCharacter();
                if (sadleCreature == null)
                    continue;

                if (sadleCreature == creature)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class MountedGrowupSaddleGuardPatch
    {
        #region ------------------- Tameable (Saddle) -------------------
        [HarmonyPatch(typeof(Tameable), "DropSaddle")]
        private static class Tameable_DropSaddle_Patch
        {
            private static bool Prefix(Tameable __instance)
            {
                if (!ShouldProtectSaddle(__instance))
                {
                    return true;
                }

                ZLog.Log("[BetterRiding] Prevented saddle drop during mounted/growth transition.");
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), "SpawnSaddle")]
        private static class Tameable_SpawnSaddle_Patch
        {
            private static bool Prefix(Tameable __instance)
            {
                if (!ShouldProtectSaddle(__instance))
                {
                    return true;
                }

                ZLog.Log("[BetterRiding] Prevented duplicate saddle spawn during Growup.");
                return false;
            }
        }

        /// <summary>
        /// Saddle drop or spawn is blocked only for creatures that have a Growup, are past their
        /// grow time, and are either ridden or in the middle of the bond transfer. Every other
        /// Tameable keeps vanilla behaviour.
        /// </summary>
        private static bool ShouldProtectSaddle(Tameable tameable)
        {
            if (tameable == null)
                return false;

            Character character =
                tameable.GetComponent<Character>();

            if (character == null)
                return false;

            // Important: this must be a Growup creature.
            // Dvergers also have Tameable, but no Growup component.
            Growup growup =
                tameable.GetComponent<Growup>();

            if (growup == null)
                return false;

            BaseAI baseAI =
                tameable.GetComponent<BaseAI>();

            if (baseAI == null)
                return false;

            double age =
                baseAI.GetTimeSinceSpawned().TotalSeconds;

            // Not old enough yet.
            if (age <= growup.m_growTime)
                return false;

            // Vanilla wants to grow us now, 
            // and a player is seated on this creature,
            // so Growup is delayed and the saddle is kept. 
            if (MountedGrowupDelayPatch.IsCreatureCurrentlyMounted(character))
            {
                return true;
            }

            // Vanilla Growup transition while the
            // GrowupBondPatch ownership transfer is active.
            if (GrowupBondPatch.IsGrowupTransition(character))
            {
                return true;
            }


            return false;
        }
        #endregion
    }
}
