/*
 * Registers help topics as player known texts by calling Player.AddKnownText and
 * Player.GetKnownTexts through reflection, fitting the arguments to whichever overload it finds. A
 * Player.Update postfix on the local player retries every two seconds, refreshing the Commands
 * text on each attempt, until IsKnown reports that entry. It resets that progress whenever the
 * local player object changes. Public Unlock methods add single topics. IsKnown checks the game's
 * known-text collection and otherwise falls back to a per-session set of IDs, which also stops
 * repeat additions. ResolveMethods does its lookup once, and BuildAddKnownTextArguments maps id,
 * title and body onto the chosen signature.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BetterRiding.Compendium
{
    /// <summary>
    /// BetterRiding Compendium entries.
    ///
    /// This file does not make gameplay, input or visual changes. It adds the mod's
    /// help texts to the player's known texts through Player.AddKnownText.
    ///
    /// Example:
    ///   Player player = Player.m_localPlayer;
    ///   BetterRiding.Compendium.BetterRidingCompendium.UnlockSummoning(player);
    /// </summary>
    public static class BetterRidingCompendium
    {
        // Stable IDs make it easy to avoid duplicate Compendium entries.
        public const string MountRidingId = "BetterRiding_MountRiding";
        public const string SummoningId = "BetterRiding_Summoning";
        public const string CompanionManagementId = "BetterRiding_CompanionManagement";
        public const string CommandsId = "BetterRiding_Commands";
        public const string FeedingId = "BetterRiding_Feeding";
        public const string StaminaId = "BetterRiding_Stamina";
        public const string FlyingId = "BetterRiding_Flying";
        public const string CombatId = "BetterRiding_Combat";
        public const string InjuredId = "BetterRiding_Injured";
        /// <summary>
        /// Unlock puts this in front of any id that lacks it, so Unlock("Foo", ...) stores
        /// "BetterRiding_Foo". The public ID constants already carry it and pass through unchanged.
        /// </summary>
        private const string Prefix = "BetterRiding_";
        /// <summary>
        /// The Commands title and body are the only entry the Update patch adds by itself. The body
        /// combines the control lists that the separate topics spread over several pages.
        /// </summary>
        private const string CommandsTitle = "BetterRiding Controls";
        private const string CommandsBody =
            "<color=#FFB81F>MOUNTING & TRAVEL</color>\n" +
            "<color=#7CFC00>E</color> - Mount / Dismount\n" +
            "<color=#7CFC00>W</color> - Move Forward\n" +
            "<color=#7CFC00>S</color> - Halt / Stop\n" +
            "<color=#7CFC00>F</color> - Fly / Land\n" +
            "<color=#7CFC00>R</color> - <color=#FF9E29>Auto Fly Toggle</color>: Toggle free movement and look around while traveling\n" +
            "<color=#7CFC00>Hold Ctrl</color> - Descend\n" +
            "<color=#7CFC00>Hold Spacebar</color> - Ascend\n\n" +
            "<color=#FFB81F>COMPANION COMMANDS</color>\n" +
            "<color=#7CFC00>Shift + B</color> - Recall Companion: Your dragon or pet will rush to your side\n" +
            "<color=#7CFC00>Shift + F</color> - Aerial Recall: Flying companions will return to their rider\n" +
            "<color=#7CFC00>Shift + V</color> - Stay: Command your companion to stop and remain in place. Flying companions will land and wait\n\n" +
            "<color=#FFB81F>COMPANION MANAGEMENT</color>\n" +
            "<color=#B266FF>Shift + I</color> - Open Companion Management\n" +
            "View health, hunger and preferred food, change behaviour, and choose the mount's name colour.\n\n" +
            "<color=#FFB81F>DRAGON ATTACKS</color>\n" +
            "Each dragon has different attacks!\n" +
            "Left Click - Primary Attack\n" +
            "Middle Click - Secondary Attack\n" +
            "V - Third Attack or Defensive Maneuver\n\n" +
            "<color=#FFB81F>DRAGON AIM</color>\n" +
            "<color=#7CFC00>Z</color> - Dragon Aim\n" +
            "<color=#7CFC00>X</color> - Switch Dragon Aim between Third Person and First Person";

        /// <summary>
        /// Ordinal set of prefixed IDs added or confirmed this session. It is cleared when the
        /// local player object changes or by ClearSessionCache. It blocks repeat AddKnownText calls
        /// and backs IsKnown when the game's collection cannot be read.
        /// </summary>
        private static readonly HashSet<string> s_sessionUnlocked = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Filled lazily by ResolveMethods. Because s_methodsResolved makes that a single lookup, a
        /// method not found the first time stays null for the rest of the session.
        /// </summary>
        private static MethodInfo s_addKnownTextMethod;
        private static MethodInfo s_getKnownTextsMethod;
        private static bool s_methodsResolved;

        // The Update patch only attempts the addition every two seconds.
        // If the local player is not ready yet, the patch simply
        // tries again shortly afterward.
        private static Player s_lastLocalPlayer;
        /// <summary>
        /// Set once the Commands entry is known for s_lastLocalPlayer; after that the Update
        /// postfix returns straight away every frame.
        /// </summary>
        private static bool s_defaultEntriesEnsured;
        /// <summary>
        /// Time.time before which attempts are skipped. Resetting it to 0 forces an attempt on the
        /// next frame.
        /// </summary>
        private static float s_nextEnsureAttemptTime;

        /// <summary>
        /// Runs every frame while a local player exists.
        ///
        /// It checks quickly, but the actual addition only happens periodically until the
        /// Commands entry is known.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_EnsureCompendiumEntries_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                // Every Player runs Update, so all but the local player are filtered out here.
                if (__instance == null || ReferenceEquals(__instance, Player.m_localPlayer) == false)
                    return;

                // A different local player object gets a fresh attempt and an empty session cache,
                // since the cached IDs were recorded against the previous player's known texts.
                if (ReferenceEquals(s_lastLocalPlayer, __instance) == false)
                {
                    s_lastLocalPlayer = __instance;
                    s_defaultEntriesEnsured = false;
                    s_nextEnsureAttemptTime = 0f;
                    s_sessionUnlocked.Clear();
                }

                if (s_defaultEntriesEnsured)
                    return;

                if (Time.time < s_nextEnsureAttemptTime)
                    return;

                // The next attempt time is set before trying, so a failed attempt is retried two
                // seconds later rather than every frame.
                s_nextEnsureAttemptTime = Time.time + 2.0f;

                // Refreshing before the check means stored text is brought up to date on the same
                // attempt that confirms the entry exists.
                RefreshKnownText(__instance, CommandsId, CommandsTitle, CommandsBody);
                bool commandsKnown = IsKnown(__instance, CommandsId, CommandsTitle);

                // Stop retrying once the Commands entry exists.
                s_defaultEntriesEnsured = commandsKnown;

                if (s_defaultEntriesEnsured)
                {
                    UnityEngine.Debug.Log("[BetterRiding] Compendium entries are ready.");
                }
            }
        }


        // ------------------------------------------------------------------
        // Convenience unlock methods
        // ------------------------------------------------------------------

        public static bool UnlockMountRiding(Player player = null)
        {
            // Each convenience method hands a fixed id, title and body to Unlock. The body is
            // stored as given, rich-text colour tags included, and the return value is Unlock's.
            return Unlock(MountRidingId, "Mounting & Travel",
                "<color=#7CFC00>E</color> - Mount / Dismount\n" +
                "<color=#7CFC00>W</color> - Move Forward\n" +
                "<color=#7CFC00>S</color> - Halt / Stop\n" +
                "<color=#7CFC00>F</color> - Fly / Land\n" +
                "<color=#7CFC00>R</color> - <color=#FF9E29>Auto Fly Toggle</color>: Toggle free movement and look around while traveling.\n" +
                "<color=#7CFC00>Hold Ctrl</color> - Descend\n" +
                "<color=#7CFC00>Hold Spacebar</color> - Ascend",
                player);
        }

        public static bool UnlockSummoning(Player player = null)
        {
            return Unlock(SummoningId, "Companion Commands",
                "<color=#7CFC00>Shift + B</color> - Recall Companion: Your dragon or pet will rush to your side.\n" +
                "<color=#7CFC00>Shift + F</color> - Aerial Recall: Flying companions will return to their rider.\n" +
                "<color=#7CFC00>Shift + V</color> - Stay: Command your companion to stop and remain in place. Flying companions will land and wait.",
                player);
        }

        public static bool UnlockCompanionManagement(Player player = null)
        {
            return Unlock(CompanionManagementId, "Companion Management",
                "Stand near one of your owned companions and press <color=#B266FF>Shift + I</color> to open Companion Management.\n\n" +
                "From this window you can view health, hunger and preferred food, change companion behaviour, and choose the mount's name colour.",
                player);
        }

        public static bool UnlockCommands(Player player = null)
        {
            // Uses the same title and body as the entry the Update patch adds, so once that patch
            // has succeeded this returns false.
            return Unlock(CommandsId, CommandsTitle, CommandsBody, player);
        }

        public static bool UnlockFeeding(Player player = null)
        {
            return Unlock(FeedingId, "Feeding & Preferred Food",
                "Companions have preferred foods.\n\n" +
                "Open Companion Management to see the foods accepted by the current creature. Drag a valid food onto the companion's feeding area to feed it.\n\n" +
                "Feeding time is preserved when supported companions are dismissed and summoned again.",
                player);
        }

        public static bool UnlockStamina(Player player = null)
        {
            return Unlock(StaminaId, "Mount Stamina",
                "Some mounts use stamina for movement and combat actions.\n\n" +
                "Running, flying, boosting or attacking may consume stamina depending on the mount and server configuration. Allow stamina to recover before attempting another demanding action.",
                player);
        }

        public static bool UnlockFlying(Player player = null)
        {
            return Unlock(FlyingId, "Flying & Dragon Aim",
                "<color=#7CFC00>F</color> - Fly / Land\n" +
                "<color=#7CFC00>R</color> - <color=#FF9E29>Auto Fly Toggle</color>: Toggle free movement and look around while traveling.\n" +
                "<color=#7CFC00>Hold Ctrl</color> - Descend\n" +
                "<color=#7CFC00>Hold Spacebar</color> - Ascend\n" +
                "<color=#7CFC00>Shift + F</color> - Aerial Recall: Flying companions will return to their rider.\n\n" +
                "While mounted:\n" +
                "<color=#7CFC00>Z</color> - Dragon Aim\n" +
                "<color=#7CFC00>X</color> - Switch Dragon Aim between Third Person and First Person.",
                player);
        }

        public static bool UnlockCombat(Player player = null)
        {
            return Unlock(CombatId, "Dragon Attacks",
                "Each dragon has different attacks!\n\n" +
                "Left Click - Primary Attack\n" +
                "Middle Click - Secondary Attack\n" +
                "V - Third Attack or Defensive Maneuver",
                player);
        }

        public static bool UnlockInjured(Player player = null)
        {
            return Unlock(InjuredId, "Injured Companions",
                "When a supported companion is defeated, it may become injured instead of permanently consuming its summoning item.\n\n" +
                "An injured companion cannot be summoned again until its injury cooldown has expired.",
                player);
        }

        // ------------------------------------------------------------------
        // Unlock
        // ------------------------------------------------------------------

        public static bool Unlock(string id, string title, string body, Player player = null)
        {
            // Blank input is rejected before the player is looked up or the cache is touched; a
            // null player falls back to the local player.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(body))
                return false;

            if (player == null) player = Player.m_localPlayer;
            if (player == null) return false;

            // Example: "Feeding" becomes "BetterRiding_Feeding", and the ordinal check stops a
            // second prefix from being added.
            if (!id.StartsWith(Prefix, StringComparison.Ordinal)) id = Prefix + id;
            ResolveMethods();
            if (s_addKnownTextMethod == null)
            {
                Debug.LogWarning("[BetterRiding] Could not find Player.AddKnownText; Compendium entry was not added.");
                return false;
            }

            // An entry already in the game's collection is recorded and reported as false, so
            // false means nothing was added by this call, not necessarily a failure.
            if (IsKnown(player, id, title))
            {
                s_sessionUnlocked.Add(id);
                return false;
            }

            // Catches IDs added earlier this session that the game's collection does not show, so
            // AddKnownText is not called twice for them.
            if (s_sessionUnlocked.Contains(id)) return false;

            try
            {
                object[] args = BuildAddKnownTextArguments(s_addKnownTextMethod, id, title, body);
                // Null here means the resolved overload takes no parameters.
                if (args == null)
                {
                    Debug.LogWarning("[BetterRiding] Unsupported Player.AddKnownText signature.");
                    return false;
                }

                s_addKnownTextMethod.Invoke(player, args);
                s_sessionUnlocked.Add(id);
                Debug.Log("[BetterRiding] Unlocked Compendium entry: " + title);
                return true;
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown inside AddKnownText, so the inner message is
                // logged when there is one.
                Debug.LogWarning("[BetterRiding] AddKnownText failed: " + (ex.InnerException?.Message ?? ex.Message));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BetterRiding] AddKnownText failed: " + ex.Message);
            }

            return false;
        }

        private static bool RefreshKnownText(Player player, string id, string title, string body)
        {
            if (player == null) return false;
            ResolveMethods();

            // If the known-text dictionary is available, update the existing value instead of
            // adding another entry with the same key.
            if (s_getKnownTextsMethod != null)
            {
                try
                {
                    // The title key is tried before the id key. A hit on either writes the new
                    // body and marks the id for this session without calling AddKnownText.
                    object value = s_getKnownTextsMethod.Invoke(player, null);
                    IDictionary dictionary = value as IDictionary;
                    if (dictionary != null)
                    {
                        if (dictionary.Contains(title))
                        {
                            dictionary[title] = body;
                            s_sessionUnlocked.Add(id);
                            return true;
                        }

                        if (dictionary.Contains(id))
                        {
                            dictionary[id] = body;
                            s_sessionUnlocked.Add(id);
                            return true;
                        }
                    }
                }
                catch
                {
                    // Fall back to the normal add path below.
                }
            }

            if (IsKnown(player, id, title))
            {
                // The entry exists, but its stored text may be from an older version of the mod.
                // Use the API again so the new text replaces it when the game supports replacement.
                if (s_addKnownTextMethod != null)
                {
                    try
                    {
                        object[] retryArgs = BuildAddKnownTextArguments(s_addKnownTextMethod, id, title, body);
                        if (retryArgs != null)
                        {
                            s_addKnownTextMethod.Invoke(player, retryArgs);
                            s_sessionUnlocked.Add(id);
                            return true;
                        }
                    }
                    catch
                    {
                        // Some Valheim builds may only allow adding new text.
                    }
                }

                // Known but not rewritten: false reports that nothing changed, and Unlock is not
                // reached, so no second entry is attempted.
                return false;
            }

            // Not known at all, so the regular Unlock path adds it, with its own blank-input and
            // session-cache checks.
            return Unlock(id, title, body, player);
        }

        public static bool IsKnown(Player player, string id, string title = null)
        {
            if (player == null || string.IsNullOrWhiteSpace(id))
                return false;

            ResolveMethods();
            // Without GetKnownTexts only IDs added or confirmed during this session count.
            if (s_getKnownTextsMethod == null)
                return s_sessionUnlocked.Contains(id);

            try
            {
                object value = s_getKnownTextsMethod.Invoke(player, null);
                if (value == null) return s_sessionUnlocked.Contains(id);

                if (value is IDictionary dictionary)
                {
                    // Direct key lookups come first. The loop below repeats the key tests with
                    // ordinal comparison and also matches when the id appears inside any stored
                    // value.
                    if (dictionary.Contains(id)) return true;
                    if (!string.IsNullOrWhiteSpace(title) && dictionary.Contains(title)) return true;

                    foreach (DictionaryEntry entry in dictionary)
                    {
                        string key = entry.Key?.ToString() ?? string.Empty;
                        string val = entry.Value?.ToString() ?? string.Empty;
                        if (string.Equals(key, id, StringComparison.Ordinal) ||
                            (!string.IsNullOrWhiteSpace(title) && string.Equals(key, title, StringComparison.Ordinal)) ||
                            val.Contains(id))
                        {
                            return true;
                        }
                    }
                    // A dictionary with no match returns false here, without consulting the
                    // session cache.
                    return false;
                }

                // A non-dictionary result is matched by substring on each item's ToString, or on
                // a key-value item's key alone, so a body naming another entry's title does not
                // count. A title that is a substring of another text can give a false positive.
                if (value is IEnumerable enumerable)
                {
                    foreach (object item in enumerable)
                    {
                        if (item == null) continue;
                        string text = item is KeyValuePair<string, string> pair ? pair.Key : item.ToString();
                        if (string.IsNullOrEmpty(text)) continue;
                        if (text.Contains(id) || (!string.IsNullOrWhiteSpace(title) && text.Contains(title)))
                            return true;
                    }
                }
            }
            catch
            {
                // Fall through to the session cache.
            }

            // Reached when the result is neither a dictionary nor an enumerable with a match, or
            // when reading it threw.
            return s_sessionUnlocked.Contains(id);
        }

        private static void ResolveMethods()
        {
            if (s_methodsResolved) return;
            // The flag is set before scanning, so a scan that finds nothing is never repeated.
            s_methodsResolved = true;

            MethodInfo[] methods = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (MethodInfo method in methods)
            {
                if (method == null) continue;

                if (string.Equals(method.Name, "AddKnownText", StringComparison.Ordinal))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // When there are several AddKnownText overloads, the one with the most
                    // parameters wins; on equal counts the first one found is kept.
                    if (s_addKnownTextMethod == null || parameters.Length > s_addKnownTextMethod.GetParameters().Length)
                    {
                        s_addKnownTextMethod = method;
                    }
                }
                else if (string.Equals(method.Name, "GetKnownTexts", StringComparison.Ordinal))
                {
                    // Only a parameterless overload fits the no-argument Invoke used by IsKnown
                    // and RefreshKnownText.
                    if (method.GetParameters().Length == 0)
                    {
                        s_getKnownTextsMethod = method;
                    }
                }
            }
        }

        private static object[] BuildAddKnownTextArguments(MethodInfo method, string id, string title, string body)
        {
            if (method == null) return null;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 0) return null;

            object[] args = new object[parameters.Length];
            // stringIndex counts string parameters filled so far, and stringCount, found in the
            // first pass, decides which mapping the second pass uses.
            int stringIndex = 0;
            int stringCount = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType == typeof(string))
                    stringCount++;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                Type type = parameter.ParameterType;

                if (type == typeof(string))
                {
                    // With three or more strings they get id, title and body in order, and any
                    // extra strings also get body. With two they get title then body, and a lone
                    // string gets title. Example: (string, string, bool) gives [title, body,
                    // false].
                    if (stringCount >= 3)
                    {
                        switch (stringIndex)
                        {
                            case 0: args[i] = id; break; // internal id/key
                            case 1: args[i] = title; break; // display item/name
                            default: args[i] = body; break; // known text/body
                        }
                    }
                    else if (stringCount == 2)
                    {
                        args[i] = stringIndex == 0 ? title : body;
                    }
                    else
                    {
                        args[i] = title;
                    }
                    stringIndex++;
                }
                else if (parameter.HasDefaultValue)
                {
                    // Non-string parameters take their declared default if they have one,
                    // otherwise false for bool, a zeroed value for other value types, and null for
                    // reference types.
                    args[i] = parameter.DefaultValue;
                }
                else if (type == typeof(bool))
                {
                    args[i] = false;
                }
                else if (type.IsValueType)
                {
                    args[i] = Activator.CreateInstance(type);
                }
                else
                {
                    args[i] = null;
                }
            }

            return args;
        }

        // Convenient during testing: open the Compendium afterwards to check every category.
        public static void UnlockAllForTesting(Player player = null)
        {
            // Each call checks and caches on its own, so a second run adds nothing new and every
            // call returns false.
            if (player == null) player = Player.m_localPlayer;
            if (player == null) return;

            UnlockMountRiding(player);
            UnlockSummoning(player);
            UnlockCompanionManagement(player);
            UnlockCommands(player);
            UnlockFeeding(player);
            UnlockStamina(player);
            UnlockFlying(player);
            UnlockCombat(player);
            UnlockInjured(player);
        }

        /// <summary>Clears only the small duplicate-prevention cache. Vanilla save data remains intact.</summary>
        public static void ClearSessionCache()
        {
            // s_defaultEntriesEnsured is not reset here, so the Update patch does not add the
            // Commands entry again after a clear.
            s_sessionUnlocked.Clear();
        }
    }
}
