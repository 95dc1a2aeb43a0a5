/*
 * Polls the keyboard each frame to open and close a pet management window, and to keep an open
 * window tied to a pet that still exists and is near the local player. Update runs the toggle
 * check, then the Escape check, then validation, and finally DragonManagementWindow.Update, so a
 * window opened by a key press is validated in that same frame. Two static flags hold the previous
 * frame's key state so each action fires once per press. Opening picks the nearest tamed, eligible
 * character within range; non-dragons must also carry this player's ID in their network data.
 * Center-screen messages go through a reflection lookup of Character.Message.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BetterRiding.DragonUI
{
    public static class DragonManagementInput
    {
        /// <summary>
        /// Opening needs the pet within 10 units, but an open window only closes beyond 20, so a
        /// window opened at 9 units stays open while the player walks out to 20.
        /// </summary>
        private const float SearchRange = 10f;
        private const float MaximumOpenDistance = 20f;
        private const string OwnerKey = "playerID";

        /// <summary>
        /// Previous-frame key states; an action fires only on the frame its keys go from up to
        /// down.
        /// </summary>
        private static bool _toggleKeyWasDown;
        private static bool _escapeWasDown;

        public static void Update()
        {
            // Without a local player nothing runs this frame, including
            // DragonManagementWindow.Update.
            Player player = Player.m_localPlayer;

            if (player == null)
                return;

            HandleToggleInput(player);
            HandleEscapeInput();
            ValidateOpenWindow(player);

            DragonManagementWindow.Update();
        }

        private static void HandleToggleInput(Player player)
        {
            bool shiftDown =
                Input.GetKey(KeyCode.LeftShift) ||
                Input.GetKey(KeyCode.RightShift);

            bool managementKeyDown =
                Input.GetKey(KeyCode.I);

            bool toggleDown =
                shiftDown &&
                managementKeyDown;

            if (
                toggleDown &&
                !_toggleKeyWasDown
            )
            {
                if (DragonManagementWindow.IsOpen)
                {
                    DragonManagementWindow.Close();
                }
                else
                {
                    TryOpenNearestManagedPet(player);
                }
            }

            // Stored every frame, also when the toggle opened nothing, so releasing either key
            // re-arms the toggle.
            _toggleKeyWasDown = toggleDown;
        }

        private static void HandleEscapeInput()
        {
            bool escapeDown =
                Input.GetKey(KeyCode.Escape);

            if (
                escapeDown &&
                !_escapeWasDown &&
                DragonManagementWindow.IsOpen
            )
            {
                DragonManagementWindow.Close();
            }

            // Escape is remembered even while the window is closed, so Escape held while the
            // window opens does not close it until released and pressed again.
            _escapeWasDown = escapeDown;
        }

        private static void ValidateOpenWindow(Player player)
        {
            if (!DragonManagementWindow.IsOpen)
                return;

            Character dragon =
                DragonManagementWindow.CurrentDragon;

            // Unity's overloaded null check also treats a destroyed pet as missing.
            if (dragon == null)
            {
                DragonManagementWindow.Close();
                return;
            }

            // An inactive pet closes the window silently; only the distance case shows a message.
            if (!dragon.gameObject.activeInHierarchy)
            {
                DragonManagementWindow.Close();
                return;
            }

            float distance =
                Vector3.Distance(
                    player.transform.position,
                    dragon.transform.position
                );

            // At 20.5 units the window closes and the message appears once, because next frame the
            // closed window returns early above.
            if (distance > MaximumOpenDistance)
            {
                DragonManagementWindow.Close();

                ShowCenterMessageSafe(
                    player,
                    "You moved too far away from your pet");
            }
        }

        private static void TryOpenNearestManagedPet(Player player)
        {
            Character pet =
                FindNearestManagedPet(
                    player,
                    player.transform.position,
                    SearchRange
                );

            // Reached when no character passes every filter, not only when nothing is in range.
            if (pet == null)
            {
                ShowCenterMessageSafe(
                    player,
                    "No bonded pet nearby"
                );

                return;
            }

            DragonManagementWindow.Open(pet);
        }

        private static void ShowCenterMessageSafe(
            Player player,
            string message)
        {
            if (player == null)
                return;

            if (string.IsNullOrEmpty(message))
                return;

            // Any failure during lookup or invocation, including an exception thrown inside
            // Message, is caught below and logged rather than escaping the per-frame Update.
            try
            {
                // The method is matched by shape, not a fixed signature: any instance method named
                // Message whose first two parameters are a MessageHud.MessageType and a string
                // qualifies, and the first one reflection lists is used.
                MethodInfo messageMethod =
                    typeof(Character)
                        .GetMethods(
                            BindingFlags.Public |
                            BindingFlags.NonPublic |
                            BindingFlags.Instance)
                        .FirstOrDefault(m =>
                        {
                            if (m.Name != "Message")
                                return false;

                            ParameterInfo[] parameters =
                                m.GetParameters();

                            if (parameters.Length < 2)
                                return false;

                            return
                                parameters[0].ParameterType ==
                                    typeof(MessageHud.MessageType) &&

                                parameters[1].ParameterType ==
                                    typeof(string);
                        });

                // With no match only a warning is logged and the player sees nothing.
                if (messageMethod == null)
                {
                    BetterRidingPlugin
                        .BetterRidingLogger
                        .LogWarning(
                            "[DragonUI] Could not find current Character.Message method."
                        );

                    return;
                }

                ParameterInfo[] methodParameters =
                    messageMethod.GetParameters();

                object[] invokeParameters =
                    new object[methodParameters.Length];

                invokeParameters[0] =
                    MessageHud.MessageType.Center;

                invokeParameters[1] = message;

                // Parameters after the message get their declared default, else a zeroed value
                // type such as 0 or false, else null, so an overload with three parameters still
                // receives a full argument array.
                for (
                    int i = 2;
                    i < methodParameters.Length;
                    i++
                )
                {
                    ParameterInfo parameter =
                        methodParameters[i];

                    if (parameter.HasDefaultValue)
                    {
                        invokeParameters[i] =
                            parameter.DefaultValue;
                    }
                    else if (parameter.ParameterType.IsValueType)
                    {
                        invokeParameters[i] =
                            Activator.CreateInstance(
                                parameter.ParameterType);
                    }
                    else
                    {
                        invokeParameters[i] = null;
                    }
                }

                messageMethod.Invoke(
                    player,
                    invokeParameters);
            }
            catch (Exception exception)
            {
                BetterRidingPlugin
                    .BetterRidingLogger
                    .LogWarning(
                        "[DragonUI] Failed to show center message: " +
                        exception.Message
                    );
            }
        }

        private static Character FindNearestManagedPet(
            Player player,
            Vector3 playerPosition,
            float range)
        {
            Character closest = null;
            // Seeding with the range makes it the cutoff: a pet at exactly 10 units still
            // qualifies, anything farther never does.
            float closestDistance = range;

            foreach (Character character in
                     Character.GetAllCharacters())
            {
                if (character == null)
                    continue;

                // -----------------------------------------------------------
                // Never treat a player like a pet here.
                // -----------------------------------------------------------
                if (character.IsPlayer())
                    continue;

                // -----------------------------------------------------------
                // Pets need a Tameable component.
                //
                // This keeps random world characters from being listed.
                // -----------------------------------------------------------
                Tameable tameable =
                    character.GetComponent<Tameable>();

                if (tameable == null)
                    continue;

                // -----------------------------------------------------------
                // Normal tame check.
                // -----------------------------------------------------------
                if (!tameable.IsTamed())
                    continue;

                // -----------------------------------------------------------
                // Only supported pets are allowed:
                // Dragons, Lox, Asksvin, Wolves, and Moose.
                // -----------------------------------------------------------
                if (!IsManagementEligible(character))
                    continue;

                // -----------------------------------------------------------
                // Dragons skip the ownership check.
                //
                // All other pets must be bonded to this player.
                // -----------------------------------------------------------
                if (
                    !DragonUIDragonHelper.IsDragon(character) &&
                    !IsBondedToPlayer(character, player)
                )
                {
                    continue;
                }

                float distance =
                    Vector3.Distance(
                        playerPosition,
                        character.transform.position
                    );

                // Because equal distances are not skipped, of two pets both 4 units away the one
                // enumerated later wins.
                if (distance > closestDistance)
                    continue;

                closestDistance = distance;
                closest = character;
            }

            return closest;
        }

        private static bool IsManagementEligible(Character character)
        {
            if (character == null)
                return false;

            if (DragonUIDragonHelper.IsDragon(character))
            {
                return true;
            }

            string prefab =
                Utils.GetPrefabName(character.gameObject);

            // Non-dragons are matched on exact prefab name, each behind its own config toggle; any
            // other prefab is never eligible.
            switch (prefab)
            {
                case "Lox":
                    // A missing config entry makes ?.Value null, which does not equal true, so
                    // that pet type counts as disabled.
                    return
                        BetterRidingPlugin.EnableLoxBonding
                            ?.Value == true;

                case "Asksvin":
                    return
                        BetterRidingPlugin.EnableAsksvinBonding
                            ?.Value == true;

                case "Wolf":
                    return
                        BetterRidingPlugin.EnableWolfBonding
                            ?.Value == true;

                case "Wolf_cub":
                    return
                        BetterRidingPlugin.EnableWolfCubBonding
                            ?.Value == true;

                case "Moose":
                    return
                        BetterRidingPlugin.EnableMooseBonding
                            ?.Value == true;

                case "Moose_calf":
                    return
                        BetterRidingPlugin.EnableMooseCalfBonding
                            ?.Value == true;

                default:
                    return false;
            }
        }

        private static bool IsBondedToPlayer(
            Character character,
            Player player)
        {
            if (
                character == null ||
                player == null
            )
            {
                return false;
            }

            ZNetView view =
                character.GetComponent<ZNetView>();

            // A pet without a valid network view has no readable owner and is treated as not
            // bonded.
            if (
                view == null ||
                !view.IsValid()
            )
            {
                return false;
            }

            ZDO zdo = view.GetZDO();

            if (zdo == null)
                return false;

            // The owner ID is read from the pet's network data under playerID; a missing key
            // yields the default 0.
            long ownerId =
                zdo.GetLong(OwnerKey, 0);

            // Zero means no owner is recorded, so an unowned pet is rejected before any comparison
            // with the player's ID.
            if (ownerId == 0)
                return false;

            return ownerId == player.GetPlayerID();
        }
    }
}
