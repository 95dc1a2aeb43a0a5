/*
 * Harmony postfixes that lengthen every tameable creature's fed duration and fully heal a creature
 * after it eats.
 */
using HarmonyLib;

namespace BetterRiding.Behaviour
{
    public static class TameableSettings
    {
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class Selririo_TameableAwake
        {
            private static void Postfix(Tameable __instance)
            {
                // 30 × 60 = 1800, which overwrites the prefab's value on each Awake.
                __instance.m_fedDuration = 30 * 60;
            }
        }

        [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
        private static class Selririo_TameableOnConsumedItem
        {
            private static void Postfix(Tameable __instance)
            {
                Character character = __instance.GetComponent<Character>();
                // Restores health to GetMaxHealth after each consumed item.
                character.SetHealth(character.GetMaxHealth());
            }
        }
    }
}
