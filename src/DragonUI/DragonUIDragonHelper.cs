/*
 * Decides whether a character counts as a dragon by looking for "dragon" or "drake" in its prefab
 * name, ignoring case; it uses the networked prefab name when one is available and the object's
 * own name otherwise.
 */
using UnityEngine;

namespace BetterRiding.DragonUI
{
    public static class DragonUIDragonHelper
    {
        public static bool IsDragon(Character character)
        {
            if (character == null)
            {
                return false;
            }

            string prefabName = GetPrefabName(character);
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            // Lower-casing makes the match case-insensitive; for example, "FireDrake" matches.
            string normalized = prefabName.ToLowerInvariant();

            if (normalized.Contains("dragon"))
            {
                return true;
            }

            if (normalized.Contains("drake"))
            {
                return true;
            }

            return false;
        }

        private static string GetPrefabName(Character character)
        {
            if (character == null)
            {
                return "";
            }

            ZNetView zNetView =
                character.GetComponent<ZNetView>();

            // A missing or invalid view, or an empty prefab name, falls back to the instance name.
            if (zNetView != null && zNetView.IsValid())
            {
                string prefabName =
                    zNetView.GetPrefabName();

                if (!string.IsNullOrEmpty(prefabName))
                {
                    return CleanName(prefabName);
                }
            }

            string instanceName = character.gameObject.name;

            return CleanName(instanceName);
        }

        private static string CleanName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            // Removes the "(Clone)" suffix Unity adds to instantiated objects, so "Dragon(Clone)"
            // becomes "Dragon".
            return value.Replace("(Clone)", "").Trim();
        }
    }
}
