/*
 * Intercepts InventoryGui.OnDropOutside with a Harmony prefix, so a drag ending over the dragon
 * drop target feeds the dragon instead of dropping the item. The game runs normally unless the
 * window is open, the pointer is over a target with a dragon, and the reflected drag state shows
 * an item still in its inventory with a positive amount. In that case the prefix calls
 * DragonFeedingHandler.TryFeed, shows the resulting message and clears the drag. It refreshes the
 * window after success and skips the original method.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterRiding.DragonUI
{
    [HarmonyPatch]
    public static class DragonInventoryFeedPatch
    {
        /// <summary>
        /// Private drag fields of InventoryGui, read by the prefix and reset directly by ClearDrag
        /// as a fallback.
        /// </summary>
        private static readonly FieldInfo DragItemField =
            AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        private static readonly FieldInfo DragInventoryField =
            AccessTools.Field(typeof(InventoryGui), "m_dragInventory");

        private static readonly FieldInfo DragAmountField =
            AccessTools.Field(typeof(InventoryGui), "m_dragAmount");

        private static readonly FieldInfo DragGoField =
            AccessTools.Field(typeof(InventoryGui), "m_dragGo");

        /// <summary>
        /// Used by ClearDrag to end the drag by setting up an empty drag item.
        /// </summary>
        private static readonly MethodInfo SetupDragItemMethod =
            AccessTools.Method(
                typeof(InventoryGui),
                "SetupDragItem",
                new Type[]
                {
                    typeof(ItemDrop.ItemData),
                    typeof(Inventory),
                    typeof(int)
                }
            );

        /// <summary>
        /// Harmony calls this to choose the patched method, matched by the name OnDropOutside
        /// alone.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(InventoryGui),
                "OnDropOutside"
            );
        }

        /// <summary>
        /// Returning true runs the original drop and false skips it. Each unmet condition returns
        /// true, so ordinary drops are left to the game.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            if (!DragonManagementWindow.IsOpen)
            {
                return true;
            }

            if (!DragonFoodDropTarget.PointerIsOverDragon)
            {
                return true;
            }

            Character? dragon = DragonFoodDropTarget.CurrentDragon;
            if (dragon == null)
            {
                return true;
            }

            ItemDrop.ItemData? item = GetDragItem(__instance);
            Inventory? inventory = GetDragInventory(__instance);
            int amount = GetDragAmount(__instance);

            if (item == null)
            {
                return true;
            }

            if (inventory == null)
            {
                return true;
            }

            // The amount is only checked to be positive; TryFeed always uses one unit whatever
            // amount was dragged.
            if (amount <= 0)
            {
                return true;
            }

            if (!inventory.ContainsItem(item))
            {
                return true;
            }

            BetterRidingPlugin.BetterRidingLogger.LogDebug(
                "[DragonFeed] OnDropOutside intercepted: " + GetItemName(item)
            );

            bool fed = DragonFeedingHandler.TryFeed(
                dragon,
                item,
                out string feedMessage
            );

            Player? player = Player.m_localPlayer;
            if (player != null && !string.IsNullOrEmpty(feedMessage))
            {
                ShowCenterMessageSafe(player, feedMessage);
            }

            // Cleared whether or not feeding succeeded; because the original drop is skipped, a
            // refused item is not dropped into the world either.
            ClearDrag(__instance);

            if (fed)
            {
                DragonManagementWindow.RefreshDragonInfo();

                BetterRidingPlugin.BetterRidingLogger.LogDebug(
                    "[DragonFeed] Dragon fed successfully."
                );
            }
            else
            {
                BetterRidingPlugin.BetterRidingLogger.LogDebug(
                    "[DragonFeed] Feed rejected: " + feedMessage
                );
            }

            return false;
        }

        /// <summary>
        /// Looks for a Character.Message overload whose first two parameters are the message type
        /// and the text. It passes Center and the message, and fills any later parameters with
        /// defaults, zero values or null. A missing overload or an exception only logs a warning.
        /// </summary>
        private static void ShowCenterMessageSafe(Player player, string message)
        {
            if (player == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                MethodInfo? messageMethod = typeof(Character)
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "Message")
                        {
                            return false;
                        }

                        ParameterInfo[] ps = m.GetParameters();

                        if (ps.Length < 2)
                        {
                            return false;
                        }

                        return ps[0].ParameterType == typeof(MessageHud.MessageType) &&
                               ps[1].ParameterType == typeof(string);
                    });

                if (messageMethod == null)
                {
                    BetterRidingPlugin.BetterRidingLogger.LogWarning(
                        "[DragonUI] Could not find current Character.Message method."
                    );

                    return;
                }

                ParameterInfo[] parameters = messageMethod.GetParameters();
                object?[] args = new object?[parameters.Length];

                // Indexes 0 and 1 exist because the lookup required at least two parameters.
                args[0] = MessageHud.MessageType.Center;
                args[1] = message;

                for (int i = 2; i < parameters.Length; i++)
                {
                    ParameterInfo p = parameters[i];

                    if (p.HasDefaultValue)
                    {
                        args[i] = p.DefaultValue;
                        continue;
                    }

                    args[i] = p.ParameterType.IsValueType
                        ? Activator.CreateInstance(p.ParameterType)
                        : null;
                }

                messageMethod.Invoke(player, args);
            }
            catch (Exception ex)
            {
                BetterRidingPlugin.BetterRidingLogger.LogWarning(
                    "[DragonUI] Failed to show center message: " + ex.Message
                );
            }
        }

        private static ItemDrop.ItemData? GetDragItem(InventoryGui gui)
        {
            if (gui == null || DragItemField == null)
            {
                return null;
            }

            // A missing field or a value of another type gives null, which makes the prefix return
            // true.
            return DragItemField.GetValue(gui) as ItemDrop.ItemData;
        }

        private static Inventory? GetDragInventory(InventoryGui gui)
        {
            if (gui == null || DragInventoryField == null)
            {
                return null;
            }

            return DragInventoryField.GetValue(gui) as Inventory;
        }

        /// <summary>
        /// A missing field or a non-int value yields 0, which makes the prefix leave the drop to
        /// the game.
        /// </summary>
        private static int GetDragAmount(InventoryGui gui)
        {
            if (gui == null || DragAmountField == null)
            {
                return 0;
            }

            object raw = DragAmountField.GetValue(gui);

            if (raw is int amount)
            {
                return amount;
            }

            return 0;
        }

        private static GameObject? GetDragGo(InventoryGui gui)
        {
            if (gui == null || DragGoField == null)
            {
                return null;
            }

            return DragGoField.GetValue(gui) as GameObject;
        }

        /// <summary>
        /// Resets the drag with SetupDragItem(null, null, 1). Only if that method is missing or
        /// throws are the drag object destroyed and the fields nulled directly.
        /// </summary>
        private static void ClearDrag(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }

            if (SetupDragItemMethod != null)
            {
                try
                {
                    SetupDragItemMethod.Invoke(
                        gui,
                        new object?[]
                        {
                            null,
                            null,
                            1
                        }
                    );

                    return;
                }
                catch (Exception ex)
                {
                    BetterRidingPlugin.BetterRidingLogger.LogWarning(
                        "[DragonFeed] SetupDragItem clear failed: " + ex.Message
                    );
                }
            }

            GameObject? dragGo = GetDragGo(gui);

            if (dragGo != null)
            {
                UnityEngine.Object.Destroy(dragGo);
            }

            DragGoField?.SetValue(gui, null);
            DragItemField?.SetValue(gui, null);
            DragInventoryField?.SetValue(gui, null);
            DragAmountField?.SetValue(gui, 0);
        }

        /// <summary>
        /// Builds a debug label: "NULL" marks a missing item and "Unknown" an item with neither a
        /// name nor a prefab.
        /// </summary>
        private static string GetItemName(ItemDrop.ItemData? item)
        {
            if (item == null)
            {
                return "NULL";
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
