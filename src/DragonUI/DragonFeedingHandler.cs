/*
 * Feeds a tamed dragon one unit of food from the local player's inventory, reaching the game's own
 * consume path through reflection. TryFeed runs its checks in order, and the first one that fails
 * returns false with a message for the player. These checks cover the dragon, the item, the
 * player, the inventory, taming, the AI, accepted food, hunger, the stack and presence in the
 * inventory. After the checks it claims network ownership if needed and removes one unit. It then
 * invokes Tameable.OnConsumedItem, applies the MonsterAI consume heal and plays the pet effect. If
 * that work throws, one unit is put back through whichever Inventory.AddItem overload reflection
 * finds.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BetterRiding.DragonUI
{
    public static class DragonFeedingHandler
    {
        /// <summary>
        /// Includes non-public members; when the field does not exist this is null and
        /// IsAcceptedFood rejects every item.
        /// </summary>
        private static readonly FieldInfo ConsumeItemsField =
            typeof(MonsterAI).GetField(
                "m_consumeItems",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

        /// <summary>
        /// Read in ApplyVanillaFeed; when null, feeding applies no heal.
        /// </summary>
        private static readonly FieldInfo ConsumeHealField =
            typeof(MonsterAI).GetField(
                "m_consumeHeal",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

        /// <summary>
        /// Holds the effect list PlayPetEffect plays; when null only a debug line is logged.
        /// </summary>
        private static readonly FieldInfo PetEffectField =
            typeof(Tameable).GetField(
                "m_petEffect",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

        /// <summary>
        /// Null when no OnConsumedItem(ItemDrop) exists; ApplyVanillaFeed then throws, and TryFeed
        /// catches it and refunds the food.
        /// </summary>
        private static readonly MethodInfo? OnConsumedItemMethod =
            AccessTools.Method(
                typeof(Tameable),
                "OnConsumedItem",
                new Type[] { typeof(ItemDrop) }
            );

        /// <summary>
        /// When this lookup fails, IsHungry reports the dragon as hungry, so feeding is not blocked
        /// by it.
        /// </summary>
        private static readonly MethodInfo? IsHungryMethod =
            AccessTools.Method(typeof(Tameable), "IsHungry");

        /// <summary>
        /// Returns true only after one unit was removed and the feed steps finished without
        /// throwing, and message is set on every path. The first failing check decides the message.
        /// For example, a non-food item given to a full dragon reports that the dragon does not eat
        /// it rather than that it is not hungry, because the food check runs before the hunger
        /// check.
        /// </summary>
        public static bool TryFeed(Character dragon, ItemDrop.ItemData item, out string message)
        {
            message = "";

            if (dragon == null)
            {
                message = "Dragon is no longer available.";
                return false;
            }

            if (item == null)
            {
                message = "No item selected.";
                return false;
            }

            Player? localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                message = "Player not available.";
                return false;
            }

            Inventory? inventory = localPlayer.GetInventory();
            if (inventory == null)
            {
                message = "Inventory not available.";
                return false;
            }

            Tameable? tameable = dragon.GetComponent<Tameable>();
            if (tameable == null || !tameable.IsTamed())
            {
                message = "This dragon is not tamed.";
                return false;
            }

            MonsterAI? monsterAI = dragon.GetComponent<MonsterAI>();
            if (monsterAI == null)
            {
                message = "Dragon has no feeding AI.";
                return false;
            }

            if (!IsAcceptedFood(monsterAI, item))
            {
                message = "Your dragon does not eat that.";
                return false;
            }

            if (!IsHungry(tameable))
            {
                message = dragon.GetHoverName() + " is not hungry.";
                return false;
            }

            // Refuses an item object whose stack is already used up, before any ownership change
            // or removal happens.
            if (item.m_stack <= 0)
            {
                message = "That item is no longer available.";
                return false;
            }

            // The caller's item reference is checked against the live inventory, so an item moved
            // or consumed since it was picked up is refused.
            if (!inventory.ContainsItem(item))
            {
                message = "That food is no longer in your inventory.";
                return false;
            }

            // Ownership is claimed only when the view is valid and owned elsewhere, before the
            // feed steps change the dragon. An exception from the claim is swallowed and feeding
            // continues anyway.
            ZNetView? netView = dragon.GetComponent<ZNetView>();

            if (netView != null && netView.IsValid() && !netView.IsOwner())
            {
                try
                {
                    netView.ClaimOwnership();
                }
                catch
                {
                }
            }

            // Resolved before removal, so a missing drop prefab refuses the feed while the
            // inventory is still untouched.
            ItemDrop? consumedItem = GetItemDrop(item);
            if (consumedItem == null)
            {
                message = "Could not resolve dragon food.";
                BetterRidingPlugin.BetterRidingLogger.LogError(
                    "Dragon UI feeding failed: Could not resolve ItemDrop for " + GetItemName(item)
                );
                return false;
            }

            // From here on the unit is gone, so any failure below has to give it back.
            bool removed = inventory.RemoveItem(item, 1);
            if (!removed)
            {
                message = "Could not remove food from inventory.";
                return false;
            }

            // PlayPetEffect catches its own exceptions, so reaching the catch means
            // ApplyVanillaFeed failed.
            try
            {
                ApplyVanillaFeed(dragon, monsterAI, tameable, consumedItem);
                PlayPetEffect(dragon, tameable);
            }
            catch (Exception ex)
            {
                BetterRidingPlugin.BetterRidingLogger.LogError(
                    "Dragon UI feeding failed: " + ex
                );

                // Returns one unit; the failure message is reported even if the refund itself
                // could not be added.
                RefundFood(inventory, item);

                message = "Dragon feeding failed.";
                return false;
            }

            message = "Fed " + dragon.GetHoverName();
            return true;
        }

        /// <summary>
        /// Maps the inventory item to the ItemDrop component on its drop prefab, the type
        /// OnConsumedItem takes. It returns null when there is no prefab or the prefab has no such
        /// component.
        /// </summary>
        private static ItemDrop? GetItemDrop(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.m_dropPrefab == null)
            {
                return null;
            }

            return item.m_dropPrefab.GetComponent<ItemDrop>();
        }

        /// <summary>
        /// Reads the MonsterAI consume list by reflection and returns true on the first ItemDrop
        /// entry whose item data matches. A missing field, a value that is not enumerable, an empty
        /// list, or entries that are not ItemDrop all end in false.
        /// </summary>
        private static bool IsAcceptedFood(MonsterAI monsterAI, ItemDrop.ItemData item)
        {
            if (monsterAI == null || item == null)
            {
                return false;
            }

            if (ConsumeItemsField == null)
            {
                return false;
            }

            object rawConsumeItems = ConsumeItemsField.GetValue(monsterAI);

            if (!(rawConsumeItems is IEnumerable consumeEnumerable))
            {
                return false;
            }

            foreach (object consumeObject in consumeEnumerable)
            {
                ItemDrop? acceptedDropPrefab = consumeObject as ItemDrop;
                if (acceptedDropPrefab == null)
                {
                    continue;
                }

                ItemDrop.ItemData? acceptedItem = acceptedDropPrefab.m_itemData;
                if (acceptedItem == null)
                {
                    continue;
                }

                if (ItemsMatch(acceptedItem, item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the shared display name first and then, if that does not match, the drop prefab
        /// names with "(Clone)" removed. For example, prefabs named "Berry(Clone)" and "Berry" both
        /// become "Berry" and match.
        /// </summary>
        private static bool ItemsMatch(
            ItemDrop.ItemData accepted,
            ItemDrop.ItemData supplied
        )
        {
            if (accepted == null || supplied == null)
            {
                return false;
            }

            if (
                accepted.m_shared != null &&
                supplied.m_shared != null
            )
            {
                string? acceptedItemName = accepted.m_shared.m_name;
                string? suppliedItemName = supplied.m_shared.m_name;

                // An empty accepted name is skipped here, so two unnamed items never match by name
                // alone.
                if (
                    !string.IsNullOrEmpty(acceptedItemName) &&
                    acceptedItemName == suppliedItemName
                )
                {
                    return true;
                }
            }

            if (
                accepted.m_dropPrefab != null &&
                supplied.m_dropPrefab != null
            )
            {
                // Replace removes "(Clone)" wherever it appears, so instantiated copies compare
                // equal to their source prefab names.
                string acceptedPrefabName =
                    accepted.m_dropPrefab.name.Replace("(Clone)", "");

                string suppliedPrefabName =
                    supplied.m_dropPrefab.name.Replace("(Clone)", "");

                if (acceptedPrefabName == suppliedPrefabName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the game's hunger result when one is available. If the method is missing,
        /// throws, or returns something other than a bool, the dragon counts as hungry. Only a null
        /// tameable gives false.
        /// </summary>
        private static bool IsHungry(Tameable tameable)
        {
            if (tameable == null)
            {
                return false;
            }

            if (IsHungryMethod == null)
            {
                return true;
            }

            try
            {
                object? result = IsHungryMethod.Invoke(tameable, null);

                if (result is bool hungry)
                {
                    return hungry;
                }
            }
            catch
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// Null arguments return without effect, and TryFeed has already excluded them. A missing
        /// OnConsumedItem throws instead, so TryFeed's catch refunds the food.
        /// </summary>
        private static void ApplyVanillaFeed(
            Character dragon,
            MonsterAI monsterAI,
            Tameable tameable,
            ItemDrop consumedItem
        )
        {
            if (dragon == null)
            {
                return;
            }

            if (monsterAI == null)
            {
                return;
            }

            if (tameable == null)
            {
                return;
            }

            if (consumedItem == null)
            {
                return;
            }

            if (OnConsumedItemMethod == null)
            {
                throw new MissingMethodException(
                    "Could not find Tameable.OnConsumedItem(ItemDrop)"
                );
            }

            // This intentionally calls vanilla behavior instead of manually
            // modifying hunger or hidden tameness.
            OnConsumedItemMethod.Invoke(tameable, new object[] { consumedItem });

            // Heal starts at zero, so a missing field, a non-float value or a zero setting skips
            // healing; for example, a consume heal of 25 calls Heal with 25.
            float consumeHeal = 0f;

            if (ConsumeHealField != null)
            {
                object rawHeal = ConsumeHealField.GetValue(monsterAI);

                if (rawHeal is float healFloat)
                {
                    consumeHeal = healFloat;
                }
            }

            if (consumeHeal > 0f)
            {
                dragon.Heal(consumeHeal, true);
            }
        }

        /// <summary>
        /// Plays the tameable's pet effect at the dragon's position and rotation. Every failure is
        /// logged or ignored and never thrown, so an effect problem never causes a refund.
        /// </summary>
        private static void PlayPetEffect(Character dragon, Tameable tameable)
        {
            if (dragon == null)
            {
                return;
            }

            if (tameable == null)
            {
                return;
            }

            if (PetEffectField == null)
            {
                BetterRidingPlugin.BetterRidingLogger.LogDebug(
                    "Dragon UI feeding: Tameable.m_petEffect was not found."
                );
                return;
            }

            try
            {
                object rawEffectList = PetEffectField.GetValue(tameable);

                EffectList? effectList = rawEffectList as EffectList;

                if (effectList == null)
                {
                    return;
                }

                InvokeEffectListCreateSafe(
                    effectList,
                    dragon.transform.position,
                    dragon.transform.rotation,
                    dragon.transform
                );
            }
            catch (Exception ex)
            {
                BetterRidingPlugin.BetterRidingLogger.LogWarning(
                    "Could not play dragon pet effect: " + ex.Message
                );
            }
        }

        /// <summary>
        /// Puts one unit back after a failed feed. Items without a drop prefab are not refunded,
        /// and a failed or missing AddItem is only logged.
        /// </summary>
        private static void RefundFood(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null)
            {
                return;
            }

            if (item == null)
            {
                return;
            }

            if (item.m_dropPrefab == null)
            {
                return;
            }

            try
            {
                // One unit comes back as an item of its own; the removed item object is the stack
                // left behind, or an emptied one.
                ItemDrop.ItemData refund = item.Clone();
                // Set to one so exactly the removed unit is returned, whatever stack count the
                // source item carries.
                refund.m_stack = 1;
                bool refunded = TryAddItemSafe(inventory, refund);

                if (!refunded)
                {
                    BetterRidingPlugin.BetterRidingLogger.LogWarning(
                        "Could not refund dragon food after feeding failure: no compatible Inventory.AddItem overload was found."
                    );
                }
            }
            catch (Exception ex)
            {
                BetterRidingPlugin.BetterRidingLogger.LogWarning(
                    "Could not refund dragon food after feeding failure: " + ex.Message
                );
            }
        }

        /// <summary>
        /// Scores every EffectList.Create overload: 100 if it starts with (Vector3, Quaternion), 10
        /// if any parameter is a Transform, plus the parameter count. For example, Create(Vector3,
        /// Quaternion, Transform, float) scores 100+10+4=114 and beats Create(Vector3, Quaternion)
        /// at 102. The highest-scoring overload with those two leading types is invoked.
        /// </summary>
        private static void InvokeEffectListCreateSafe(
            EffectList effectList,
            Vector3 position,
            Quaternion rotation,
            Transform parent
        )
        {
            if (effectList == null)
            {
                return;
            }

            MethodInfo? createMethod = typeof(EffectList)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "Create")
                .OrderByDescending(m =>
                {
                    ParameterInfo[] ps = m.GetParameters();

                    int score = 0;

                    // Prefer overloads starting with (Vector3 position, Quaternion rotation).
                    if (
                        ps.Length >= 2 &&
                        ps[0].ParameterType == typeof(Vector3) &&
                        ps[1].ParameterType == typeof(Quaternion)
                    )
                    {
                        score += 100;
                    }

                    // Usually the parent transform overload.
                    if (ps.Any(x => x.ParameterType == typeof(Transform)))
                    {
                        score += 10;
                    }

                    // Prefer more specific overloads over one-parameter ones.
                    score += ps.Length;

                    return score;
                })
                .FirstOrDefault(m =>
                {
                    ParameterInfo[] ps = m.GetParameters();

                    return
                        ps.Length >= 2 &&
                        ps[0].ParameterType == typeof(Vector3) &&
                        ps[1].ParameterType == typeof(Quaternion);
                });

            // No overload starting with Vector3 and Quaternion means the effect is skipped with a
            // warning.
            if (createMethod == null)
            {
                BetterRidingPlugin.BetterRidingLogger.LogWarning(
                    "Dragon UI feeding: Could not find a compatible EffectList.Create overload."
                );

                return;
            }

            ParameterInfo[] parameters = createMethod.GetParameters();
            object?[] args = new object?[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                Type pType = p.ParameterType;

                if (i == 0 && pType == typeof(Vector3))
                {
                    args[i] = position;
                    continue;
                }

                if (i == 1 && pType == typeof(Quaternion))
                {
                    args[i] = rotation;
                    continue;
                }

                // Every Transform parameter gets the dragon's transform, not only the first one.
                if (pType == typeof(Transform))
                {
                    args[i] = parent;
                    continue;
                }

                if (p.HasDefaultValue)
                {
                    args[i] = p.DefaultValue;
                    continue;
                }

                // Value-type parameters without a default get a zero-initialized instance;
                // reference types fall through to null.
                if (pType.IsValueType)
                {
                    args[i] = Activator.CreateInstance(pType);
                    continue;
                }

                args[i] = null;
            }

            createMethod.Invoke(effectList, args);
        }

        /// <summary>
        /// Adds the item through whichever Inventory.AddItem overload exists, trying overloads
        /// whose first parameter is the item data before ones whose first parameter is a string.
        /// Only the first match is invoked: a bool result is returned as is, and any other return
        /// counts as success. It returns false when nothing matches or the item has no drop prefab.
        /// </summary>
        private static bool TryAddItemSafe(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null || item.m_dropPrefab == null)
            {
                return false;
            }

            MethodInfo[] candidates = typeof(Inventory)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "AddItem")
                .ToArray();

            // First try an overload taking the item data itself.
            foreach (MethodInfo method in candidates)
            {
                ParameterInfo[] parameters = method.GetParameters();

                if (parameters.Length < 1)
                {
                    continue;
                }

                if (parameters[0].ParameterType != typeof(ItemDrop.ItemData))
                {
                    continue;
                }

                object?[] args = BuildAddItemArguments(parameters, item);

                object? result = method.Invoke(inventory, args);

                if (method.ReturnType == typeof(bool) && result is bool success)
                {
                    return success;
                }

                return true;
            }

            // Fallback for an overload taking the item name.
            foreach (MethodInfo method in candidates)
            {
                ParameterInfo[] parameters = method.GetParameters();

                if (parameters.Length < 1)
                {
                    continue;
                }

                if (parameters[0].ParameterType != typeof(string))
                {
                    continue;
                }

                object?[] args = BuildAddItemArguments(parameters, item);

                object? result = method.Invoke(inventory, args);

                if (method.ReturnType == typeof(bool) && result is bool success)
                {
                    return success;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds arguments for an AddItem overload from parameter types and names. Anything not
        /// recognised gets its default value, then a zero value, then null.
        /// </summary>
        private static object?[] BuildAddItemArguments(
            ParameterInfo[] parameters,
            ItemDrop.ItemData item
        )
        {
            object?[] args = new object?[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                Type pType = p.ParameterType;
                string pName = p.Name ?? "";

                if (pType == typeof(ItemDrop.ItemData))
                {
                    args[i] = item;
                    continue;
                }

                if (pType == typeof(string))
                {
                    // A string that is the first parameter, or whose name contains "name", gets
                    // the prefab name, or the crafter name when "crafter" also appears (for
                    // example crafterName). Every other string gets empty text.
                    if (i == 0 || pName.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (pName.IndexOf("crafter", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            args[i] = item.m_crafterName;
                        }
                        else
                        {
                            args[i] = item.m_dropPrefab.name;
                        }
                    }
                    else
                    {
                        args[i] = "";
                    }

                    continue;
                }

                if (pType == typeof(int))
                {
                    if (pName.IndexOf("quality", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        args[i] = item.m_quality;
                    }
                    else if (pName.IndexOf("variant", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        args[i] = item.m_variant;
                    }
                    else if (pName.IndexOf("amount", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        pName.IndexOf("stack", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Amount and stack parameters are pinned to 1 so the refund adds a single
                        // unit.
                        args[i] = 1;
                    }
                    else
                    {
                        args[i] = p.HasDefaultValue ? p.DefaultValue : 0;
                    }

                    continue;
                }

                if (pType == typeof(long))
                {
                    // Longs with "crafter" in their name get the crafter id; other longs get their
                    // default or 0.
                    if (pName.IndexOf("crafter", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        args[i] = item.m_crafterID;
                    }
                    else
                    {
                        args[i] = p.HasDefaultValue ? p.DefaultValue : 0L;
                    }

                    continue;
                }

                if (pType == typeof(bool))
                {
                    args[i] = p.HasDefaultValue ? p.DefaultValue : false;
                    continue;
                }

                if (p.HasDefaultValue)
                {
                    args[i] = p.DefaultValue;
                    continue;
                }

                args[i] = pType.IsValueType
                    ? Activator.CreateInstance(pType)
                    : null;
            }

            return args;
        }

        /// <summary>
        /// Builds a log label from the shared name, then the drop prefab name, then "Unknown".
        /// </summary>
        private static string GetItemName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return "Unknown";
            }

            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                return item.m_shared.m_name;
            }

            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }

            return "Unknown";
        }
    }
}
