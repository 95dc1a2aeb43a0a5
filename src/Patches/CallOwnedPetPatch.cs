/*
 * Lets the local player summon, fly up or ground tamed companion creatures with Shift key
 * combinations, and can bind each such creature to the first player who interacts with it after
 * taming. The Player.Update postfix picks nearby qualifying pets, writes call and fly flags into
 * each pet's ZDO, and starts a coroutine on the player. That coroutine polls until the pet is
 * close enough to request the saddle, or until the call ends. The MonsterAI.UpdateAI postfix reads
 * those ZDO flags back on each AI update, so the speed and flying state hold on whichever peer
 * runs the pet. Stopping saddle use or pressing the ground key clears the flags, and a separate
 * prefix keeps a rider mounted while the mount is airborne.
 */
using HarmonyLib;
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BetterRiding.Patches;

public static class CallOwnedPetPatch
{
    /// <summary>
    /// Holds the time of the last accepted key press. Only the local player's Update gets past the
    /// first check, so one shared value is enough. It is set only when a key combination is
    /// accepted, so presses within the one-second cooldown are dropped without restarting the
    /// timer.
    /// </summary>
    private static float _lastCallTime;
    private const float CallCooldown = 1f;
    private const float CallRange = 100f;
    /// <summary>
    /// When the coroutine finds a pet within 3 units of the player, it sends a mount request.
    /// </summary>
    private const float AutoMountDistance = 3f;
    /// <summary>
    /// Counts seconds for the auto-mount poll. Elapsed time only grows by frame deltas, so in
    /// practice the wait ends through one of the coroutine's other exits.
    /// </summary>
    private const float FollowTimeout = 9999f;
    /// <summary>
    /// This ZDO key stores the owner's long player ID, and a value of 0 means the pet is unbonded.
    /// </summary>
    private const string OwnerKey = "playerID";
    /// <summary>
    /// CallPetToPlayer and SetPetFly write these three keys, ClearCalledPet resets them together,
    /// and the UpdateAI postfix reads them back.
    /// </summary>
    private const string CalledPetKey = "called_owned_pet";
    private const string CalledPetFlyKey = "called_pet_fly";
    private const string SlowFlyCallKey = "slow_fly_call";

    private static bool BondingRestrictionsEnabled()
    {
        // A missing config entry counts as disabled, so pets behave as unrestricted until the
        // setting exists and is on.
        return BetterRidingPlugin.EnablePetBondingRestrictions != null
            && BetterRidingPlugin.EnablePetBondingRestrictions.Value;
    }

    private static void ShowCenterMessageSafe(string message)
    {
        if (string.IsNullOrEmpty(message)) return;

        // Any failure in reflection or the invoke is logged and swallowed, so a HUD problem never
        // breaks the key handling that called it.
        try
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null) return;

            // Picks the ShowMessage overload by its shape rather than by an exact signature: the
            // first parameter must be MessageType, the second string, and any number may follow.
            MethodInfo showMethod = typeof(MessageHud)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m =>
                {
                    if (m.Name != "ShowMessage") return false;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length < 2) return false;
                    return p[0].ParameterType == typeof(MessageHud.MessageType)
                        && p[1].ParameterType == typeof(string);
                });

            if (showMethod == null)
            {
                BetterRidingPlugin.BetterRidingLogger.LogWarning("[BetterRiding] Could not find current MessageHud.ShowMessage method.");
                return;
            }

            ParameterInfo[] parameters = showMethod.GetParameters();
            object[] invokeArgs = new object[parameters.Length];

            invokeArgs[0] = MessageHud.MessageType.Center;
            invokeArgs[1] = message;

            // Each extra parameter gets its declared default, otherwise a zeroed value (an int
            // becomes 0, a bool false), otherwise null. Invoke then receives exactly as many
            // arguments as the method declares.
            for (int i = 2; i < parameters.Length; i++)
            {
                ParameterInfo param = parameters[i];

                if (param.HasDefaultValue)
                {
                    invokeArgs[i] = param.DefaultValue;
                }
                else if (param.ParameterType.IsValueType)
                {
                    invokeArgs[i] = Activator.CreateInstance(param.ParameterType);
                }
                else
                {
                    invokeArgs[i] = null;
                }
            }

            showMethod.Invoke(hud, invokeArgs);
        }
        catch (Exception err)
        {
            BetterRidingPlugin.BetterRidingLogger.LogWarning("[BetterRiding] Failed showing center message: " + err.Message);
        }
    }

    /// <summary>
    /// A pet qualifies when it has a valid network view and ZDO, an allowed prefab, Tameable and
    /// MonsterAI components, and the "tamed" flag. With restrictions off that is enough. With them
    /// on, the stored owner must equal the player's ID. For example, a tamed pet with owner 0
    /// returns false.
    /// </summary>
    private static bool IsValidPetForPlayer(Character creature, Player player)
    {
        if (creature == null) return false;
        if (player == null) return false;
        if (creature.m_nview == null || !creature.m_nview.IsValid())
        {
            return false;
        }

        ZDO zdo = creature.m_nview.GetZDO();
        if (zdo == null) return false;
        if (!IsAllowedPetPrefab(creature)) return false;
        if (!creature.TryGetComponent(out Tameable tameable)) return false;
        if (!creature.TryGetComponent(out MonsterAI ai)) return false;
        if (!zdo.GetBool("tamed", false)) return false;

        if (!BondingRestrictionsEnabled()) return true;

        long ownerId = zdo.GetLong(OwnerKey, 0L);
        if (ownerId == 0L) return false;

        return ownerId == player.GetPlayerID();
    }

    private static bool IsAllowedPetPrefab(Character creature)
    {
        if (creature == null) return false;

        // Prefab names are compared exactly and case-sensitively against the sets and the switch
        // below.
        string prefabName = Utils.GetPrefabName(creature.gameObject);

        // A prefab is allowed if it is in either set, or if it is an optional species whose config
        // toggle is on.
        if (FlyingPetPrefabs.Contains(prefabName)
            || GroundOnlyPetPrefabs.Contains(prefabName))
        {
            return true;
        }

        return IsOptionalBondingSpeciesEnabled(prefabName);
    }

    private static bool IsGroundOnlyPetPrefab(Character creature)
    {
        if (creature == null) return false;

        string prefabName = Utils.GetPrefabName(creature.gameObject);

        // Optional species count as ground-only whenever they are enabled, so the fly key gives
        // them a running call instead of takeoff.
        if (GroundOnlyPetPrefabs.Contains(prefabName))
        {
            return true;
        }

        return IsOptionalBondingSpeciesEnabled(prefabName);
    }

    private static bool IsOptionalBondingSpeciesEnabled(string prefabName)
    {
        // Each case reads its own toggle. A null config entry, or any name not listed, returns
        // false.
        switch (prefabName)
        {
            case "Lox":
                return BetterRidingPlugin.EnableLoxBonding != null
                    && BetterRidingPlugin.EnableLoxBonding.Value;

            case "Asksvin":
                return BetterRidingPlugin.EnableAsksvinBonding != null
                    && BetterRidingPlugin.EnableAsksvinBonding.Value;

            case "Wolf":
                return BetterRidingPlugin.EnableWolfBonding != null
                    && BetterRidingPlugin.EnableWolfBonding.Value;

            case "Wolf_cub":
                return BetterRidingPlugin.EnableWolfCubBonding != null
                    && BetterRidingPlugin.EnableWolfCubBonding.Value;

            case "Moose":
                return BetterRidingPlugin.EnableMooseBonding != null
                    && BetterRidingPlugin.EnableMooseBonding.Value;

            case "Moose_calf":
                return BetterRidingPlugin.EnableMooseCalfBonding != null
                    && BetterRidingPlugin.EnableMooseCalfBonding.Value;

            default:
                return false;
        }
    }

    /// <summary>
    /// Claims ownership through both the character's and the AI's network view, so the flag writes
    /// and AI changes that follow take effect on this peer.
    /// </summary>
    private static void ClaimPetNetworkOwnership(Character pet)
    {
        if (pet == null) return;

        if (pet.m_nview != null && pet.m_nview.IsValid())
        {
            pet.m_nview.ClaimOwnership();
        }

        MonsterAI ai = pet.GetComponent<MonsterAI>();
        if (ai != null && ai.m_nview != null && ai.m_nview.IsValid())
        {
            ai.m_nview.ClaimOwnership();
        }
    }

    private static void CallPetToPlayer(Character pet, Player player, bool forceRun, bool slowFlyCall)
    {
        if (pet == null || player == null) return;

        MonsterAI ai = pet.GetComponent<MonsterAI>();
        if (ai == null) return;

        // Ownership is claimed before SetAlerted because SetAlerted runs only when this peer owns
        // the AI view. forceRun selects running speed, while the slow fly call leaves both m_run
        // and m_walk false.
        ClaimPetNetworkOwnership(pet);

        pet.m_run = forceRun;
        pet.m_walk = false;

        ai.ResetPatrolPoint();
        ai.SetFollowTarget(player.gameObject);

        if (ai.m_nview != null && ai.m_nview.IsOwner())
        {
            ai.SetAlerted(true);
        }

        if (pet.m_nview == null || !pet.m_nview.IsValid())
        {
            return;
        }

        ZDO zdo = pet.m_nview.GetZDO();
        if (zdo == null) return;

        // The UpdateAI postfix reads these flags on every update to keep the call's speed in
        // force.
        zdo.Set(CalledPetKey, true);
        zdo.Set(SlowFlyCallKey, slowFlyCall);
        zdo.Set("wh_following", true);
        // The follow marker identifies the player by ZDOID text, unlike OwnerKey, which uses the
        // long player ID.
        zdo.Set("wh_follow_playerid", player.GetZDOID().ToString());
    }

    private static void SetPetFly(Character pet, bool flying)
    {
        if (pet == null) return;

        if (pet.m_nview == null || !pet.m_nview.IsValid())
        {
            return;
        }

        // Only allowed prefabs are touched, so the fly flag is never written onto other creatures.
        if (!IsAllowedPetPrefab(pet)) return;

        ClaimPetNetworkOwnership(pet);

        ZDO zdo = pet.m_nview.GetZDO();
        if (zdo == null) return;

        zdo.Set(CalledPetFlyKey, flying);

        // m_flying is written directly only while the local player is not riding; otherwise the
        // riding controls decide it. The animator's "flying" bool and its "fly" or "land" trigger
        // are set in either case.
        if (Player.m_localPlayer == null || !Player.m_localPlayer.IsRiding())
        {
            pet.m_flying = flying;
        }

        Animator animator = pet.GetComponentInChildren<Animator>();
        if (animator != null)
        {
            animator.SetBool("flying", flying);

            if (flying)
            {
                animator.SetTrigger("fly");
            }
            else
            {
                animator.SetTrigger("land");
            }
        }
    }

    /// <summary>
    /// Runs on the player as a coroutine, one per pet per call. It checks every 0.1 s and only
    /// yields a frame between checks. It ends when the call flag is cleared, the player starts
    /// riding, the pet comes within range, the pet or player is destroyed, or the timeout passes.
    /// </summary>
    private static IEnumerator CheckAutoMount(Character pet, Player player)
    {
        if (pet == null || player == null)
        {
            yield break;
        }

        float elapsed = 0f;
        float checkInterval = 0.1f;
        float nextCheck = 0f;

        while (elapsed < FollowTimeout && pet != null && player != null)
        {
            if (Time.time < nextCheck)
            {
                elapsed += Time.deltaTime;
                yield return null;
                continue;
            }

            nextCheck = Time.time + checkInterval;

            // A call ended meanwhile, by the land key for one, ends the wait too.
            if (!pet.m_nview.IsValid() || !pet.m_nview.GetZDO().GetBool(CalledPetKey, false))
            {
                yield break;
            }

            if (player.IsRiding())
            {
                ClearCalledPet(pet);
                yield break;
            }

            float distance = Vector3.Distance(pet.transform.position, player.transform.position);

            // For example, a pet 2.5 units away passes because 2.5 <= 3. The coroutine then asks
            // the saddle for control under the player's user ID, waits half a second, and clears
            // the call. If there is no valid saddle, the loop ends and the call flag stays set.
            if (distance <= AutoMountDistance)
            {
                Sadle saddle = pet.GetComponentInChildren<Sadle>();

                if (saddle != null && saddle.m_nview != null && saddle.m_nview.IsValid())
                {
                    saddle.m_nview.InvokeRPC(
                        "RequestControl",
                        new object[] { player.GetZDOID().UserID });

                    yield return new WaitForSeconds(0.5f);

                    ClearCalledPet(pet);
                }

                yield break;
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Reached on timeout or when the pet or player becomes null. On a null pet, ClearCalledPet
        // returns at once.
        ClearCalledPet(pet);
    }

    /// <summary>
    /// Undoes a call: it drops the speed overrides and the follow target, then resets the three
    /// flags and the follow marker. It leaves m_flying and the animator alone, so grounding a pet
    /// pairs it with SetPetFly(false).
    /// </summary>
    private static void ClearCalledPet(Character pet)
    {
        if (pet == null) return;
        if (!IsAllowedPetPrefab(pet)) return;

        ClaimPetNetworkOwnership(pet);

        pet.m_run = false;
        pet.m_walk = false;

        MonsterAI ai = pet.GetComponent<MonsterAI>();
        if (ai != null)
        {
            ai.SetFollowTarget(null);
        }

        // The follow target is cleared even when the network view is invalid; only the ZDO writes
        // need a valid view.
        if (pet.m_nview == null || !pet.m_nview.IsValid())
        {
            return;
        }

        ZDO zdo = pet.m_nview.GetZDO();
        if (zdo == null) return;

        zdo.Set(CalledPetKey, false);
        zdo.Set(SlowFlyCallKey, false);
        zdo.Set(CalledPetFlyKey, false);
        zdo.Set("wh_following", false);
    }

    /// <summary>
    /// These prefab names take off on the fly key. Creatures that are in neither set and are not an
    /// enabled optional species are ignored by every patch in this class.
    /// </summary>
    private static readonly HashSet<string> FlyingPetPrefabs = new HashSet<string>
    {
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

        "Dragon_Poison_0",
        "Dragon_Poison_1",
        "Dragon_Poison_2",
        "Dragon_Poison_3",
        "Dragon_Poison_4",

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

        "Nightfury_Toothless2",
        "Nightfury_Toothless",
        "Nightfury_Elder",
        "Lightfury_Luna",
        "Nightfury_Toothless4"
    };

    /// <summary>
    /// These allowed prefabs answer the fly key with a running call instead of takeoff.
    /// </summary>
    private static readonly HashSet<string> GroundOnlyPetPrefabs = new HashSet<string>
    {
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

        "Bear_Snow_Adult_Selririo",
        "Bear_Snow_Adult_Selririo2",

        "RedTrollBerserker_Selririo",
        "rae_OdinHorse"
    };

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        /// <summary>
        /// Runs every frame. The gates are checked in this order: local player only, then cooldown,
        /// then not riding. If Shift is held with several keys in one frame, F wins over B and B
        /// wins over V.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (Time.time - _lastCallTime < CallCooldown) return;
            if (__instance.IsRiding()) return;

            bool shiftHeld = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
            bool callKeyPressed = shiftHeld && ZInput.GetKeyDown(KeyCode.B);
            bool flyingCallKeyPressed = shiftHeld && ZInput.GetKeyDown(KeyCode.F);
            bool groundKeyPressed = shiftHeld && ZInput.GetKeyDown(KeyCode.V);

            if (!callKeyPressed && !flyingCallKeyPressed && !groundKeyPressed) return;

            _lastCallTime = Time.time;

            // Candidates are valid pets for this player within 100 units of straight-line
            // distance, height included.
            List<Character> allCreatures = Character.GetAllCharacters();
            List<Character> nearbyPets = allCreatures
                .Where(creature => IsValidPetForPlayer(creature, __instance))
                .Where(creature => Vector3.Distance(creature.transform.position, __instance.transform.position) <= CallRange)
                .ToList();

            if (nearbyPets.Count == 0)
            {
                // With restrictions on, the message says "owned" pets, because unbonded pets were
                // filtered out.
                bool hasRestrictions = BondingRestrictionsEnabled();
                ShowCenterMessageSafe(hasRestrictions ? "No owned pets nearby" : "No pets nearby");
                return;
            }

            foreach (Character pet in nearbyPets)
            {
                if (flyingCallKeyPressed)
                {
                    if (IsGroundOnlyPetPrefab(pet))
                    {
                        CallPetToPlayer(pet, __instance, forceRun: true, slowFlyCall: false);
                        __instance.StartCoroutine(CheckAutoMount(pet, __instance));
                    }
                    else
                    {
                        // The fly flag is written before the call, so it sits in the ZDO alongside
                        // the slow-fly flag.
                        SetPetFly(pet, true);
                        CallPetToPlayer(pet, __instance, forceRun: false, slowFlyCall: true);
                        __instance.StartCoroutine(CheckAutoMount(pet, __instance));
                    }
                }
                else if (callKeyPressed)
                {
                    CallPetToPlayer(pet, __instance, forceRun: true, slowFlyCall: false);
                    __instance.StartCoroutine(CheckAutoMount(pet, __instance));
                }
                else if (groundKeyPressed)
                {
                    // SetPetFly(false) fires the land trigger and grounds the pet first.
                    // ClearCalledPet then resets the fly flag again along with the other flags.
                    ClaimPetNetworkOwnership(pet);
                    SetPetFly(pet, false);
                    ClearCalledPet(pet);
                }
            }

            // Both call keys show "Come!" and the ground key shows "Stay.", even if some pets'
            // calls returned early.
            string message = flyingCallKeyPressed ? "Come!" : (callKeyPressed ? "Come!" : "Stay.");
            ShowCenterMessageSafe(message);
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    private static class Tameable_Interact_Patch
    {
        /// <summary>
        /// Binds a pet on the first interaction after taming. This requires restrictions on, the
        /// local player, an allowed prefab, the tamed flag and an owner still at 0. Once an owner
        /// is set, this patch never overwrites it, so a second player's interaction keeps the first
        /// owner.
        /// </summary>
        private static void Postfix(Tameable __instance, Humanoid user)
        {
            if (!BondingRestrictionsEnabled()) return;
            if (user == null) return;
            if (user != Player.m_localPlayer) return;

            Character creature = __instance.GetComponent<Character>();
            if (creature == null) return;
            if (!IsAllowedPetPrefab(creature)) return;

            if (creature.m_nview == null || !creature.m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = creature.m_nview.GetZDO();
            if (zdo == null) return;

            bool tamed = zdo.GetBool("tamed", false);
            if (!tamed) return;

            long ownerId = zdo.GetLong(OwnerKey, 0L);
            if (ownerId != 0L) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            creature.m_nview.ClaimOwnership();
            zdo.Set(OwnerKey, player.GetPlayerID());
            ShowCenterMessageSafe("Pet bonded to you");
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class MonsterAI_UpdateAI_Patch
    {
        /// <summary>
        /// Runs on whichever peer updates the AI. While the call flag is set, a slow fly call
        /// clears both run and walk; otherwise the pet is forced to run. Pets without the call flag
        /// are not touched, so after ClearCalledPet the regular AI decides their movement.
        /// </summary>
        private static void Postfix(MonsterAI __instance)
        {
            if (__instance == null) return;

            Character creature = __instance.GetComponent<Character>();
            if (creature == null) return;
            if (!IsAllowedPetPrefab(creature)) return;

            if (creature.m_nview == null || !creature.m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = creature.m_nview.GetZDO();
            if (zdo == null) return;

            if (zdo.GetBool(CalledPetKey, false))
            {
                bool slowFlyCall = zdo.GetBool(SlowFlyCallKey, false);

                if (slowFlyCall)
                {
                    creature.m_run = false;
                    creature.m_walk = false;
                }
                else
                {
                    creature.m_run = true;
                    creature.m_walk = false;
                }
            }

            // The flying state of a called pet comes from the ZDO on every peer, except while the
            // local player rides, when the riding controls decide it.
            if (zdo.GetBool(CalledPetKey, false) && (Player.m_localPlayer == null || !Player.m_localPlayer.IsRiding()))
            {
                creature.m_flying = zdo.GetBool(CalledPetFlyKey, false);
            }
        }
    }

    [HarmonyPatch(typeof(Sadle), "OnUseStop")]
    private static class Sadle_OnUseStop_Patch
    {
        /// <summary>
        /// When a rider stops using the saddle of an allowed pet, any pending call is cleared, so
        /// the pet drops the call's speed overrides and follow target.
        /// </summary>
        private static void Postfix(Sadle __instance)
        {
            Character creature = __instance.GetComponentInParent<Character>();
            if (creature == null) return;
            if (!IsAllowedPetPrefab(creature)) return;

            ClearCalledPet(creature);
        }
    }
}

/// <summary>
/// Dismounting is blocked while the mount is airborne. Returning false skips the original
/// StopDoodadControl, so the rider stays on until the creature is on the ground or swimming.
/// </summary>
[HarmonyPatch(typeof(Player), "StopDoodadControl")]
public static class BlockFlyingDismountPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance)
    {
        if (__instance == null) return true;

        // A controller other than a saddle, or no controller at all, falls through to the original
        // method.
        Sadle saddle = __instance.GetDoodadController() as Sadle;
        if (saddle == null)
        {
            return true;
        }

        Character creature = saddle.GetCharacter();
        if (creature == null) return true;

        // A swimming mount lets its rider off as well.
        if (!creature.IsOnGround() && !creature.IsSwimming())
        {
            return false;
        }

        return true;
    }
}
