/*
 * Restricts interaction with bonded creatures: a fixed set of prefab names, plus several vanilla
 * animals each gated by a config switch, count as bonded pets. The owner is the long stored under
 * "playerID" on the creature's ZDO; Tameable.Interact is blocked for any other player, who sees a
 * center message naming the owner instead. The owner's display name is written to the ZDO the
 * first time the owner interacts, and the hover-text postfix appends it. Riding through
 * Sadle.Interact is left to the original method. The helpers treat missing network data or an
 * unset owner id of 0 as unowned and allow the interaction.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterRiding.Patches.Pets
{
    public static class DragonPetOwnershipRestrictions
    {
        /// <summary>
        /// ZDO key holding the owner's player id; 0 means no owner.
        /// </summary>
        private const string OwnerKey = "playerID";
        /// <summary>
        /// ZDO key for the owner's display name, filled by SaveOwnerNameIfMissing and read for
        /// messages and hover text.
        /// </summary>
        private const string OwnerNameKey = "ownerName";

        /// <summary>
        /// Matched exactly and case-sensitively against Utils.GetPrefabName; these names count as
        /// pets regardless of config, unlike the vanilla cases in IsAllowedPetPrefab.
        /// </summary>
        private static readonly HashSet<string> AllowedPetPrefabs = new HashSet<string>
        {
#region Dragon Prefabs

"DModer_Selririo",
"DModer_Selririo1",
"DModer_Selririo2",
"DModer_Selririo3",
"DModer_Selririo4",
"DModer_Selririo4_Elder",

"dragon_selririo0_fire",
"dragon_selririo1_fire",
"dragon_selririo2_fire",
"dragon_selririo3_fire",
"dragon_selririo4_fire",
"dragon_selririo4_fire_Elder",

"dragon_selririo0_blue",
"dragon_selririo1_blue",
"dragon_selririo2_blue",
"dragon_selririo3_blue",
"dragon_selririo4_blue",
"dragon_selririo4_blue_Elder",

"Dragon_Horntail_Selririo",
"Dragon_Horntail_Selririo1",
"Dragon_Horntail_Selririo2",
"Dragon_Horntail_Selririo3",
"Dragon_Horntail_Selririo4_Elder",

"Dragon_BigblackD_0",
"Dragon_BigblackD_1",
"Dragon_BigblackD_2",
"Dragon_BigblackD_3",
"Dragon_BigblackD_4",

"Dragon_Fire_0",
"Dragon_Fire_1",
"Dragon_Fire_2",
"Dragon_Fire_3",
"Dragon_Fire_4",

"Dragon_Lightning_0",
"Dragon_Lightning_1",
"Dragon_Lightning_2",
"Dragon_Lightning_3",
"Dragon_Lightning_4",

"Dragon_Frost_0",
"Dragon_Frost_1",
"Dragon_Frost_2",
"Dragon_Frost_3",
"Dragon_Frost_4",

"Dragon_Mountain_0",
"Dragon_Mountain_1",
"Dragon_Mountain_2",
"Dragon_Mountain_3",
"Dragon_Mountain_4",
"Dragon_Mountain_5_MiniElder",
"Dragon_Mountain_Variant",

"Dragon_Plains_0",
"Dragon_Plains_1",
"Dragon_Plains_2",
"Dragon_Plains_3",
"Dragon_Plains_4",
"Dragon_Plains_5_MiniElder",
"Dragon_Plains_Variant",

"Dragon_Ashlands_0",
"Dragon_Ashlands_1",
"Dragon_Ashlands_2",
"Dragon_Ashlands_3",
"Dragon_Ashlands_4",
"Dragon_Ashlands_5_MiniElder",
"Dragon_Ashlands_Variant",

"Dragon_Thor_0",
"Dragon_Thor_1",
"Dragon_Thor_2",
"Dragon_Thor_3",
"Dragon_Thor_4",
"Dragon_Thor_5_MiniElder",

"Dragon_Poison_0",
"Dragon_Poison_1",
"Dragon_Poison_2",
"Dragon_Poison_3",
"Dragon_Poison_4",
"Dragon_Poison_5_MiniElder",
#endregion

#region Companion/Other Prefabs
"Boar_Ridgeback_Companion_Selririo",
"Boar_Ridgeback_Companion_Selririo2",
"Boar_Eikthyrnir_Selririo",
"Boar_Eikthyrnir_Selririo2",
"Boar_Eikthyrnir_Selririo3",
"Boar_Eikthyrnir_Selririo4",
"Boar_Eikthyrnir_Selririo5",

"Lox_Selririo",
"Lox_Snow_Selririo",
"Lox_Berry_Selririo",
"Lox_Black_Selririo",
"Lox_Gold_Selririo",

"Snapping_Turtle_Companion_Selririo",
"Snapping_Turtle_Dokkskel_Selririo",

"Boar_Ridgeback_Baby_Selririo",
"Lox_Selririo_Baby",
"Snapping_Turtle_Baby_Selririo",

"Bear_SnowCub_Selririo",
"Bear_Snow_Selririo",
"Bear_Snow_Adult_Selririo",
"Bear_Snow_Adult_Selririo2",
"Bear_Snow_Adult_Selririo3",

"RedTrollBerserker_Selririo",
#endregion
        };

        /// <summary>
        /// Allows on any missing data: null arguments, an invalid view, no ZDO or owner 0 all
        /// return true. Only a nonzero id that differs from the player's blocks: owner 42 and
        /// player 42 gives true, owner 42 and player 7 gives false.
        /// </summary>
        private static bool CanPlayerUsePet(Character creature, Player player)
        {
            if (creature == null || player == null) return true;

            if (creature.m_nview == null || !creature.m_nview.IsValid())
            {
                return true;
            }

            ZDO zdo = creature.m_nview.GetZDO();
            if (zdo == null) return true;

            long ownerPlayerId = zdo.GetLong(OwnerKey, 0L);
            if (ownerPlayerId == 0L) return true;

            return ownerPlayerId == player.GetPlayerID();
        }

        /// <summary>
        /// Writes the name only when this player is the recorded owner and no name is stored yet,
        /// so a stored name is never overwritten.
        /// </summary>
        private static void SaveOwnerNameIfMissing(Character creature, Player player)
        {
            if (creature == null || player == null)
                return;

            if (creature.m_nview == null || !creature.m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = creature.m_nview.GetZDO();
            if (zdo == null)
                return;

            long ownerPlayerId = zdo.GetLong(OwnerKey, 0L);
            if (ownerPlayerId == 0L)
                return;
            if (ownerPlayerId != player.GetPlayerID())
                return;

            string currentOwnerName = zdo.GetString(OwnerNameKey, "");
            if (!string.IsNullOrEmpty(currentOwnerName))
                return;

            // An empty player name is skipped, leaving the field blank so a later interaction by
            // the owner tries again.
            string playerName = player.GetPlayerName();
            if (!string.IsNullOrEmpty(playerName))
            {
                zdo.Set(OwnerNameKey, playerName);
            }
        }

        /// <summary>
        /// Returns an empty string for any missing piece; callers treat empty as no known owner
        /// name.
        /// </summary>
        private static string GetOwnerName(Character creature)
        {
            if (creature == null)
                return "";
            if (creature.m_nview == null || !creature.m_nview.IsValid())
            {
                return "";
            }

            ZDO zdo = creature.m_nview.GetZDO();
            if (zdo == null)
                return "";

            return zdo.GetString(OwnerNameKey, "");
        }

        /// <summary>
        /// Checks the fixed set first, then the vanilla prefabs, each allowed only while its own
        /// config entry exists and is on. Any other name returns false.
        /// </summary>
        private static bool IsAllowedPetPrefab(Character creature)
        {
            if (creature == null)
                return false;

            // Utils.GetPrefabName strips the clone suffix from the instance name so it can match
            // the listed prefab names.
            string prefabName = Utils.GetPrefabName(creature.gameObject);

            if (AllowedPetPrefabs.Contains(prefabName))
                return true;

            switch (prefabName)
            {
                case "Lox":
                    return BetterRidingPlugin.EnableLoxBonding != null &&
                           BetterRidingPlugin.EnableLoxBonding.Value;

                case "Asksvin":
                    return BetterRidingPlugin.EnableAsksvinBonding != null &&
                           BetterRidingPlugin.EnableAsksvinBonding.Value;

                case "Wolf":
                    return BetterRidingPlugin.EnableWolfBonding != null &&
                           BetterRidingPlugin.EnableWolfBonding.Value;

                case "Wolf_cub":
                    return BetterRidingPlugin.EnableWolfCubBonding != null &&
                           BetterRidingPlugin.EnableWolfCubBonding.Value;

                case "Moose":
                    return BetterRidingPlugin.EnableMooseBonding != null &&
                           BetterRidingPlugin.EnableMooseBonding.Value;

                case "Moose_calf":
                    return BetterRidingPlugin.EnableMooseCalfBonding != null &&
                           BetterRidingPlugin.EnableMooseCalfBonding.Value;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Same overload lookup and argument filling as ShowMessage in DragonDocileModePatch, but
        /// without any feature check.
        /// </summary>
        private static void ShowCenterMessageSafe(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            try
            {
                MessageHud hud = MessageHud.instance;
                if (hud == null)
                    return;

                // Valheim has changed MessageHud.ShowMessage overloads over time.

                System.Reflection.MethodInfo method = typeof(MessageHud)
                    .GetMethods(System.Reflection.BindingFlags.Instance |
                                System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "ShowMessage") return false;

                        System.Reflection.ParameterInfo[] p = m.GetParameters();
                        if (p.Length < 2) return false;

                        return p[0].ParameterType == typeof(MessageHud.MessageType)
                               && p[1].ParameterType == typeof(string);
                    });

                if (method == null)
                {
                    BetterRidingPlugin.BetterRidingLogger.LogWarning(
                        "[BetterRiding] Could not find current MessageHud.ShowMessage method.");
                    return;
                }

                System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];

                args[0] = MessageHud.MessageType.Center;
                args[1] = message;

                for (int i = 2; i < parameters.Length; i++)
                {
                    System.Reflection.ParameterInfo p = parameters[i];

                    if (p.HasDefaultValue)
                    {
                        args[i] = p.DefaultValue;
                    }
                    else if (p.ParameterType.IsValueType)
                    {
                        args[i] = System.Activator.CreateInstance(p.ParameterType);
                    }
                    else
                    {
                        args[i] = null;
                    }
                }

                method.Invoke(hud, args);
            }
            catch (System.Exception e)
            {
                BetterRidingPlugin.BetterRidingLogger.LogWarning(
                    "[BetterRiding] Failed showing center message: " + e.Message);
            }
        }

        /// <summary>
        /// Blocks right-click taming/interact by other players on bonded creatures.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static class Tameable_Interact_BlockNonOwner_Patch
        {
            /// <summary>
            /// Returning false skips the original Interact; returning true lets it run. Non-player
            /// users, objects without a Character and unlisted prefabs always pass through
            /// untouched.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user)
            {
                if (!BetterRidingPlugin.EnablePetBondingRestrictions.Value)
                {
                    return true;
                }

                Player player = user as Player;
                if (player == null)
                    return true;

                Character creature = __instance.GetComponent<Character>();
                if (creature == null)
                    return true;

                if (!IsAllowedPetPrefab(creature))
                    return true;

                // Important:
                // Older bonded creatures might have playerID but no ownerName.
                // Save the owner's name now if the owner is the one interacting.
                SaveOwnerNameIfMissing(creature, player);

                // The name was saved above before this check; for a non-owner that call writes
                // nothing.
                if (CanPlayerUsePet(creature, player))
                {
                    return true;
                }

                // Falls back to the generic wording when the owner has not yet interacted since
                // names began being stored.
                string ownerName = GetOwnerName(creature);

                ShowCenterMessageSafe(
                    string.IsNullOrEmpty(ownerName)
                        ? "This beast is bonded to another rider"
                        : "This beast is bonded to " + ownerName
                );

                // The non-owner's interaction is cancelled, so the original taming or command
                // logic never runs for them.
                return false;
            }
        }

        /// <summary>
        /// Allows everyone to ride/mount bonded creatures.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), "Interact")]
        private static class Sadle_Interact_AllowSharedRiding_Patch
        {
            /// <summary>
            /// Always returns true, so the original Sadle.Interact runs for every rider whatever
            /// the owner id.
            /// </summary>
            private static bool Prefix(Sadle __instance, Humanoid character)
            {
                return true;
            }
        }

        /// <summary>
        /// Shows owner name in hover text.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class Tameable_GetHoverText_ShowOwner_Patch
        {
            /// <summary>
            /// Appends the owner line after the original hover text, only for listed prefabs with a
            /// stored owner name.
            /// </summary>
            private static void Postfix(Tameable __instance, ref string __result)
            {
                if (!BetterRidingPlugin.EnablePetBondingRestrictions.Value)
                {
                    return;
                }

                Character creature = __instance.GetComponent<Character>();
                if (creature == null)
                    return;
                if (!IsAllowedPetPrefab(creature))
                    return;

                string ownerName = GetOwnerName(creature);
                if (string.IsNullOrEmpty(ownerName))
                    return;
                // Skips appending when the text already holds the label, so the owner line never
                // appears twice.
                if (__result.Contains("Bonded Rider:"))
                    return;

                __result += "\n<color=orange>Bonded Rider: " + ownerName + "</color>";
            }
        }
    }
}
