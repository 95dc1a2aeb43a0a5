/*
 * Applies the configured minimum and maximum camera distances to each game camera when it wakes,
 * and keeps the latest camera in step when either setting changes.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace BetterRiding.Behaviour
{
    public static class CameraSettings
    {
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<float> MinDistance;

        [HarmonyPatch(typeof(GameCamera), "Awake")]
        private static class Selririo_GameCameraAwake
        {
            private static EventHandler s_maxChanged, s_minChanged;

            private static void Postfix(GameCamera __instance)
            {
                __instance.m_maxDistance = MaxDistance.Value;
                __instance.m_minDistance = MinDistance.Value;
                
                // The handlers of an earlier camera are removed, so only the camera that woke
                // last follows the settings.
                MaxDistance.SettingChanged -= s_maxChanged;
                MinDistance.SettingChanged -= s_minChanged;
                // Each handler captures this camera instance, so later setting changes write
                // straight to it. On the first wake the stored handlers are still null, and the
                // removals above do nothing.
                s_maxChanged = (sender, args) =>
                {
                    __instance.m_maxDistance = MaxDistance.Value;
                };
                
                s_minChanged = (sender, args) =>
                {
                    __instance.m_minDistance = MinDistance.Value;
                };
                MaxDistance.SettingChanged += s_maxChanged;
                MinDistance.SettingChanged += s_minChanged;
            }
        }
    }
}
