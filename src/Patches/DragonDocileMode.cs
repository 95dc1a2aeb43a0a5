/*
 * Lets the local rider switch a ridden creature between passive and aggressive with Shift+C and
 * Shift+X, storing the choice as a boolean on the creature's ZDO so every peer reads the same
 * flag. The Player.Update postfix detects each chord's first frame, writes the flag through
 * SetDocile and shows a center message; while neither chord fires it keeps clearing a passive
 * mount's targets. A MonsterAI.UpdateAI postfix clears alert state and targets on every AI tick
 * for any flagged creature, and a SetControls prefix drops the rider's attack inputs. Paths in the
 * first class check EnablePassiveAggro first, so with it off IsDocile reports false and stored
 * flags have no effect. A second patch class forwards each local Player.Update to the dragon
 * management input handler.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BetterRiding.Patches
{
    [HarmonyPatch]
    public static class DragonDocileModePatch
    {
        /// <summary>
        /// ZDO key for the passive flag; flags already saved on creatures are read back under this
        /// exact name.
        /// </summary>
        private const string DocileKey = "dragon_docile";

        /// <summary>
        /// Edge latches: each stays true while its chord is still held after firing, so a chord
        /// held across many frames fires once. They are static, so they track only the one local
        /// player.
        /// </summary>
        private static bool _docileKeyWasDown;
        private static bool _aggressiveKeyWasDown;

        /// <summary>
        /// A null config entry, not yet bound, counts as disabled.
        /// </summary>
        private static bool FeatureEnabled()
        {
            return BetterRidingPlugin.EnablePassiveAggro != null &&
                   BetterRidingPlugin.EnablePassiveAggro.Value;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Player_Update_Postfix(Player __instance)
        {
            if (!FeatureEnabled())
                return;

            if (__instance == null)
                return;
            // Other Player instances on this client also run Update; only the local player's input
            // should toggle anything.
            if (__instance != Player.m_localPlayer)
                return;
            // Skipped while menus, chat or console have focus, so typing Shift+C into chat does
            // not toggle the mount.
            if (IsAnyMenuOpen())
                return;

            // Only a Sadle controller proceeds; any other attached controller, or none, ends the
            // frame here.
            Sadle sadle = __instance.GetDoodadController() as Sadle;
            if (sadle == null)
            {
                return;
            }

            Character mount = sadle.GetCharacter();
            if (mount == null)
                return;

            // SetDocile takes a Humanoid, so a mount that is only a Character cannot be toggled
            // here, even though IsDocile accepts any Character.
            Humanoid humanoid = mount as Humanoid;
            if (humanoid == null)
            {
                return;
            }

            // Passive wins if both chords are pressed on the same frame; both latches are updated
            // every frame, so holding both chords acts only once.
            bool docilePressed = DocilePressed();
            bool aggressivePressed = AggressivePressed();
            if (docilePressed)
            {
                SetDocile(humanoid, true);
                ShowMessage("Passive");
            }
            else if (aggressivePressed)
            {
                SetDocile(humanoid, false);
                ShowMessage("Aggressive");
            }
            else if (IsDocile(humanoid))
            {
                // Re-clears the mount's targets every frame while nothing is pressed, alongside
                // the per-tick clearing in the UpdateAI postfix.
                ClearDragonTarget(humanoid);
            }
        }

        /// <summary>
        /// Returns true only on the first frame Shift and C are both down: frames held, held,
        /// released, held give true, false, false, true. Releasing either key resets the latch.
        /// </summary>
        private static bool DocilePressed()
        {
            bool shiftHeld = ZInput.GetKey(KeyCode.LeftShift, true) ||
                             ZInput.GetKey(KeyCode.RightShift, true);

            bool cPressed = ZInput.GetKey(KeyCode.C, true);

            if (!shiftHeld || !cPressed)
            {
                _docileKeyWasDown = false;
                return false;
            }

            if (_docileKeyWasDown)
                return false;

            _docileKeyWasDown = true;
            return true;
        }

        /// <summary>
        /// Same edge logic as DocilePressed, for Shift+X with its own latch.
        /// </summary>
        private static bool AggressivePressed()
        {
            bool shiftHeld = ZInput.GetKey(KeyCode.LeftShift, true) ||
                             ZInput.GetKey(KeyCode.RightShift, true);

            bool xPressed = ZInput.GetKey(KeyCode.X, true);

            if (!shiftHeld || !xPressed)
            {
                _aggressiveKeyWasDown = false;
                return false;
            }

            if (_aggressiveKeyWasDown)
                return false;

            _aggressiveKeyWasDown = true;
            return true;
        }

        public static void SetDocile(Humanoid humanoid, bool docile)
        {
            if (!FeatureEnabled())
                return;

            if (humanoid == null)
                return;
            if (humanoid.m_nview == null || !humanoid.m_nview.IsValid())
            {
                return;
            }

            // Claims ownership first so this client owns the ZDO when it writes the flag.
            humanoid.m_nview.ClaimOwnership();

            ZDO zdo = humanoid.m_nview.GetZDO();
            if (zdo == null)
                return;

            zdo.Set(DocileKey, docile);

            // Turning passive on drops targets at once instead of waiting for the next AI tick.
            if (docile)
            {
                ClearDragonTarget(humanoid);
            }
        }

        /// <summary>
        /// Defaults to false when the feature is off, the view or ZDO is missing, or the key was
        /// never written, so creatures never toggled stay aggressive.
        /// </summary>
        public static bool IsDocile(Character character)
        {
            if (!FeatureEnabled())
                return false;

            if (character == null)
                return false;
            if (character.m_nview == null || !character.m_nview.IsValid())
            {
                return false;
            }

            ZDO zdo = character.m_nview.GetZDO();
            if (zdo == null)
                return false;

            return zdo.GetBool(DocileKey, false);
        }

        /// <summary>
        /// Private MonsterAI fields reached by reflection; AccessTools.Field gives null if a field
        /// is absent, and ClearDragonTarget then skips that field.
        /// </summary>
        private static readonly FieldInfo TargetCreatureField =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        private static readonly FieldInfo TargetStaticField =
            AccessTools.Field(typeof(MonsterAI), "m_targetStatic");

        private static void ClearDragonTarget(Character character)
        {
            if (!FeatureEnabled())
                return;

            if (character == null)
                return;

            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (ai == null)
                return;
            // Ownership is claimed only with a valid view; alert reset and target clearing still
            // run without one.
            if (ai.m_nview != null && ai.m_nview.IsValid())
            {
                ai.m_nview.ClaimOwnership();
            }

            ai.SetAlerted(false);

            if (TargetCreatureField != null)
            {
                TargetCreatureField.SetValue(ai, null);
            }

            if (TargetStaticField != null)
            {
                TargetStaticField.SetValue(ai, null);
            }
        }

        /// <summary>
        /// Looks for any ShowMessage whose first two parameters are MessageType and string and
        /// fills the rest with the declared default, else default(T) for value types, else null; a
        /// (MessageType, string, int, Sprite) overload without defaults gets (Center, message, 0,
        /// null). The lookup repeats on every call, and any exception is logged instead of thrown,
        /// so a missing HUD never breaks Update.
        /// </summary>
        private static void ShowMessage(string message)
        {
            if (!FeatureEnabled())
                return;

            if (string.IsNullOrEmpty(message))
                return;

            try
            {
                MessageHud hud = MessageHud.instance;
                if (hud == null)
                    return;

                // Valheim has changed MessageHud.ShowMessage overloads over time.

                MethodInfo method = typeof(MessageHud)
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "ShowMessage")
                            return false;

                        ParameterInfo[] parameters = m.GetParameters();
                        if (parameters.Length < 2)
                            return false;

                        return parameters[0].ParameterType == typeof(MessageHud.MessageType)
                               && parameters[1].ParameterType == typeof(string);
                    });

                // No matching overload is logged as a warning and the message is dropped.
                if (method == null)
                {
                    BetterRidingPlugin.BetterRidingLogger.LogWarning(
                        "[BetterRiding] Could not find current MessageHud.ShowMessage method.");
                    return;
                }

                ParameterInfo[] p = method.GetParameters();
                object[] args = new object[p.Length];

                args[0] = MessageHud.MessageType.Center;
                args[1] = message;

                for (int i = 2; i < p.Length; i++)
                {
                    ParameterInfo param = p[i];

                    if (param.HasDefaultValue)
                    {
                        args[i] = param.DefaultValue;
                    }
                    else if (param.ParameterType.IsValueType)
                    {
                        args[i] = Activator.CreateInstance(param.ParameterType);
                    }
                    else
                    {
                        args[i] = null;
                    }
                }

                method.Invoke(hud, args);
            }
            catch (Exception e)
            {
                BetterRidingPlugin.BetterRidingLogger.LogWarning(
                    "[BetterRiding] Failed showing center message: " + e.Message);
            }
        }

        private static bool IsAnyMenuOpen()
        {
            // With no local player there is nothing to block, so this reports no menu open.
            if (Player.m_localPlayer == null)
                return false;

            return Player.m_localPlayer.InCutscene() ||
                   Console.IsVisible() ||
                   InventoryGui.IsVisible() ||
                   Minimap.IsOpen() ||
                   StoreGui.IsVisible() ||
                   TextInput.IsVisible() ||
                   Menu.IsVisible() ||
                   (Chat.instance != null && Chat.instance.HasFocus());
        }

        /// <summary>
        /// Runs after every UpdateAI on any creature, not only ridden ones, so a passive creature
        /// keeps losing its targets after the rider dismounts.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static void MonsterAI_UpdateAI_Postfix(MonsterAI __instance)
        {
            if (!FeatureEnabled())
                return;

            if (__instance == null)
                return;

            Character character = __instance.GetComponent<Character>();
            if (character == null)
                return;
            if (!IsDocile(character))
            {
                return;
            }

            ClearDragonTarget(character);
        }

        /// <summary>
        /// Priority.Last puts this prefix after other prefixes on SetControls, so the cleared
        /// attack flags are what reach the original method.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        private static void Player_SetControls_Prefix(Player __instance, ref bool attack, ref bool secondaryAttack)
        {
            if (!FeatureEnabled())
                return;

            if (__instance == null)
                return;
            // Only riding players are affected; on foot the attack inputs pass through.
            if (!__instance.IsRiding())
                return;

            Sadle sadle = __instance.GetDoodadController() as Sadle;
            if (sadle == null)
            {
                return;
            }

            Character mount = sadle.GetCharacter();
            if (mount == null)
                return;
            if (!IsDocile(mount))
            {
                return;
            }

            // Prevent Valheim from starting attack/secondary-attack animations.
            attack = false;
            secondaryAttack = false;
        }
    }

    /// <summary>
    /// Carries no feature check, so management input runs for the local player even with
    /// EnablePassiveAggro off.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class DragonManagementUIPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == null)
                return;
            if (__instance != Player.m_localPlayer)
                return;

            BetterRiding.DragonUI.DragonManagementInput.Update();
        }
    }
}
