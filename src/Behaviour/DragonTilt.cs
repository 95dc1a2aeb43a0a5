using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BetterRiding.Behaviour
{
    public class DragonTiltState
    {
        public float CurrentPitch = 0f;
        public float CurrentRoll = 0f;
        public float PitchVelocity = 0f;
        public float RollVelocity = 0f;
        public Vector3 LastPosition = Vector3.zero;
    }

    public static class MountController
    {
        /// <summary>
        /// Keyed by Unity instance ID; entries are removed in the Character OnDestroy prefix, so
        /// every tracked character must pass through that hook.
        /// </summary>
        private static readonly Dictionary<int, DragonTiltState> s_tiltStates = new Dictionary<int, DragonTiltState>();

        /// <summary>
        /// Matched by exact, case-sensitive prefab name; a few entries appear twice, which is
        /// harmless because only Contains is used.
        /// </summary>
        private static readonly List<string> m_dragonNames = new List<string>
        {
            // Custom Yggdrasil dragons
            "DModer_Selririo2", "DModer_Selririo3", "DModer_Selririo4", // Frost
            "dragon_selririo2_fire", "dragon_selririo3_fire", "dragon_selririo4_fire", // Fire
            "dragon_selririo1_blue", "dragon_selririo2_blue", "dragon_selririo3_blue", "dragon_selririo4_blue", // Blue
            
            // Wyverns with flame/frost breath
            "Pet_Wyvern_Selririo1", "Pet_Wyvern_Selririo1_b", "Pet_Wyvern_Selririo2", "Pet_Wyvern_Selririo2_b",
            
            // Legendary wyverns and admin dragons
            "Legendary_Wyvern_Selririo1", "Legendary_Wyvern_Selririo1_b", "Legendary_Wyvern_Selririo2", "Legendary_Wyvern_Selririo2_b",
            "Legendary_Wyvern_Selririo3", "Legendary_Wyvern_Selririo4",
            "SkyLox_Admin_Selririo", "SkyLox_Golden_Admin_Selririo", "SnuffleWing_Admin_Selririo", "Horse_Admin_Selririo3",
            
            // Custom dragons
            "Nightfury_Toothless2", "Nightfury_Toothless", "Nightfury_Elder", "Lightfury_Luna", "Nightfury_Toothless4",
            "Dragon_Vand2", "Dragon_Farquad", "Dragon_Elizabeth", "Dragon_Vand",
            
            // Custom
            "Gdragon", "Gdragon_Hatchling1", "Gdragon_Summon",
            "DModer_Selririo4_Elder", "dragon_selririo4_fire_Elder", "dragon_selririo4_blue_Elder",
            
            // Scorpion dragon
            "ScorpDragon_brenn", "ScorpDragon_brenn_Hatchling1", "ScorpDragon_brenn_Summon", "GdragonTestSELRIRIO",
            
            // Player dragon
            "DragonOrvath", "DragonOrvath_Hatchling", "DragonOrvath_Hatchling2",
            
            // Player dragon
            "DragonKessin", "DragonKessin_Hatchling2",
            
            // Player dragon
            "Bahamut_Tova", "Bahamut_Tova1", "Bahamut_Tova2",
            
            // Bahamut
            "Bahamut_X",
            
            // Player dragon
            "BigBlackD_QV3", "BigBlackD_QV4_Elder", "BigBlackD_QV2", "BigBlackD_QV1",
            "PoisonDragon_QV3", "PoisonDragon_QV2", "PoisonDragon_QV1",
            
            // Additional Custom Dragons
            "Dragon_Frost_2", "Dragon_Frost_3", "Dragon_Frost_4",
            "Dragon_Fire_2", "Dragon_Fire_3", "Dragon_Fire_4",
            "Dragon_Poison_1", "Dragon_Poison_2", "Dragon_Poison_3", "Dragon_Poison_4",
            "Dragon_Frost_2", "Dragon_Frost_3", "Dragon_Frost_4",
            "Dragon_Lightning_1", "Dragon_Lightning_2", "Dragon_Lightning_3", "Dragon_Lightning_4",
            "Dragon_BigblackD_1", "Dragon_BigblackD_2", "Dragon_BigblackD_3", "Dragon_BigblackD_4",
            "Dragon_Horntail_Selririo4_Elder", "Dragon_Horntail_Selririo3", "Dragon_Horntail_Selririo2",
            "Dragon_Ashlands_2", "Dragon_Ashlands_3", "Dragon_Ashlands_4", "Dragon_Ashlands_5_MiniElder", "Dragon_Ashlands_Variant",
            "Dragon_Mountain_2", "Dragon_Mountain_3", "Dragon_Mountain_4", "Dragon_Mountain_5_MiniElder", "Dragon_Mountain_Variant",
            "Dragon_Plains_2", "Dragon_Plains_3", "Dragon_Plains_4", "Dragon_Plains_5_MiniElder", "Dragon_Plains_Variant",
            "Dragon_Thor_1", "Dragon_Thor_2", "Dragon_Thor_3", "Dragon_Thor_4", "Dragon_Thor_5_MiniElder", "Dragon_Thor_5_MiniElder", "Dragon_Thor_Variant2", "Dragon_Thor_Variant3", "Dragon_Thor_Variant4",
            "Dragon_Poison_5_MiniElder", "Dragon_Poison_0", "Dragon_Poison_1", "Dragon_Poison_2", "Dragon_Poison_3", "Dragon_Poison_4", "Dragon_Poison_5_MiniElder"
        };

        private static bool isDragon(Sadle instance)
        {
            if (!instance.m_monsterAI) return false;
            GameObject prefabRoot = instance.m_monsterAI.gameObject;
            if (!prefabRoot) return false;

            // Instantiated objects carry a "(Clone)" suffix, so it is stripped before matching;
            // any other suffix or renamed object makes the lookup fail and the mount is treated as
            // a non-dragon.
            return m_dragonNames.Contains(prefabRoot.name.Replace("(Clone)", ""));
        }

        /// <summary>
        /// Detects if a mount is in the air by raycasting downward.
        /// Returns true if airborne, false if on ground.
        /// </summary>
        private static bool IsInAir(Sadle saddle)
        {
            // A missing saddle or character reports "grounded", which lets dismount proceed and
            // triggers the landing branch.
            if (saddle == null || saddle.m_character == null) return false;

            Transform mountTransform = saddle.m_character.transform;
            // The ray starts half a unit above the pivot, so ground is detected up to 4.0 units
            // below the mount's position.
            Vector3 rayOrigin = mountTransform.position + Vector3.up * 0.5f; // Small offset to avoid self-collision
            float rayDistance = 4.5f; // Detection threshold

            // Include fairly broad ground-like layers, pieces included.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "piece_nonsolid");

            // RaycastAll returns hits in no guaranteed order, so every hit is checked and any
            // single ground hit counts as landed.
            RaycastHit[] hits = Physics.RaycastAll(rayOrigin, Vector3.down, rayDistance, mask, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (hit.collider == null) continue;
                
                // Skip ourselves — compare transform roots rather than transforms
                if (hit.collider.transform.root == mountTransform.root) continue;
                
                // Treat other characters as non-ground
                Character possibleCharacter = hit.collider.GetComponentInParent<Character>();
                // Other creatures below do not count as ground, so flying over them never forces a
                // landing.
                if (possibleCharacter != null) continue;

                // If we reach here, this hit looks like ground-ish object (static world / terrain / other physical surface)
                return false;
            }

            // Also returned when the ray hits nothing at all, such as over a gap deeper than the
            // detection range.
            return true; // no ground detected within rayDistance
        }

        /// <summary>
        /// Applies pitch and bank tilt to dragon model based on movement state.
        /// Called from ApplyControlls when player is flying.
        /// </summary>
        private static void ApplyTilt(Character character, bool isMovingForward, float deltaTime)
        {
            if (!BetterRidingPlugin.EnableTiltBanking.Value || character == null)
                return;

            // New state seeds LastPosition with the current position, so the fallback velocity on
            // the first frame is zero rather than a jump from the origin.
            int charId = character.GetInstanceID();
            
            // Get or create tilt state for this dragon instance
            if (!s_tiltStates.TryGetValue(charId, out DragonTiltState state))
            {
                state = new DragonTiltState
                {
                    LastPosition = character.transform.position
                };
                s_tiltStates[charId] = state;
            }

            Transform dragonTransform = character.transform;
            Vector3 cameraForward = GameCamera.instance?.transform.forward ?? Vector3.forward;

            // Calculate both pitch and roll targets
            float targetPitch = 0f;
            float targetRoll = 0f;
            
            // Get vertical velocity for pitch (nose up/down)
            float verticalVelocity = 0f;
            if (character.m_body != null)
            {
                verticalVelocity = character.m_body.velocity.y;
            }
            else
            {
                // Fallback: calculate from position change
                verticalVelocity = (dragonTransform.position.y - state.LastPosition.y) / Mathf.Max(deltaTime, 0.001f);
            }
            // Updated every frame, even when the rigidbody path is used, so switching to the
            // fallback never sees a stale position.
            state.LastPosition = dragonTransform.position;

            if (isMovingForward)
            {
                // Calculate pitch based on vertical velocity
                // Rising (moving up) -> nose up (negative pitch in Unity)
                // Falling (moving down) -> nose down (positive pitch in Unity)
                float pitchSensitivity = 2f; // Scale factor from vertical speed to angle
                // Example: climbing at 5 units/s gives -10 degrees, which is then clamped to the
                // configured PitchAngleMax.
                targetPitch = Mathf.Clamp(-verticalVelocity * pitchSensitivity, -BetterRidingPlugin.PitchAngleMax.Value, BetterRidingPlugin.PitchAngleMax.Value);

                // Calculate roll (bank) based on turning direction
                // Project camera forward onto a plane parallel to the ground (dragon's local XZ plane)
                Vector3 cameraFlat = cameraForward;
                cameraFlat.y = 0f;
                // If the camera looks straight up or down, the flattened vector is zero and stays
                // zero after Normalize, giving no bank.
                cameraFlat.Normalize();

                // Get dragon's forward direction projected onto XZ plane
                Vector3 dragonFlat = dragonTransform.forward;
                dragonFlat.y = 0f;
                dragonFlat.Normalize();

                // Cross product to determine turning direction (right hand rule)
                float turnCross = Vector3.Cross(dragonFlat, cameraFlat).y;
                
                // Normalize to -1 to 1 range
                float turnAmount = Mathf.Clamp(turnCross * 3f, -1f, 1f);

                // Map to bank angle, inverted for visual effect
                targetRoll = -turnAmount * BetterRidingPlugin.BankAngleMax.Value;
                
                // Set smooth times for rising/falling and banking
                float pitchSmoothTime = 1f / Mathf.Max(BetterRidingPlugin.PitchSpeed.Value, 0.1f);
                float bankSmoothTime = 1f / Mathf.Max(BetterRidingPlugin.BankSpeed.Value, 0.1f);
                
                // Smoothly interpolate towards target with separate speeds for pitch and roll
                state.CurrentPitch = Mathf.SmoothDamp(
                    state.CurrentPitch,
                    targetPitch,
                    ref state.PitchVelocity,
                    pitchSmoothTime
                );

                state.CurrentRoll = Mathf.SmoothDamp(
                    state.CurrentRoll,
                    targetRoll,
                    ref state.RollVelocity,
                    bankSmoothTime
                );
            }
            else
            {
                // Gradually return to neutral
                state.CurrentPitch = Mathf.SmoothDamp(
                    state.CurrentPitch,
                    0f,
                    ref state.PitchVelocity,
                    BetterRidingPlugin.TiltReturnSmoothTime.Value
                );

                state.CurrentRoll = Mathf.SmoothDamp(
                    state.CurrentRoll,
                    0f,
                    ref state.RollVelocity,
                    BetterRidingPlugin.TiltReturnSmoothTime.Value
                );
            }

            // Apply tilt to local rotation
            // Preserve the Y rotation (facing direction) while applying pitch and roll on top
            Vector3 currentEuler = dragonTransform.localEulerAngles;
            float preservedYaw = currentEuler.y;
            
            // This overwrites the whole local rotation every frame; anything else rotating this
            // transform is replaced here.
            dragonTransform.localRotation = Quaternion.Euler(
                state.CurrentPitch,
                preservedYaw,
                state.CurrentRoll
            );
        }

        /// <summary>
        /// Resets tilt state for a dragon when it is not flying.
        /// Removes tilt rotation from model so mount doesn't land tilted.
        /// </summary>
        private static void ResetTilt(Character character)
        {
            if (character == null)
                return;

            int charId = character.GetInstanceID();
            // Only dragons that have been tilted at least once are reset; untracked characters are
            // left untouched.
            if (s_tiltStates.TryGetValue(charId, out DragonTiltState state))
            {
                state.CurrentPitch = 0f;
                state.CurrentRoll = 0f;
                state.PitchVelocity = 0f;
                state.RollVelocity = 0f;

                // Reset model rotation to neutral (remove pitch/roll, keep yaw)
                Transform dragonTransform = character.transform;
                Vector3 currentEuler = dragonTransform.localEulerAngles;
                // Velocities are zeroed as well, so the next flight starts from rest instead of
                // resuming the old smoothing momentum.
                dragonTransform.localRotation = Quaternion.Euler(0f, currentEuler.y, 0f);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        public static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Check if riding a dragon mount
                if (!__instance.IsRiding()) return;
                Sadle s = __instance.m_doodadController as Sadle;
                if (s == null || !isDragon(s)) return;

                // Handle landing while flying (only when mount is close to the ground)
                if (s.m_monsterAI.m_character.m_flying)
                {
                    // Landing runs before the toggle check and returns early, so a toggle release
                    // on the same frame is ignored while near the ground. A flight that has not
                    // yet left the ground is a take-off and is not ended.
                    if (!IsInAir(s) && hasLeftGround)
                    {
                        // Mount has landed, stop flying and ensure animations are off
                        s.m_monsterAI.m_character.m_flying = false;
                        hasLeftGround = false;
                        if (s.m_monsterAI.m_character.m_body != null)
                        {
                            Vector3 velocity = s.m_monsterAI.m_character.m_body.velocity;
                            // Only vertical velocity is removed; horizontal speed carries over
                            // into ground movement.
                            velocity.y = 0.0f;
                            s.m_monsterAI.m_character.m_body.velocity = velocity;
                        }
                        Animator animator = s.m_monsterAI.m_character.GetComponentInChildren<Animator>();
                        if (animator)
                        {
                            animator.SetBool("IsAscending", false);
                            animator.SetBool("IsDescending", false);
                        }
                        return;
                    }
                }

                // Handle flight toggle
                bool toggleKeyDown = InputHelper.GetKeyDual(FlightControls.FlightToggleKey.Value, FlightControls.FlightToggleKeyController.Value);
                // Flight starts on key release, a pressed-then-released edge across frames, not on
                // key press.
                if (wasKeyPressed && !toggleKeyDown && !s.m_monsterAI.m_character.m_flying)
                {
                    s.m_monsterAI.m_character.m_flying = true;
                }
                wasKeyPressed = toggleKeyDown;
                hasLeftGround = s.m_monsterAI.m_character.m_flying && (hasLeftGround || IsInAir(s));
            }

            /// <summary>
            /// Shared by all players and mounts; only the local player's key state is meaningful
            /// here.
            /// </summary>
            private static bool wasKeyPressed;

            /// <summary>
            /// Set once the flying mount is seen off the ground; cleared when it is not flying.
            /// </summary>
            private static bool hasLeftGround;
        }
        [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
        public static class Player_StartDoodadControl_Patch
        {
            // Prevent dismounting while flying (when mount is in air)
            private static bool Prefix(Player __instance)
            {
                // Check if riding a dragon mount
                Sadle s = __instance.m_doodadController as Sadle;
                if (s != null && isDragon(s))
                {
                    // Allow dismount if mount has landed and is no longer flying
                    if (s.m_monsterAI.m_character.m_flying && IsInAir(s))
                    {
                        return false; // Block dismount while in the air
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
        public static class ApplyControl
        {
            private static void Postfix(Sadle __instance, ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool block)
            {
                if (!Player.m_localPlayer || !isDragon(__instance)) return;

                // Apply roll/banking tilt effect when flying and moving
                if (__instance.m_character != null && __instance.m_character.m_flying)
                {
                    // Check if player is moving forward (moveDir.z > 0.1 means moving forward)
                    bool isMovingForward = moveDir.z > 0.1f || run;
                    MountController.ApplyTilt(__instance.m_character, isMovingForward, Time.deltaTime);
                }
                else if (__instance.m_character != null)
                {
                    // Reset tilt state when not flying
                    MountController.ResetTilt(__instance.m_character);
                }

                float skillFactor = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
                Sadle.Speed speed = Sadle.Speed.NoChange;
                // Returning here leaves the game's own control result in place; the custom RPC is
                // only sent for block, strong forward input or run.
                if (!block && moveDir.z <= 0.5 && !run) return;

                Vector3 direction;
                if (__instance.m_character.m_flying)
                {
                    if (!BetterRidingPlugin.UseHotkeyToAscendDescend.Value)// No custom ascend/descend keys, use look direction pitch
                    {
                        direction = lookDir;
                    }
                    else // Use custom keys to ascend/descend
                    {
                        direction = lookDir;
                        // Vertical look is discarded so only the hotkeys change altitude; with no
                        // key held, flight stays level.
                        direction.y = 0.0f;
                        Animator animator = __instance.m_monsterAI.m_character.GetComponentInChildren<Animator>();

                        // Without an Animator, the hotkeys are ignored entirely and direction
                        // stays horizontal.
                        if (animator)
                        {
                            if (InputHelper.GetKeyDual(BetterRidingPlugin.KeyUp.Value, BetterRidingPlugin.KeyUpController.Value))
                            {
                                direction.y = 1f;
                                animator.SetBool("IsAscending", true);
                                animator.SetBool("IsDescending", false);
                            }
                            else if (InputHelper.GetKeyDual(BetterRidingPlugin.KeyDown.Value, BetterRidingPlugin.KeyDownController.Value))
                            {
                                direction.y = -1f;
                                animator.SetBool("IsAscending", false);
                                animator.SetBool("IsDescending", true);
                            }
                            else
                            {
                                animator.SetBool("IsAscending", false);
                                animator.SetBool("IsDescending", false);
                            }
                        }
                    }
                }
                else
                {
                    // Forcibly set drake to not look up when not flying
                    direction = lookDir;
                    direction.y = 0.0f;
                }
                // A straight-down look with flattened y gives a zero vector, and Normalize leaves
                // it zero.
                direction.Normalize();
                if (run)
                    speed = Sadle.Speed.Run;
                else if (moveDir.z > 0.5)
                    speed = Sadle.Speed.Walk;
                else if (moveDir.z < -0.5)
                    speed = Sadle.Speed.Stop;
                else if (block)
                    speed = Sadle.Speed.Turn;
                // Sends the speed as an int because the RPC carries it as a plain value rather
                // than as the enum.
                __instance.m_nview.InvokeRPC("Controls", direction, (int)speed, skillFactor);
            }

        }

        [HarmonyPatch(typeof(Character), "OnDestroy")]
        public static class Character_OnDestroy_Patch
        {
            // Cleanup tilt state when character is destroyed to prevent memory leaks
            private static void Prefix(Character __instance)
            {
                if (__instance != null)
                {
                    int charId = __instance.GetInstanceID();
                    s_tiltStates.Remove(charId);
                }
            }
        }
    }
}
