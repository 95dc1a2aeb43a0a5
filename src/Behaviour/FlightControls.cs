/*
 * Adds riding controls. An auto-run toggle is read in Update, which runs only when other code
 * calls it, and a saddle prefix forces running while auto-run is on. A reset postfix turns
 * auto-run off when the saddle's controls reset. A prefix on the player's control input turns the
 * rider's jump into a jump of the mount and, on the flight key, toggles flying for mounts whose
 * object name matches a fixed list.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterRiding.Behaviour
{
    public static class FlightControls
    {
        /// <summary>
        /// Shared between the input check in Update and the saddle prefix; cleared when the saddle
        /// resets its controls.
        /// </summary>
        public static bool AutoRun = false;

        public static ConfigEntry<KeyCode> FlightToggleKey;
        public static ConfigEntry<KeyCode> FlightToggleKeyController;

        public static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.IsRiding())
            {
                // R or controller button 8 flips auto-run; W or S is checked afterwards, so
                // pressing R and W in the same frame leaves it off.
                if (InputHelper.GetKeyDown(KeyCode.R) || InputHelper.GetKeyDown(KeyCode.JoystickButton8))
                {
                    AutoRun = !AutoRun;
                }

                if (InputHelper.GetKeyDown(KeyCode.W) || InputHelper.GetKeyDown(KeyCode.S))
                {
                    AutoRun = false;
                }
            }
        }

        [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
        static class Selririo_SadleApplyControlls
        {
            /// <summary>
            /// Only ever forces run to true; when auto-run is off, the caller's run value passes
            /// through unchanged.
            /// </summary>
            static void Prefix(ref bool run)
            {
                if (!AutoRun)
                    return;

                run = AutoRun;
            }
        }

        [HarmonyPatch(typeof(Sadle), "ResetControlls")]
        private static class Selririo_SadleResetControlls
        {
            private static void Postfix()
            {
                AutoRun = false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Selririo_PlayerSetControls
        {
            /// <summary>
            /// On a jump while riding, the mount jumps and the rider's jump is cleared; if the
            /// saddle controller is null, the jump passes through. The flight key is checked only
            /// on frames without a jump.
            /// </summary>
            private static void Prefix(Player __instance, ref bool jump)
            {
                if (__instance.IsRiding() && jump)
                {
                    Sadle doodadController = (Sadle)__instance.m_doodadController;
                    if (doodadController != null)
                    {
                        doodadController.m_monsterAI.m_character.Jump(false);
                        jump = false;
                    }
                }
                else if (__instance.IsRiding() && !jump && InputHelper.GetKeyDownDual(FlightControls.FlightToggleKey.Value, FlightControls.FlightToggleKeyController.Value))
                {
                    Sadle doodadController = (Sadle)__instance.m_doodadController;
                    if (doodadController != null)
                    {
                        // Check if this is a Yggdrasil dragon
                        string[] yggdrasilDragonNames = new string[]
                        {
                            "DModer_Selririo", "DModer_Selririo1", "DModer_Selririo2", "DModer_Selririo3", "DModer_Selririo4",
                            "dragon_selririo0_fire", "dragon_selririo1_fire", "dragon_selririo2_fire", "dragon_selririo3_fire", "dragon_selririo4_fire", "dragon_selririo5_fire", "dragon_selririo6_fire",
                            "event_dragon_selririo1", "event_dragon_selririo2", "event_dragon_selririo3", "event_dragon_selririo4", "event_dragon_selririo5", "event_dragon_selririo6",
                            "dragon_selririo1_blue", "dragon_selririo2_blue", "dragon_selririo3_blue",
                            "Dragon_BigblackD_1", "Dragon_BigblackD_2", "Dragon_BigblackD_3", "Dragon_BigblackD_4",
                            "Dragon_Frost_2", "Dragon_Frost_3", "Dragon_Frost_4",
                            "Dragon_Fire_2", "Dragon_Fire_3", "Dragon_Fire_4",
                            "Dragon_Poison_1", "Dragon_Poison_2", "Dragon_Poison_3", "Dragon_Poison_4",
                            "Dragon_Lightning_1", "Dragon_Lightning_2", "Dragon_Lightning_3", "Dragon_Lightning_4"
                        };

                        bool isSelririoDragon = false;
                        foreach (string dragonName in yggdrasilDragonNames)
                        {
                            // Uses Contains rather than equality, so names with extra suffixes,
                            // like those Unity gives instantiated copies, still match.
                            if (doodadController.m_monsterAI.gameObject.name.Contains(dragonName))
                            {
                                isSelririoDragon = true;
                                break;
                            }
                        }

                        // Flight is flipped only for listed mounts; for other mounts the key press
                        // does nothing.
                        if (isSelririoDragon)
                        {
                            // Toggle flying mode
                            doodadController.m_monsterAI.m_character.m_flying = !doodadController.m_monsterAI.m_character.m_flying;
                        }
                    }
                }
                else
                {
                    if (__instance.IsRiding())
                    {
                        jump = false;
                    }
                }
            }
        }
    }
}
