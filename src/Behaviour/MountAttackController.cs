/*
 * Turns the local player's attack input into attacks performed by the humanoid creature they are
 * riding. Update reads key-down edges, so it must run every frame to catch presses. It checks the
 * mount, clears attack buttons while a menu is open, then looks up the mount's prefab name in
 * AttackConfigs. Listed mounts go through HandleConfiguredAttack and ExecuteAttack, which pick the
 * ground or air key map and fire the default item with the matching name. Other mounts go through
 * HandleGenericMountAttacks, which fires default items 0, 1 or 2. A Harmony prefix on
 * Player.SetControls clears the rider's own attack flags, and ResetMountedAttackInputs clears the
 * shared ZInput attack buttons after each handled press.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterRiding.Behaviour;

public static class MountAttackController
{
    /// <summary>
    /// Key for the third generic mount attack, read through InputHelper. It stays null until
    /// something assigns it, and HandleGenericMountAttacks checks for null first, so no third
    /// attack fires until it is set.
    /// </summary>
    public static ConfigEntry<KeyCode> ThirdAttackKey = null;

    /// <summary>
    /// Maps a mount prefab name, as returned by GetMountPrefabName, to its key bindings. The
    /// default comparer is used, so keys must match exactly, including case. Each entry has a
    /// ground map and an air map from a Unity KeyCode to the name of one of the mount's default
    /// items, and the mount's m_flying flag picks which map is used. For example, riding
    /// Dragon_Frost_2 on the ground and pressing V looks up "Atk_Ice_Spit_MD_Selririo". The same
    /// mount flying has no V entry, so V does nothing there. Keys are read as raw Unity keys, not
    /// as game button bindings.
    /// </summary>
    public static readonly Dictionary<string, CreatureAttackConfig> AttackConfigs = new()
    {
        // YGGDRASIL MODDED DRAGONS
        // BIGBLACK
        {
            "Dragon_BigblackD_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Swipe_Balerion" },
                    { KeyCode.V, "ATK_BOF_Selririo" },
                    { KeyCode.Q, "ATK_Dodge_JJ" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_BOF_Selririo" }
                }
            }
        },
        {
            "Dragon_BigblackD_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Swipe_Balerion" },
                    { KeyCode.V, "ATK_BOF_jj_Weak" },
                    { KeyCode.Q, "ATK_Dodge_JJ" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_BOF_jj_Weak" }
                }
            }
        },
        {
            "Dragon_BigblackD_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Swipe_Balerion" },
                    { KeyCode.V, "ATK_Fireball_Elemental_Selririo" },
                    { KeyCode.Q, "ATK_Dodge_JJ" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Fireball_Elemental_Selririo" }
                }
            }
        },
        {
            "Dragon_BigblackD_1", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Fireball_Elemental_Selririo" },
                    { KeyCode.V, "ATK_Fireball_Elemental_Selririo" },
                    { KeyCode.Q, "ATK_Dodge_JJ" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Fireball_Elemental_Selririo" }
                }
            }
        },

        // FROST
        {
            "Dragon_Frost_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_stompmoder_selririo" },
                    { KeyCode.V, "ATK_Ice_Spit_MD_Elder_Selririo" },
                    { KeyCode.Mouse2, "ATK_iceball_attack_Selririo2" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Ice_Spit_MD_Elder_Selririo" }
                }
            }
        },
        {
            "Dragon_Frost_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_stompmoder_selririo" },
                    { KeyCode.V, "ATK_Ice_Spit_MD_Elder_Selririo" },
                    { KeyCode.Mouse2, "ATK_iceball_attack_Selririo2" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Ice_Spit_MD_Elder_Selririo" }
                }
            }
        },
        {
            "Dragon_Frost_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_stompmoder_selririo" },
                    { KeyCode.V, "Atk_Ice_Spit_MD_Selririo" } 
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Ice_Spit_MD_Selririo" }
                }
            }
        },

        // FIRE
        {
            "Dragon_Fire_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "Dred_Attack3" },
                    { KeyCode.V, "Atk_Dsmaug_Spit_Selririo3" },
                    { KeyCode.Q, "Dred_Dodge_Selririo2" },
                    { KeyCode.Mouse2, "ATK_BOF_Red_jj" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Dsmaug_Spit_Selririo3" }
                }
            }
        },
        {
            "Dragon_Fire_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "Dred_Attack3" },
                    { KeyCode.V, "Atk_Dsmaug_Spit_Selririo2" },
                    { KeyCode.Q, "Dred_Dodge_Selririo2" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Dsmaug_Spit_Selririo2" }
                }
            }
        },
        {
            "Dragon_Fire_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "Dred_Attack3" },
                    { KeyCode.V, "Atk_DSmaug_Spit_Hatchling_Selririo" },
                    { KeyCode.Q, "Dred_Dodge_Selririo" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_DSmaug_Spit_Hatchling_Selririo" }
                }
            }
        },

        // LIGHTNING
        {
            "Dragon_Lightning_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "DTJ_Punch_Selririo2" },
                    { KeyCode.V, "Atk_Tjaw_Spit_Hatchling_Selririo" },
                    { KeyCode.Q, "Dred_Dodge_Selririo" },
                    { KeyCode.Mouse2, "ATK_Multispit_Lightning_jj" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Tjaw_Spit_Hatchling_Selririo" }
                }
            }
        },
        {
            "Dragon_Lightning_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "DTJ_Punch_Selririo1" },
                    { KeyCode.V, "Atk_Tjaw_Spit_Hatchling_Selririo" },
                    { KeyCode.Q, "Dred_Dodge_Selririo" },
                    { KeyCode.Mouse2, "DTJ_Punch_Selririo2" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Tjaw_Spit_Hatchling_Selririo" }
                }
            }
        },
        {
            "Dragon_Lightning_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "DTJ_Punch_Selririo1" },
                    { KeyCode.V, "Atk_Tjaw_Spit_Hatchling_Selririo" },
                    { KeyCode.Q, "Dred_Dodge_Selririo" },
                    { KeyCode.Mouse2, "DTJ_Punch_Selririo2" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Tjaw_Spit_Hatchling_Selririo" }
                }
            }
        },
        {
            "Dragon_Lightning_1", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Hatchling_Tjaw_Selririo" },
                    { KeyCode.V, "Atk_Hatchling_Tjaw_Selririo" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "Atk_Hatchling_Tjaw_Selririo" }
                }
            }
        },

        // POISON
        {
            "Dragon_Poison_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Swipe_Green_jj" },
                    { KeyCode.V, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.Q, "ATK_Dodge_JJ" },
                    { KeyCode.Mouse2, "ATK_Multispit_Poison_jj" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.V, "D_Roll_Selririo" }
                }
            }
        },
        {
            "Dragon_Poison_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Swipe_Green_jj" },
                    { KeyCode.V, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.Q, "ATK_Dodge_JJ" },
                    { KeyCode.Mouse2, "ATK_Multispit_Poison_jj" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.V, "D_Roll_Selririo" }
                }
            }
        },
        {
            "Dragon_Poison_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Swipe_Green_jj" },
                    { KeyCode.V, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.Q, "ATK_Dodge_JJ" },
                    { KeyCode.Mouse2, "ATK_Multispit_Poison_jj" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.V, "D_Roll_Selririo" }
                }
            }
        },
        {
            "Dragon_Poison_1", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.V, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.Q, "ATK_Dodge_JJ" },
                    { KeyCode.Mouse2, "ATK_Multispit_Poison_jj" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Poisonball_Elemental_jj" },
                    { KeyCode.V, "D_Roll_Selririo" }
                }
            }
        },
        
        // BASE VALHEIM DRAGONS
        // ASHLANDS
        {
            "Dragon_Ashlands_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Fire_Baby" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Fire_Baby" }
                }
            }
        },
        {
            "Dragon_Ashlands_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Fire" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Fire" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Fire" }
                }
            }
        },
        {
            "Dragon_Ashlands_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Fire" },
                    { KeyCode.V, "ATK_Special_Terrez_Fire" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Fire" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Fire" }
                }
            }
        },

        // MOUNTAINS
        {
            "Dragon_Mountain_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Ice_Baby" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Ice_Baby" }
                }
            }
        },
        {
            "Dragon_Mountain_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Ice" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Ice" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Ice" }
                }
            }
        },
        {
            "Dragon_Mountain_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Ice" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.V, "ATK_Special_Terrez_Ice" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Ice" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Ice" }
                }
            }
        },

        // PLAINS
        {
            "Dragon_Plains_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Spike_Baby" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Spike_Baby" }
                }
            }
        },
        {
            "Dragon_Plains_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Spike" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Spike" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Spike" }
                }
            }
        },
        {
            "Dragon_Plains_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Spike" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.V, "ATK_Special_Terrez_Spike" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Spike" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Spike" }
                }
            }
        },

        // MEADOWS
        {
            "Dragon_Thor_2", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Lightning_Baby" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Lightning_Baby" }
                }
            }
        },
        {
            "Dragon_Thor_3", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Lightning" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Lightning" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Lightning" }
                }
            }
        },
        {
            "Dragon_Thor_4", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Lightning" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.V, "ATK_Special_Terrez_Lightning" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Lightning" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Lightning" }
                }
            }
        },

        // ELDER DRAGONS
        {
            "Dragon_Ashlands_5_MiniElder", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Fire" },
                    { KeyCode.V, "ATK_Special_Terrez_Fire" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Fire" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Fire" }
                }
            }
        },
        {
            "Dragon_Mountain_5_MiniElder", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Ice" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.V, "ATK_Special_Terrez_Ice" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Ice" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Ice" },
                    { KeyCode.V, "FLT_Roll" }
                }
            }
        },
        {
            "Dragon_Plains_5_MiniElder", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Spike" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.V, "ATK_Special_Terrez_Spike" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Spike" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Spike" },
                    { KeyCode.V, "FLT_Roll" }
                }
            }
        },
        {
            "Dragon_Thor_5_MiniElder", new()
            {
                GroundAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Melee_Terrez" },
                    { KeyCode.Mouse1, "ATK_Tail_Terrez_Lightning" },
                    { KeyCode.Q, "ATK_Dodge_Terrez" },
                    { KeyCode.V, "ATK_Special_Terrez_Lightning" },
                    { KeyCode.Mouse2, "ATK_Balls_Terrez_Lightning" }
                },
                AirAttacks = new()
                {
                    { KeyCode.Mouse0, "ATK_Balls_Terrez_Lightning" },
                    { KeyCode.V, "FLT_Roll" }
                }
            }
        },
    };

    /// <summary>
    /// Harmony patch class holding a prefix that stops the rider from making their own attacks
    /// while mounted on a humanoid.
    /// </summary>
    [HarmonyPatch]
    private static class Selririo_RestrictPlayerAttack
    {
        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes on SetControls, so the flags it
        /// clears are not set again by another prefix afterwards. The ref parameters let it change
        /// the attack flags before the original method reads them.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void Prefix(Player __instance, ref bool attack, ref bool secondaryAttack)
        {
            // Each guard returns early and leaves the player's input untouched when the player is
            // not riding a live humanoid mount.
            if (__instance == null)
                return;

            if (!__instance.IsRiding())
                return;

            // The type pattern fails both when there is no doodad controller and when the
            // controller is some other kind, such as a chair or ship control.
            if (__instance.GetDoodadController() is not Sadle sadle)
                return;

            // A second null test after the pattern, using == on the Sadle.
            if (sadle == null)
                return;

            // The creature the saddle is attached to. A dead or missing mount leaves the rider's
            // attack flags alone.
            var mountCharacter = sadle.GetCharacter();
            if (mountCharacter == null)
                return;

            if (mountCharacter.IsDead())
                return;

            // Only humanoid mounts are handled here. This prefix does not check AttackConfigs or
            // any disable setting, so the rider's attacks are suppressed on every humanoid mount,
            // listed or not.
            if (mountCharacter is not Humanoid)
                return;

            // Clearing both flags stops the rider from swinging their own weapon with the same
            // click that Update turns into a mount attack.
            attack = false;
            secondaryAttack = false;
            // Also clears the ZInput attack buttons for the rest of the frame, so later readers of
            // those buttons see no press.
            ResetMountedAttackInputs();
        }
    }

    /// <summary>
    /// Reports whether the humanoid's prefab name has an entry in AttackConfigs. Returns false for
    /// null and for an empty name, which is what GetMountPrefabName returns for null.
    /// </summary>
    public static bool IsConfiguredDragon(Humanoid humanoid)
    {
        if (humanoid == null)
            return false;

        string mountPrefabName = GetMountPrefabName(humanoid);
        return !string.IsNullOrEmpty(mountPrefabName) && AttackConfigs.ContainsKey(mountPrefabName);
    }

    /// <summary>
    /// Either setting alone is enough to turn off rider-driven attacks for mounts listed in
    /// AttackConfigs. Unlisted mounts are governed by DisableVanillaMountAttacks instead.
    /// </summary>
    private static bool AreDragonRiderAttacksDisabled()
    {
        return BetterRidingPlugin.DisableAllDragonAttacks.Value ||
               BetterRidingPlugin.DisableDragonMountAttacks.Value;
    }

    /// <summary>
    /// Same effect as ResetMountedAttackInputs. Callers use it where a press is swallowed because
    /// attacks are disabled, rather than handled.
    /// </summary>
    private static void ConsumeAllMountedAttackInputs()
    {
        ResetMountedAttackInputs();
    }

    /// <summary>
    /// Per-frame entry point. It runs only for the local player, and each guard returns without
    /// touching input until the mount is known to be a live, networked, animated, active humanoid.
    /// </summary>
    public static void Update()
    {
        // Only the local player's own riding is driven from this machine's input.
        Player player = Player.m_localPlayer;
        if (player == null)
            return;

        // Not riding through a saddle means nothing to do, and input is left alone.
        if (player.GetDoodadController() is not Sadle sadle)
            return;

        if (sadle == null)
            return;

        Character mountCharacter = sadle.GetCharacter();
        if (mountCharacter == null)
            return;

        if (mountCharacter.IsDead())
            return;

        // The network view must be valid because GetMountPrefabName prefers the networked prefab
        // name, and attacks on an invalid view are skipped further down anyway.
        if (mountCharacter.m_nview == null || !mountCharacter.m_nview.IsValid())
            return;

        if (mountCharacter is not Humanoid mountHumanoid)
            return;

        // The first Animator among the mount's children must be enabled. Attacks are not started
        // on a mount that cannot animate them.
        Animator animator = mountHumanoid.GetComponentInChildren<Animator>();
        if (animator == null || !animator.isActiveAndEnabled)
            return;

        // An inactive mount object is skipped, even though its components passed the checks above.
        if (!mountHumanoid.gameObject.activeInHierarchy)
            return;

        // While a menu, chat, console, map or cutscene is open, attack buttons are cleared, so
        // clicks made in the UI do not carry over into an attack.
        if(IsAnyMenuOpen())
        {
            ResetMountedAttackInputs();
            return;
        }

        // Get running prefab
        string mountPrefabName = GetMountPrefabName(mountHumanoid);
        // Decides which of the two attack paths below is used. An unlisted or empty name falls
        // through to the generic handler.
        bool hasSelririoAttacks = AttackConfigs.ContainsKey(mountPrefabName);

        // Stop mount's brain so it doesn't fight this override
        if (mountHumanoid.m_baseAI != null)
            mountHumanoid.m_baseAI.StopAllCoroutines();

        // Mounts listed in AttackConfigs use the key map path and never reach the generic
        // default-item path, even when their attacks are disabled.
        if (hasSelririoAttacks)
        {
            // When disabled, the attack buttons are still cleared, so a press reaches neither the
            // rider nor the mount.
            if (AreDragonRiderAttacksDisabled())
            {
                ConsumeAllMountedAttackInputs();
                return;
            }

            // InAttack is wrapped because it can fail on a mount in an odd state. In both the busy
            // case and the failure case the buttons are cleared and no new attack is queued, so a
            // press during an attack is dropped, not buffered.
            try
            {
                if (mountHumanoid.InAttack())
                {
                    ResetMountedAttackInputs();
                    return;
                }
            }
            catch
            {
                ResetMountedAttackInputs();
                return;
            }

            // Reached only when attacks are enabled and the mount is idle.
            HandleConfiguredAttack(mountHumanoid);
            return;
        }

        // This setting applies only to mounts without an AttackConfigs entry.
        if (BetterRidingPlugin.DisableVanillaMountAttacks.Value)
        {
            ConsumeAllMountedAttackInputs();
            return;
        }

        // Unlisted humanoid mounts fall back to firing their default items by index.
        HandleGenericMountAttacks(mountHumanoid);
    }

    /// <summary>
    /// Prefers the prefab name from the network view, which does not carry the instance suffix. If
    /// that is unavailable or empty, it strips "(Clone)" from the object name, for example
    /// "Dragon_Frost_2(Clone)" becomes "Dragon_Frost_2". Returns an empty string for null, which
    /// never matches a dictionary key.
    /// </summary>
    private static string GetMountPrefabName(Humanoid humanoid)
    {
        if (humanoid == null)
            return string.Empty;

        if (humanoid.m_nview != null && humanoid.m_nview.IsValid())
        {
            string prefab = humanoid.m_nview.GetPrefabName();
            if (!string.IsNullOrEmpty(prefab))
                return prefab;
        }

        return humanoid.name.Replace("(Clone)", "");
    }

    /// <summary>
    /// Fires the mount's default items by index from the game's attack buttons: primary uses index
    /// 0, secondary 1 and the third key 2. The else-if chain means at most one attack per frame,
    /// with primary winning when several are pressed.
    /// </summary>
    private static void HandleGenericMountAttacks(Humanoid humanoid)
    {
        if (humanoid == null)
            return;

        if (humanoid.IsDead())
            return;

        if (humanoid.m_nview == null || !humanoid.m_nview.IsValid())
            return;

        if (!humanoid.gameObject.activeInHierarchy)
            return;

        // A mount with no default items has nothing to fire, and its buttons are left as they are.
        if (humanoid.m_defaultItems == null || humanoid.m_defaultItems.Length == 0)
            return;

        // If InAttack throws, this returns without clearing buttons, unlike the busy case below.
        bool inAttack;
        try
        {
            inAttack = humanoid.InAttack();
        }
        catch
        {
            return;
        }

        // A press while the mount is still attacking is swallowed, not queued.
        if (inAttack)
        {
            ResetMountedAttackInputs();
            return;
        }

        // Read once, so all three branches use the same flying state for this frame.
        bool isFlying = humanoid.m_flying;

        // Fire primary attack (default item at index 0)
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))
        {
            // Allow primary attack regardless of flying state
            TryExecuteDefaultItemAttack(humanoid, 0);
            // Cleared whether or not the attack started, so the press is used up in both cases.
            ResetMountedAttackInputs();
        }
        // Fire secondary attack (default item at index 1)
        // This is disabled when the mount is flying so it doesn't conflict with (space) used
        // to descend
        else if (ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack"))
        {
            // The press is still cleared while flying, so it does nothing at all instead of
            // reaching the rider.
            if (!isFlying)
            {
                TryExecuteDefaultItemAttack(humanoid, 1);
            }

            ResetMountedAttackInputs();
        }
        // Fire third attack (default item at index 2)
        else if (ThirdAttackKey != null && InputHelper.GetKeyDown(ThirdAttackKey.Value))
        {
            // Like the secondary attack, this is blocked while flying, and the input is cleared
            // either way.
            if (!isFlying)
            {
                TryExecuteDefaultItemAttack(humanoid, 2);
            }

            ResetMountedAttackInputs();
        }
    }

    /// <summary>
    /// Puts the default item at itemIndex into the mount's right-hand slot and starts an attack
    /// with it. It returns false for a bad index, a missing object, a missing ItemDrop or a thrown
    /// exception, and true once StartAttack returns. Callers ignore the result. The right-hand slot
    /// is not restored afterwards, so it keeps this item until something else replaces it.
    /// </summary>
    private static bool TryExecuteDefaultItemAttack(Humanoid humanoid, int itemIndex)
    {
        // The bounds check covers mounts with fewer default items than the index asked for, for
        // example a mount with two items and the third key gives index 2, which returns false.
        if (humanoid == null || humanoid.m_defaultItems == null || itemIndex < 0 || itemIndex >= humanoid.m_defaultItems.Length)
            return false;

        GameObject itemObj = humanoid.m_defaultItems[itemIndex];
        if (itemObj == null)
            return false;

        ItemDrop itemDrop = itemObj.GetComponent<ItemDrop>();
        if (itemDrop == null)
            return false;

        // StartAttack uses the right-hand item, so it must be set before the call.
        humanoid.m_rightItem = itemDrop.m_itemData;

        try
        {
            // The first argument is the target and is passed as null. Any exception counts as a
            // failed attack instead of being passed up to Update.
            humanoid.StartAttack(null, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fires at most one key map attack per frame for a mount listed in AttackConfigs. It repeats
    /// the disable, death, network and activity checks, so it stays correct if called from
    /// somewhere other than Update.
    /// </summary>
    private static void HandleConfiguredAttack(Humanoid humanoid)
    {
        if (humanoid == null)
            return;

        if (AreDragonRiderAttacksDisabled())
        {
            ConsumeAllMountedAttackInputs();
            return;
        }

        if (humanoid.IsDead())
            return;

        if (humanoid.m_nview == null || !humanoid.m_nview.IsValid())
            return;

        if (!humanoid.gameObject.activeInHierarchy)
            return;

        string mountPrefab = GetMountPrefabName(humanoid);
        // Looks the name up again instead of taking it from Update. A mount with no entry returns
        // quietly.
        if (!AttackConfigs.TryGetValue(mountPrefab, out CreatureAttackConfig config))
            return;

        // Flying mounts use AirAttacks and grounded ones GroundAttacks. A null map disables the
        // mode completely.
        var activeAttacks = humanoid.m_flying ? config.AirAttacks : config.GroundAttacks;
        if (activeAttacks == null)
            return;

        // Cleared on every frame the map is used, with or without a key press. This keeps the
        // game's own attack buttons from acting on the mount or the rider while a key map is in
        // use.
        ResetMountedAttackInputs();

        // Entries are checked in enumeration order, and only the first pressed key fires.
        foreach (var attack in activeAttacks)
        {
            // Raw Unity input, so these keys ignore the game's key bindings. Only the four ZInput
            // attack buttons are ever cleared, so V, Q and the middle mouse button are not
            // consumed.
            if (!Input.GetKeyDown(attack.Key))
                continue;

            // Checks the disable settings again at the moment of the press, and swallows the press
            // if either one is set.
            if (BetterRidingPlugin.DisableAllDragonAttacks.Value ||
                BetterRidingPlugin.DisableDragonMountAttacks.Value)
            {
                ConsumeAllMountedAttackInputs();
                break;
            }

            // The buttons are cleared again after the attack, in case anything set them during the
            // call.
            ExecuteAttack(humanoid, attack.Value);
            ResetMountedAttackInputs();
            break;
        }
    }

    /// <summary>
    /// Finds the default item whose GameObject name equals attackPrefabName, puts it in the right
    /// hand and starts an attack with it. It checks the mount's state and Animator again, because
    /// it acts directly on the mount.
    /// </summary>
    private static void ExecuteAttack(Humanoid humanoid, string attackPrefabName)
    {
        if (humanoid == null)
            return;

        if (humanoid.IsDead())
            return;

        if (humanoid.m_nview == null || !humanoid.m_nview.IsValid())
            return;

        if (!humanoid.gameObject.activeInHierarchy)
            return;

        if (string.IsNullOrEmpty(attackPrefabName))
            return;

        // Null default items means nothing can be matched. No warning is logged in that case,
        // unlike a name that is simply absent.
        if (humanoid.m_defaultItems == null)
            return;

        Animator animator = humanoid.GetComponentInChildren<Animator>();
        if (animator == null || !animator.isActiveAndEnabled)
            return;

        // Linear search. If two default items share the name, only the first one is ever used.
        for (int i = 0; i < humanoid.m_defaultItems.Length; i++)
        {
            GameObject itemObj = humanoid.m_defaultItems[i];
            if (itemObj == null)
                continue;

            // Matching is by exact GameObject name and is case-sensitive, so a config value must
            // equal the item prefab name as spelled, for example "Atk_Ice_Spit_MD_Selririo" and
            // "ATK_..." are different names.
            if (itemObj.name != attackPrefabName)
                continue;

            ItemDrop itemDrop = itemObj.GetComponent<ItemDrop>();
            // A matching object without an ItemDrop ends the search quietly, without trying later
            // items or logging a warning.
            if (itemDrop == null)
                return;

            // StartAttack attacks with the right-hand item, so this choice decides which attack
            // plays. The slot is not restored afterwards.
            humanoid.m_rightItem = itemDrop.m_itemData;

            try
            {
                humanoid.StartAttack(null, false);
            }
            catch
            {
                // ignore errors from missing attack prefabs or invalid state
            }

            // Returns after the first match, whether or not the attack started.
            return;
        }

        // Reached only when no default item has the name. The warning repeats on every matching
        // key press, which helps spot a misspelled config value.
        Debug.LogWarning($"[BetterRiding] Attack prefab '{attackPrefabName}' was not found in defaultItems on '{humanoid.name}'.");
    }

    /// <summary>
    /// Clears the keyboard and joystick variants of both attack buttons for the current frame.
    /// Other keys in the key maps are read straight from Unity and are not affected.
    /// </summary>
    private static void ResetMountedAttackInputs()
    {
        ZInput.ResetButtonStatus("Attack");
        ZInput.ResetButtonStatus("JoyAttack");
        ZInput.ResetButtonStatus("SecondaryAttack");
        ZInput.ResetButtonStatus("JoySecondaryAttack");
    }

    /// <summary>
    /// True when a cutscene or any listed UI element has focus. Each UI element's instance is
    /// null-checked before its static visibility method is called, so a missing UI element counts
    /// as closed. Returns false when there is no local player.
    /// </summary>
    private static bool IsAnyMenuOpen()
    {
        if (Player.m_localPlayer == null)
            return false;

        return Player.m_localPlayer.InCutscene() ||
               Console.IsVisible() ||
               (InventoryGui.instance != null && InventoryGui.IsVisible()) ||
               (Minimap.instance != null && Minimap.IsOpen()) ||
               (StoreGui.instance != null && StoreGui.IsVisible()) ||
               (TextInput.instance != null && TextInput.IsVisible()) ||
               (Menu.instance != null && Menu.IsVisible()) ||
               (Chat.instance != null && Chat.instance.HasFocus());
    }
}
