/*
 * Harmony postfix on Hud.UpdateMount that recolors the mount name text. When the text begins with
 * the mounted character's hover name, that name is drawn in a color read from the character's ZDO
 * and the rest in white. The color comes from a string stored under a fixed key, with or without a
 * leading '#', and falls back to orange when it is missing or cannot be parsed.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BetterRiding.DragonUI
{
    [HarmonyPatch(typeof(Hud), "UpdateMount")]
    internal static class MountHudNameColorPatch
    {
        private const string DragonNameColorKey =
            "BetterRiding_NameColor";

        /// <summary>
        /// Orange fallback used whenever no valid stored color is found.
        /// </summary>
        private static readonly Color
        DefaultNameColor =
            new Color(
                1f,
                0.62f,
                0.16f,
                1f);

        /// <summary>
        /// __0 is the first argument of the patched method, taken as the player whose mount is
        /// shown.
        /// </summary>
        private static void Postfix(
            Hud __instance,
            Player __0)
        {
            if (__instance == null
                || __instance.m_mountNameText == null
                || __0 == null)
            {
                return;
            }

            Sadle sadle =
                __0.GetDoodadController() as Sadle;

            if (sadle == null)
            {
                return;
            }

            Character mount =
                sadle.GetCharacter();

            if (mount == null)
            {
                return;
            }

            string hoverName =
                mount.GetHoverName();

            string fullName =
                __instance.m_mountNameText.text;

            // Text that does not start with the plain hover name, including text already wrapped
            // in color tags by an earlier call, is left unchanged.
            if (string.IsNullOrEmpty(hoverName)
                || string.IsNullOrEmpty(fullName)
                || !fullName.StartsWith(
                    hoverName,
                    System.StringComparison.Ordinal))
            {
                return;
            }

            // Everything after the name; for a hover name "Ember" and text "Ember x", the status
            // is " x".
            string statusText =
                fullName.Substring(
                    hoverName.Length);

            Color nameColor =
                GetMountNameColor(mount);

            string nameColorHex =
                ColorUtility.ToHtmlStringRGB(
                    nameColor);

            string statusColorHex =
                ColorUtility.ToHtmlStringRGB(
                    Color.white);

            __instance.m_mountNameText.richText = true;

            // The base color is white so the color tags alone decide how each part looks.
            __instance.m_mountNameText.color =
                Color.white;

            __instance.m_mountNameText.text =
                "<color=#" + nameColorHex + ">" +
                EscapeRichText(hoverName) +
                "</color>" +
                "<color=#" + statusColorHex + ">" +
                EscapeRichText(statusText) +
                "</color>";
        }

        private static Color GetMountNameColor(
            Character mount)
        {
            if (mount == null)
            {
                return DefaultNameColor;
            }

            ZNetView zNetView =
                mount.GetComponent<ZNetView>();

            if (zNetView == null
                || !zNetView.IsValid())
            {
                return DefaultNameColor;
            }

            ZDO zdo =
                zNetView.GetZDO();

            if (zdo == null)
            {
                return DefaultNameColor;
            }

            string colorValue =
                zdo.GetString(
                    DragonNameColorKey,
                    string.Empty);

            if (string.IsNullOrEmpty(colorValue))
            {
                return DefaultNameColor;
            }

            // A bare value such as "FF8800" becomes "#FF8800" before parsing.
            if (!colorValue.StartsWith(
                    "#",
                    System.StringComparison.Ordinal))
            {
                colorValue = "#" + colorValue;
            }

            if (ColorUtility.TryParseHtmlString(
                    colorValue,
                    out Color result))
            {
                // Alpha is forced to opaque so a stored alpha cannot fade the name.
                result.a = 1f;
                return result;
            }

            return DefaultNameColor;
        }

        private static string EscapeRichText(
            string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Ampersands are replaced first so the '&' in the entities added next is not escaped a
            // second time; "<b>" becomes "&lt;b&gt;".
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }
    }
}
