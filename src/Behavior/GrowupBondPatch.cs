/*
 * Carries a tamed creature's owner and saddle across the growth step, where the young creature is
 * replaced by a grown one. The Prefix runs before Growup.GrowUpdate, and only on the network
 * owner. Once the spawn age has passed the grow time and no player is riding, it takes a snapshot:
 * the owner ID and name from the ZDO, the saddle flag, the position, and the prefab names the
 * creature may grow into. The Postfix then looks for the nearest matching character near that
 * position, writes the owner keys into its ZDO and adds the saddle back through reflection.
 * Between the two calls the old creature's instance ID sits in a shared set, which the saddle
 * guard reads through IsGrowupTransition.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BetterRiding.Behavior
{
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    public static class GrowupBondPatch
    {
        /// <summary>
        /// Both keys are read from the young creature's ZDO and written to the grown one's under
        /// the same strings, so a mismatch would leave the bond behind.
        /// </summary>
        private const string OwnerKey = "playerID";
        private const string OwnerNameKey = "ownerName";
        /// <summary>
        /// Radius in world units around the saved position. A candidate exactly 5 units away still
        /// qualifies, because FindGrownCreature skips only distances greater than the current best.
        /// </summary>
        private const float GrownSearchDistance = 5f;

        /// <summary>
        /// Instance IDs of creatures whose Prefix has recorded state and whose Postfix has not
        /// finished yet. Prefix adds the ID and the Postfix finally block removes it.
        /// </summary>
        private static readonly HashSet<int> GrowingCreatureIDs = new HashSet<int>();

        // Cached reflection for Tameable.HaveSaddle() and Tameable.RPC_AddSaddle(long sender)
        private static readonly MethodInfo HaveSaddleMethod = AccessTools.Method(typeof(Tameable), "HaveSaddle");
        /// <summary>
        /// Both lookups run once, when the class is initialised, and may come back null;
        /// GetSaddleState and RestoreSaddle check for null before invoking.
        /// </summary>
        private static readonly MethodInfo AddSaddleRPCMethod = AccessTools.Method(typeof(Tameable), "RPC_AddSaddle");

        // Check if a Growup transition is happening for this creature
        public static bool IsGrowupTransition(Character creature)
        {
            if (creature == null) return false;
            // True only between a matching Prefix and Postfix. The saddle guard relies on this to
            // block saddle drop and spawn during the replacement.
            return GrowingCreatureIDs.Contains(creature.GetInstanceID());
        }

        /// <summary>
        /// Per-call snapshot passed from Prefix to Postfix through Harmony's __state parameter. The
        /// Postfix works only from these values.
        /// </summary>
        private class GrowState
        {
            public bool ReadyToGrow;
            public int OldCreatureInstanceID;
            public Vector3 Position;
            public long OwnerID;
            public string OwnerName;
            public bool HadSaddle;
            public HashSet<string> PossibleGrownPrefabs;
        }

        /// <summary>
        /// Every case that should not grow now leaves __state null, which makes the Postfix return
        /// at once. Because it returns void it never skips the original GrowUpdate; skipping while
        /// mounted is left to the separate delay prefix.
        /// </summary>
        private static void Prefix(Growup __instance, out GrowState __state)
        {
            __state = null;

            if (__instance == null) return;

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            // Only run on owner
            if (!view.IsOwner())
                return;

            BaseAI baseAI = __instance.GetComponent<BaseAI>();
            if (baseAI == null)
                return;

            // Same age test as the delay and guard patches. With m_growTime 100, a creature
            // spawned 100 s ago is not ready, because the test is <=; at 100.1 s it goes on.
            double timeSinceSpawned = baseAI.GetTimeSinceSpawned().TotalSeconds;
            if (timeSinceSpawned <= __instance.m_growTime)
            {
                // NOT enough time has passed
                return; 
            }

            Character oldCharacter = __instance.GetComponent<Character>();
            if (oldCharacter == null)
                return;

            // A ridden creature records no state this frame, so nothing is added to
            // GrowingCreatureIDs.
            if (MountedGrowupDelayPatch.IsCreatureCurrentlyMounted(oldCharacter))
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return;

            GrowState state = new GrowState();
            state.ReadyToGrow = true;
            state.OldCreatureInstanceID = oldCharacter.GetInstanceID();
            state.Position = __instance.transform.position;
            // Missing keys come back as 0 and empty. Both the log below and the Postfix copy treat
            // 0 as no owner.
            state.OwnerID = zdo.GetLong(OwnerKey, 0L);
            state.OwnerName = zdo.GetString(OwnerNameKey, "");
            // Saddle state and prefab candidates are captured here because the Postfix has only
            // this snapshot to go on.
            state.HadSaddle = GetSaddleState(oldCharacter);
            state.PossibleGrownPrefabs = GetPossibleGrownPrefabs(__instance);

            __state = state;
            // Added only after every early return has been passed, so a non-null __state always
            // has a matching entry for the Postfix to remove.
            GrowingCreatureIDs.Add(state.OldCreatureInstanceID);

            // This will capture the owner information (player ID and name) so that it can be applied to the creature once it has 
            // grown up. Since creatures will have a delete & create process where the Growup prefab is not the same as the final result
            // the ownership is otherwise lost.
            if (state.OwnerID != 0)
            {
                ZLog.Log("[BetterRiding] Saving bond before Growup: " + state.OwnerName + " (" + state.OwnerID + ")");
            }

            // This will determine the saddle state of the creature so that it can be applied to the creature once it has 
            // grown up. Since creatures will have a delete & create process where the Growup prefab is not the same as the final result
            // the saddle is otherwise lost.
            if (state.HadSaddle)
            {
                ZLog.Log("[BetterRiding] Preserving saddle through Growup.");
            }
        }

        private static void Postfix(Growup __instance, GrowState __state)
        {
            // Null state means Prefix bailed out before adding any ID, so there is nothing to
            // clean up.
            if (__state == null) return;

            // Every return inside the try still passes through finally, so the ID leaves
            // GrowingCreatureIDs whether or not the transfer works.
            try
            {
                if (!__state.ReadyToGrow) return;

                // Selection uses prefab name and distance alone, so the nearest creature of a
                // grown prefab within range receives the data.
                Character newCharacter = FindGrownCreature(__state);

                if (newCharacter == null)
                {
                    // Growup creature's ownership cannot be transfered because the creature can't be found. If this 
                    // occurs, the creature will generally have been deleted during the Growup and won't be
                    // accessible.
                    ZLog.LogWarning("[BetterRiding] Grown creature not found after Growup.");
                    return;
                }

                ZNetView newNetView = newCharacter.m_nview;
                if (newNetView == null || !newNetView.IsValid())
                {
                    return;
                }

                ZDO newZDO = newNetView.GetZDO();
                if (newZDO == null) return;

                // Copy possessed owner to grown creature's ZDO to ensure that the ownership is maintained.
                if (__state.OwnerID != 0)
                {
                    // Overwrites any owner already stored on the new ZDO; a null name is written
                    // as an empty string.
                    newZDO.Set(OwnerKey, __state.OwnerID);
                    newZDO.Set(OwnerNameKey, __state.OwnerName ?? "");

                    ZLog.Log(
                        "[BetterRiding] Bond transferred after Growup: " +
                        Utils.GetPrefabName(newCharacter.gameObject) + " -> " +
                        $"{__state.OwnerName} ({__state.OwnerID})");
                }

                // Copy possessed saddle state to grown creature to ensure that the Tameable component allows the player
                // to continue riding the creature.
                if (__state.HadSaddle)
                {
                    // RestoreSaddle reads the new creature's own flag first, so a saddle already
                    // present is not added twice.
                    RestoreSaddle(newCharacter);
                }
            }
            finally
            {
                GrowingCreatureIDs.Remove(__state.OldCreatureInstanceID);
            }
        }

        // --------------------------------------------------
        // Helpers
        // --------------------------------------------------

        private static bool GetSaddleState(Character character)
        {
            // Returns false for a missing character, a missing Tameable, an unresolved method, a
            // non-bool result or a thrown exception. Any failure therefore reads as no saddle.
            if (character == null) return false;

            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable == null) return false;

            if (HaveSaddleMethod == null)
            {
                ZLog.LogWarning("[BetterRiding] Could not find Tameable.HaveSaddle().");
                return false;
            }

            try
            {
                // Invoked with no arguments, which fits only a parameterless HaveSaddle; any other
                // signature throws and is caught below.
                object result = HaveSaddleMethod.Invoke(tameable, null);
                if (result is bool)
                {
                    return (bool)result;
                }
            }
            catch (Exception ex)
            {
                ZLog.LogWarning("[BetterRiding] Could not read saddle state: " + ex.Message);
            }

            return false;
        }

        private static void RestoreSaddle(Character character)
        {
            if (character == null) return;

            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable == null)
            {
                ZLog.LogWarning("[BetterRiding] Grown creature has no Tameable. Saddle could not be restored.");
                return;
            }

            // Skips the add when the grown creature already reports a saddle.
            if (GetSaddleState(character))
            {
                ZLog.Log("[BetterRiding] Grown creature already has a saddle.");
                return;
            }

            if (AddSaddleRPCMethod == null)
            {
                ZLog.LogWarning("[BetterRiding] Could not find Tameable.RPC_AddSaddle().");
                return;
            }

            try
            {
                // Only the single-parameter form RPC_AddSaddle(long sender) is supported.
                ParameterInfo[] parameters = AddSaddleRPCMethod.GetParameters();

                if (parameters.Length == 1)
                {
                    // 0L fills the sender argument. Invoke calls the method directly on this
                    // Tameable, not as a network message.
                    AddSaddleRPCMethod.Invoke(tameable, new object[] { 0L });
                }
                else
                {
                    ZLog.LogWarning(
                        "[BetterRiding] Unexpected RPC_AddSaddle signature. " +
                        $"Parameter count: {parameters.Length}");
                    return;
                }

                // Re-reads the flag to confirm the call took effect; both outcomes only log.
                if (GetSaddleState(character))
                {
                    ZLog.Log("[BetterRiding] Saddle transferred successfully through vanilla AddSaddle.");
                }
                else
                {
                    ZLog.LogWarning("[BetterRiding] RPC_AddSaddle ran, but HaveSaddle is still false.");
                }
            }
            catch (Exception ex)
            {
                ZLog.LogWarning("[BetterRiding] Failed restoring saddle: " + ex.Message);
            }
        }

        private static Character FindGrownCreature(GrowState state)
        {
            if (state == null) return null;

            // With no candidate names nothing can match, so the scan is skipped.
            if (state.PossibleGrownPrefabs == null || state.PossibleGrownPrefabs.Count == 0)
            {
                return null;
            }

            Character bestMatch = null;
            // bestDistance starts at the search radius, so it serves as the cutoff and then
            // shrinks to the closest match so far. Example: candidates at 4 and then 2 units end
            // with the one at 2, while one at 6 is skipped.
            float bestDistance = GrownSearchDistance;

            List<Character> characters = Character.GetAllCharacters();
            if (characters == null) return null;

            foreach (Character character in characters)
            {
                if (character == null) continue;

                // A character without a valid network view has no ZDO to write to, so it is never
                // chosen.
                if (character.m_nview == null || !character.m_nview.IsValid())
                {
                    continue;
                }

                // Both this name and the candidate names come from Utils.GetPrefabName, so they
                // are compared in the same form.
                string prefabName = Utils.GetPrefabName(character.gameObject);
                if (string.IsNullOrEmpty(prefabName))
                {
                    continue;
                }

                if (!state.PossibleGrownPrefabs.Contains(prefabName))
                {
                    continue;
                }

                float distance = Vector3.Distance(
                    state.Position,
                    character.transform.position);

                // On a tie the later character wins, because only a strictly greater distance is
                // skipped.
                if (distance > bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                bestMatch = character;
            }

            return bestMatch;
        }

        /// <summary>
        /// Collects the main grown prefab and every alternate entry by name. The HashSet drops
        /// duplicates, and an empty set makes FindGrownCreature return null.
        /// </summary>
        private static HashSet<string> GetPossibleGrownPrefabs(Growup growup)
        {
            HashSet<string> prefabs = new HashSet<string>();

            if (growup == null) return prefabs;

            // Primary grown prefab
            if (growup.m_grownPrefab != null)
            {
                string primaryName = Utils.GetPrefabName(growup.m_grownPrefab);

                if (!string.IsNullOrEmpty(primaryName))
                {
                    prefabs.Add(primaryName);
                }
            }

            // Alternate grown prefabs
            if (growup.m_altGrownPrefabs != null)
            {
                for (int i = 0; i < growup.m_altGrownPrefabs.Count; i++)
                {
                    Growup.GrownEntry entry = growup.m_altGrownPrefabs[i];

                    if (entry == null ||
                        entry.m_prefab == null)
                    {
                        continue;
                    }

                    string prefabName = Utils.GetPrefabName(entry.m_prefab);

                    if (!string.IsNullOrEmpty(prefabName))
                    {
                        prefabs.Add(prefabName);
                    }
                }
            }

            return prefabs;
        }
    }


}
