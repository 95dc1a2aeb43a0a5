using BepInEx.Configuration;
using HarmonyLib;

namespace BetterRiding.Behaviour
{
    public static class CameraSettings
    {
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<float> MinDistance;

        /// <summary>
        /// Applies the zoom limits when the camera wakes up and follows later config edits.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "Awake")]
        private static class Selririo_GameCameraAwake
        {
            private static void Postfix(GameCamera __instance)
            {
                __instance.m_maxDistance = MaxDistance.Value;
                __instance.m_minDistance = MinDistance.Value;
                
                // Adds handlers on every Awake without removing old ones, so earlier handlers
                // still write to cameras from previous awakes.
                MaxDistance.SettingChanged += (sender, args) =>
                {
                    __instance.m_maxDistance = MaxDistance.Value;
                };
                
                MinDistance.SettingChanged += (sender, args) =>
                {
                    __instance.m_minDistance = MinDistance.Value;
                };
            }
        }
    }
}
