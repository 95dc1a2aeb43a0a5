/*
 * Replaces the map markers of tamed creatures owned by the local player with minimap pins of its
 * own, refreshed at most once per second from a postfix on the player's update. Each refresh scans
 * the loaded characters, hides the pin that their MonsterMapIcon component would show, and creates
 * or moves a pin keyed by the creature's ZDOID. A second pass moves every tracked pin from network
 * data, so pins keep following a creature's network position. Four dictionaries keyed by ZDOID
 * cache the pin, sprite, name and color, and they are cleared and pruned together. Stale IDs, a
 * session change or turning bonding restrictions off clear everything, and turning them off also
 * re-enables the original icons.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BetterRiding.Behaviour
{
    [HarmonyPatch]
    public static class BondedDragonMapTracker
    {
        /// <summary>
        /// Network data key holding the owner's player ID; zero or absent means no owner, which
        /// IsBondedDragon rejects.
        /// </summary>
        private const string OwnerKey = "playerID";
        private const string OwnerNameKey = "ownerName";
        /// <summary>
        /// Per-creature network string with a hex color for the pin name; GetDragonNameColorHex
        /// falls back to the default hex when it is missing or malformed.
        /// </summary>
        private const string DragonNameColorKey = "BetterRiding_NameColor";
        private const string DefaultDragonNameColorHex = "FF9E29";

        /// <summary>
        /// Last seen local player, ZDOMan and Minimap; when any of them differs,
        /// CheckForSessionChange treats it as a new session and drops the cached pins.
        /// </summary>
        private static Player _lastLocalPlayer = null;
        private static ZDOMan _lastZDOMan = null;
        private static Minimap _lastMinimap = null;
        /// <summary>
        /// Set once the baseline above is recorded; ClearAllPins clears it so that the next update
        /// records a fresh baseline without clearing anything.
        /// </summary>
        private static bool _sessionInitialized = false;
        /// <summary>
        /// True while the tracker is idle because bonding restrictions are off; it makes the
        /// cleanup and icon restore happen once per switch instead of every frame.
        /// </summary>
        private static bool _trackerSuspendedForSharing = false;

        private const float UpdateInterval = 1.0f;

        /// <summary>
        /// Earliest Time.time for the next refresh; setting it to 0 forces a refresh on the next
        /// check.
        /// </summary>
        private static float _nextUpdateTime = 0f;

        /// <summary>
        /// Pins this class added to the minimap, one per creature network ID; apart from suppressed
        /// original icon pins, these are the only pins it removes.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> DragonPins =
            new Dictionary<ZDOID, Minimap.PinData>();

        private static readonly Dictionary<ZDOID, Sprite> DragonSprites =
            new Dictionary<ZDOID, Sprite>();

        private static readonly Dictionary<ZDOID, string> DragonNames =
            new Dictionary<ZDOID, string>();

        private static readonly Dictionary<ZDOID, string> DragonNameColors =
            new Dictionary<ZDOID, string>();

        /// <summary>
        /// Resolved once by reflection at class load; either may be null, and then GetZDO or
        /// GetZDOPosition just return null.
        /// </summary>
        private static readonly MethodInfo ZDOManGetZDOMethod =
            AccessTools.Method(typeof(ZDOMan), "GetZDO", new Type[] { typeof(ZDOID) });

        private static readonly MethodInfo ZDOGetPositionMethod =
            AccessTools.Method(typeof(ZDO), "GetPosition", Type.EmptyTypes);

        /// <summary>
        /// A missing config entry counts as disabled, which sends the update into its suspended
        /// branch.
        /// </summary>
        private static bool BondingRestrictionsEnabled()
        {
            return BetterRidingPlugin.EnablePetBondingRestrictions != null &&
                   BetterRidingPlugin.EnablePetBondingRestrictions.Value;
        }

        /// <summary>
        /// Runs after each Player.Update but acts only for the local player. The session check
        /// comes first so that caches from another world are dropped before any lookup, then the
        /// restriction switch, then the one-second throttle. Example: a refresh at Time.time 10.3
        /// sets the next one at 11.3, and frames before that return early. Out-of-range errors from
        /// stale network IDs, including the ones GetZDO rethrows, are caught here and reset all
        /// tracking.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Player_Update_Postfix(Player __instance)
        {
            if (__instance == null)
                return;

            if (__instance != Player.m_localPlayer)
                return;

            CheckForSessionChange(__instance);

            // When bonding restrictions are disabled, the original map
            // markers are restored.
            if (!BondingRestrictionsEnabled())
            {
                // Cleanup runs only on the first frame after restrictions are turned off; later
                // frames return straight away.
                if (!_trackerSuspendedForSharing)
                {
                    ClearCachedTrackingData();
                    RestoreOriginalMonsterMapIcons();
                    _trackerSuspendedForSharing = true;
                }

                return;
            }

            // When restrictions come back on, the timer reset makes tracking resume on this same
            // frame instead of waiting out an old deadline.
            if (_trackerSuspendedForSharing)
            {
                _trackerSuspendedForSharing = false;
                _nextUpdateTime = 0f;
            }

            if (Time.time < _nextUpdateTime)
                return;

            _nextUpdateTime = Time.time + UpdateInterval;

            try
            {
                // Loaded creatures are handled first, so new pins exist and carry fresh names and
                // sprites before the persistent pass moves every tracked pin.
                UpdateLoadedDragons();
                UpdatePersistentPins();
            }
            catch (ArgumentOutOfRangeException)
            {
                RecoverFromStaleZDOIDs();
            }
            catch (IndexOutOfRangeException)
            {
                RecoverFromStaleZDOIDs();
            }
        }

        /// <summary>
        /// The first call only records the baseline. Later calls compare the current player, ZDOMan
        /// and Minimap with it; a change in any of them clears the cached pins, adopts the new
        /// objects and forces an immediate refresh.
        /// </summary>
        private static void CheckForSessionChange(Player localPlayer)
        {
            ZDOMan currentZDOMan = ZDOMan.instance;
            Minimap currentMinimap = Minimap.instance;

            if (!_sessionInitialized)
            {
                _lastLocalPlayer = localPlayer;
                _lastZDOMan = currentZDOMan;
                _lastMinimap = currentMinimap;
                _sessionInitialized = true;
                return;
            }

            bool playerChanged = _lastLocalPlayer != localPlayer;
            bool zdoManChanged = !ReferenceEquals(_lastZDOMan, currentZDOMan);
            bool minimapChanged = _lastMinimap != currentMinimap;

            if (!playerChanged && !zdoManChanged && !minimapChanged)
                return;

            ClearCachedTrackingData();

            _lastLocalPlayer = localPlayer;
            _lastZDOMan = currentZDOMan;
            _lastMinimap = currentMinimap;
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Same reset as a session change, but unconditional, and it records the baseline again
        /// from the current globals so CheckForSessionChange does not clear again on the next
        /// frame.
        /// </summary>
        private static void RecoverFromStaleZDOIDs()
        {
            ClearCachedTrackingData();

            _lastLocalPlayer = Player.m_localPlayer;
            _lastZDOMan = ZDOMan.instance;
            _lastMinimap = Minimap.instance;
            _sessionInitialized = true;
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Removes the tracked pins from whatever minimap exists now, ignoring any removal error,
        /// then empties all four caches; with no minimap the caches are still emptied.
        /// </summary>
        private static void ClearCachedTrackingData()
        {
            Minimap map = Minimap.instance;

            if (map != null)
            {
                foreach (KeyValuePair<ZDOID, Minimap.PinData> pair in DragonPins)
                {
                    Minimap.PinData pin = pair.Value;

                    if (pin == null)
                        continue;

                    try
                    {
                        map.RemovePin(pin);
                    }
                    catch
                    {
                    }
                }
            }

            DragonPins.Clear();
            DragonSprites.Clear();
            DragonNames.Clear();
            DragonNameColors.Clear();
        }

        private static void UpdateLoadedDragons()
        {
            if (Player.m_localPlayer == null)
                return;

            if (Minimap.instance == null)
                return;

            // Scans every loaded Character on each refresh; only tamed ones owned by the local
            // player that have a MonsterMapIcon get pins.
            Character[] characters = UnityEngine.Object.FindObjectsOfType<Character>();

            foreach (Character dragon in characters)
            {
                if (dragon == null)
                    continue;

                // A dead creature that already has a pin loses it here and is skipped; a dead one
                // without a pin falls through, and RegisterOrUpdateDragon returns early on it.
                if (RemoveTrackedPinIfDead(dragon))
                    continue;

                if (!IsBondedDragon(dragon))
                    continue;

                RegisterOrUpdateDragon(dragon);
            }
        }

        /// <summary>
        /// Returns true only when the character is dead, has a valid network view and its ID is
        /// tracked, after dropping that ID's pin and cached data.
        /// </summary>
        private static bool RemoveTrackedPinIfDead(Character character)
        {
            if (character == null)
                return false;

            if (!character.IsDead())
                return false;

            ZNetView netView = character.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return false;

            ZDO zdo = netView.GetZDO();
            if (zdo == null)
                return false;

            ZDOID id = zdo.m_uid;

            if (!DragonPins.ContainsKey(id))
                return false;

            RemoveDragonPin(id);
            return true;
        }

        /// <summary>
        /// A character counts only if it is tamed, has valid network data, carries a MonsterMapIcon
        /// and stores a non-zero owner ID equal to the local player's ID.
        /// </summary>
        private static bool IsBondedDragon(Character character)
        {
            if (character == null)
                return false;

            if (!character.IsTamed())
                return false;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return false;

            ZNetView netView = character.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return false;

            ZDO zdo = netView.GetZDO();
            if (zdo == null)
                return false;

            Component monsterMapIcon = FindMonsterMapIcon(character.gameObject);
            if (monsterMapIcon == null)
                return false;

            long ownerId = zdo.GetLong(OwnerKey, 0L);
            if (ownerId == 0L)
                return false;

            return ownerId == localPlayer.GetPlayerID();
        }

        /// <summary>
        /// Refreshes the caches for one creature, suppresses its original icon pin, then creates a
        /// pin if none is tracked and moves it to the creature. Name and color are cached before
        /// CreatePin, so a new pin is labelled correctly from the start.
        /// </summary>
        private static void RegisterOrUpdateDragon(Character dragon)
        {
            if (dragon == null)
                return;

            if (Minimap.instance == null)
                return;

            ZNetView netView = dragon.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return;

            ZDO zdo = netView.GetZDO();
            if (zdo == null)
                return;

            ZDOID id = zdo.m_uid;

            if (dragon.IsDead())
            {
                RemoveDragonPin(id);
                return;
            }

            Component monsterMapIcon = FindMonsterMapIcon(dragon.gameObject);
            if (monsterMapIcon == null)
                return;

            string iconName;
            Sprite icon;
            ReadMonsterMapIcon(monsterMapIcon, out iconName, out icon);

            // A null sprite leaves any earlier cached sprite in place.
            if (icon != null)
            {
                DragonSprites[id] = icon;
            }

            string hoverName = "";

            try
            {
                hoverName = dragon.GetHoverName();
            }
            catch
            {
                hoverName = "";
            }

            // Name priority is the hover name, then the icon component's name, then a fixed label.
            // Example: an empty hover name with iconName set gives the iconName.
            if (!string.IsNullOrEmpty(hoverName))
            {
                DragonNames[id] = hoverName;
            }
            else if (!string.IsNullOrEmpty(iconName))
            {
                DragonNames[id] = iconName;
            }
            else
            {
                DragonNames[id] = "Bonded Dragon";
            }

            DragonNameColors[id] = GetDragonNameColorHex(zdo);

            // Runs on every refresh, so the original component is removed and disabled again each
            // time the creature is seen.
            DisableOriginalMonsterMapPin(monsterMapIcon);

            Minimap.PinData pinData;

            // A null entry is treated as missing and replaced; if the minimap is gone, CreatePin
            // returns null and nothing is stored.
            if (!DragonPins.TryGetValue(id, out pinData) || pinData == null)
            {
                pinData = CreatePin(id, dragon.transform.position);
                if (pinData == null)
                    return;

                DragonPins[id] = pinData;
            }

            // Position is set for both new and existing pins; UpdatePersistentPins may overwrite
            // it from the network position in the same refresh.
            pinData.m_pos = dragon.transform.position;

            string name;
            if (DragonNames.TryGetValue(id, out name) && !string.IsNullOrEmpty(name))
            {
                pinData.m_name = FormatDragonMapName(id, name);
            }

            Sprite storedIcon;
            if (DragonSprites.TryGetValue(id, out storedIcon) && storedIcon != null)
            {
                pinData.m_icon = storedIcon;
            }
        }

        /// <summary>
        /// Walks a copy of the keys because RemoveDragonPin can change the dictionary during the
        /// loop. For each pin it reads the network record: a non-zero owner other than the local
        /// player drops the pin, while owner 0 keeps it. Position, color, name and sprite are then
        /// refreshed from the record and the caches, so the pin follows the network position for as
        /// long as GetZDO finds the record.
        /// </summary>
        private static void UpdatePersistentPins()
        {
            if (Minimap.instance == null)
                return;

            if (DragonPins.Count == 0)
                return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            List<ZDOID> trackedIds = new List<ZDOID>(DragonPins.Keys);

            foreach (ZDOID id in trackedIds)
            {
                Minimap.PinData pinData;
                if (!DragonPins.TryGetValue(id, out pinData))
                    continue;

                if (pinData == null)
                    continue;

                ZDO zdo = GetZDO(id);
                // A record that is not found leaves the pin at its last position.
                if (zdo == null)
                    continue;

                long ownerId = zdo.GetLong(OwnerKey, 0L);

                if (ownerId != 0L && ownerId != localPlayer.GetPlayerID())
                {
                    RemoveDragonPin(id);
                    continue;
                }

                // Position fallback for non-local/loaded dragons.
                Vector3? pos = GetZDOPosition(zdo);
                if (pos.HasValue)
                {
                    pinData.m_pos = pos.Value;
                }

                // The color is read again on each pass, so a changed color string shows at the
                // next refresh.
                DragonNameColors[id] = GetDragonNameColorHex(zdo);

                string name;
                if (DragonNames.TryGetValue(id, out name) && !string.IsNullOrEmpty(name))
                {
                    pinData.m_name = FormatDragonMapName(id, name);
                }

                Sprite icon;
                if (DragonSprites.TryGetValue(id, out icon) && icon != null)
                {
                    pinData.m_icon = icon;
                }
            }
        }

        /// <summary>
        /// Looks up the network record through reflection. Out-of-range errors, whether thrown
        /// directly or wrapped in TargetInvocationException, are rethrown unwrapped so that the
        /// update loop's handlers can reset tracking; every other failure yields null.
        /// </summary>
        private static ZDO GetZDO(ZDOID id)
        {
            if (ZDOMan.instance == null)
                return null;

            if (ZDOManGetZDOMethod == null)
                return null;

            try
            {
                object result = ZDOManGetZDOMethod.Invoke(ZDOMan.instance, new object[] { id });
                return result as ZDO;
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException is ArgumentOutOfRangeException)
                {
                    throw ex.InnerException;
                }

                if (ex.InnerException is IndexOutOfRangeException)
                {
                    throw ex.InnerException;
                }

                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                throw;
            }
            catch (IndexOutOfRangeException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the position through reflection, or null if the method is unresolved, throws, or
        /// returns something other than a Vector3.
        /// </summary>
        private static Vector3? GetZDOPosition(ZDO zdo)
        {
            if (zdo == null)
                return null;

            if (ZDOGetPositionMethod == null)
                return null;

            try
            {
                object result = ZDOGetPositionMethod.Invoke(zdo, null);

                if (result is Vector3 position)
                {
                    return position;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Matches the icon component by type name only, so no compile-time reference to its type
        /// is needed. The object's own components are searched first, then those of its children,
        /// inactive ones included; the first match wins.
        /// </summary>
        private static Component FindMonsterMapIcon(GameObject gameObject)
        {
            if (gameObject == null)
                return null;

            Component[] components = gameObject.GetComponents<Component>();

            foreach (Component component in components)
            {
                if (component == null)
                    continue;

                Type type = component.GetType();
                if (type == null)
                    continue;

                if (type.Name == "MonsterMapIcon")
                {
                    return component;
                }
            }

            Component[] childComponents = gameObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in childComponents)
            {
                if (component == null)
                    continue;

                Type type = component.GetType();
                if (type == null)
                    continue;

                if (type.Name == "MonsterMapIcon")
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Re-enables the icon component on every loaded character, not only bonded ones; called
        /// only when restrictions are turned off.
        /// </summary>
        private static void RestoreOriginalMonsterMapIcons()
        {
            Character[] characters = UnityEngine.Object.FindObjectsOfType<Character>();

            foreach (Character dragon in characters)
            {
                if (dragon == null)
                    continue;

                Component monsterMapIcon = FindMonsterMapIcon(dragon.gameObject);
                if (monsterMapIcon == null)
                    continue;

                UnityEngine.Behaviour behaviour = monsterMapIcon as UnityEngine.Behaviour;
                if (behaviour != null)
                {
                    behaviour.enabled = true;
                }
            }
        }

        /// <summary>
        /// Reads the iconName and iconSprite fields through reflection; the outputs stay an empty
        /// string and null when a field is missing, unreadable or of another type.
        /// </summary>
        private static void ReadMonsterMapIcon(
            Component component,
            out string iconName,
            out Sprite iconSprite)
        {
            iconName = "";
            iconSprite = null;

            if (component == null)
                return;

            Type type = component.GetType();

            FieldInfo iconNameField = type.GetField(
                "iconName",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (iconNameField != null)
            {
                try
                {
                    object value = iconNameField.GetValue(component);
                    string text = value as string;
                    if (text != null)
                    {
                        iconName = text;
                    }
                }
                catch
                {
                }
            }

            FieldInfo iconSpriteField = type.GetField(
                "iconSprite",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (iconSpriteField != null)
            {
                try
                {
                    object value = iconSpriteField.GetValue(component);
                    Sprite sprite = value as Sprite;
                    if (sprite != null)
                    {
                        iconSprite = sprite;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes the pin stored in the component's mapMarker field from the minimap, clears the
        /// field, and disables the component so Unity stops calling its update methods. Errors
        /// while reading or writing the field are ignored, and the component is still disabled.
        /// </summary>
        private static void DisableOriginalMonsterMapPin(Component component)
        {
            if (component == null)
                return;

            Type type = component.GetType();

            FieldInfo mapMarkerField = type.GetField(
                "mapMarker",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (mapMarkerField != null)
            {
                try
                {
                    object value = mapMarkerField.GetValue(component);
                    Minimap.PinData pin = value as Minimap.PinData;

                    if (pin != null && Minimap.instance != null)
                    {
                        Minimap.instance.RemovePin(pin);
                    }

                    mapMarkerField.SetValue(component, null);
                }
                catch
                {
                }
            }

            UnityEngine.Behaviour behaviour = component as UnityEngine.Behaviour;
            if (behaviour != null)
            {
                behaviour.enabled = false;
            }
        }

        /// <summary>
        /// Returns a six-digit uppercase hex string. Example: " #ff9e29 " is trimmed, loses the
        /// hash and becomes "FF9E29"; "#FFF" has length 3 and gives the default, as does any
        /// non-hex character.
        /// </summary>
        private static string GetDragonNameColorHex(ZDO zdo)
        {
            if (zdo == null)
                return DefaultDragonNameColorHex;

            string value = zdo.GetString(DragonNameColorKey, DefaultDragonNameColorHex);
            if (string.IsNullOrEmpty(value))
                return DefaultDragonNameColorHex;

            value = value.Trim();

            if (value.StartsWith("#"))
            {
                value = value.Substring(1);
            }

            if (value.Length != 6)
                return DefaultDragonNameColorHex;

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                bool isHex =
                    (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F');

                if (!isHex)
                    return DefaultDragonNameColorHex;
            }

            return value.ToUpperInvariant();
        }

        /// <summary>
        /// Wraps the name in a rich-text color tag using the cached color for that ID, or the
        /// default. Example: "Ember" with no cached color becomes
        /// "&lt;color=#FF9E29&gt;Ember&lt;/color&gt;". Null or empty names are returned unchanged.
        /// </summary>
        private static string FormatDragonMapName(ZDOID id, string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            string colorHex = DefaultDragonNameColorHex;

            string storedColor;
            if (DragonNameColors.TryGetValue(id, out storedColor) &&
                !string.IsNullOrEmpty(storedColor))
            {
                colorHex = storedColor;
            }

            return "<color=#" + colorHex + ">" + name + "</color>";
        }

        /// <summary>
        /// Adds an Icon3 pin at the given position, labelled from the cached name or the fixed
        /// fallback, then applies the cached sprite if there is one. Returns null when no minimap
        /// exists.
        /// </summary>
        private static Minimap.PinData CreatePin(ZDOID id, Vector3 position)
        {
            if (Minimap.instance == null)
                return null;

            string name = "Bonded Dragon";

            string rawName;
            if (DragonNames.TryGetValue(id, out rawName) && !string.IsNullOrEmpty(rawName))
            {
                name = rawName;
            }

            string formattedName = FormatDragonMapName(id, name);

            Minimap.PinData pinData = Minimap.instance.AddPin(
                position,
                Minimap.PinType.Icon3,
                formattedName,
                false,
                false,
                0L,
                new Splatform.PlatformUserID()
            );

            Sprite icon;
            if (DragonSprites.TryGetValue(id, out icon) && icon != null)
            {
                pinData.m_icon = icon;
            }

            return pinData;
        }

        /// <summary>
        /// Public so that other code can drop a creature's pin; it removes the pin from the map if
        /// one is tracked and forgets the cached sprite, name and color. Out-of-range errors reset
        /// all tracking instead of propagating.
        /// </summary>
        public static void RemoveDragonPin(ZDOID id)
        {
            try
            {
                Minimap.PinData pinData;

                if (DragonPins.TryGetValue(id, out pinData))
                {
                    if (Minimap.instance != null && pinData != null)
                    {
                        Minimap.instance.RemovePin(pinData);
                    }

                    DragonPins.Remove(id);
                }

                DragonSprites.Remove(id);
                DragonNames.Remove(id);
                DragonNameColors.Remove(id);
            }
            catch (ArgumentOutOfRangeException)
            {
                RecoverFromStaleZDOIDs();
            }
            catch (IndexOutOfRangeException)
            {
                RecoverFromStaleZDOIDs();
            }
        }

        /// <summary>
        /// Clears cached map pins. Use this when BetterRiding itself knows the
        /// previous session/world context has changed.
        /// </summary>
        public static void ClearAllPins()
        {
            // Besides clearing the caches, the baseline is forgotten so the next update records a
            // new one, and the suspended flag is cleared so a still-disabled setting triggers the
            // restore again.
            ClearCachedTrackingData();
            _lastLocalPlayer = null;
            _lastZDOMan = null;
            _lastMinimap = null;
            _sessionInitialized = false;
            _trackerSuspendedForSharing = false;
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Before the game handles a character's death, drops any pin for its network ID while
        /// restrictions are enabled; an untracked ID only causes empty removals from the caches.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_RemoveTrackedDragonPin_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance)
            {
                if (__instance == null)
                    return;

                if (!BondingRestrictionsEnabled())
                    return;

                ZNetView netView = __instance.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid())
                    return;

                ZDO zdo = netView.GetZDO();
                if (zdo == null)
                    return;

                ZDOID id = zdo.m_uid;

                BondedDragonMapTracker.RemoveDragonPin(id);
            }
        }
    }
}
