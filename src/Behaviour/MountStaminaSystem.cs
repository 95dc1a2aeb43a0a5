using HarmonyLib;
using UnityEngine;

namespace BetterRiding.Behaviour
{
    [HarmonyPatch(typeof(Sadle))]
    public static class SaddleStaminaPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(Sadle __instance)
        {
            if (__instance == null) return;

            Character character = __instance.GetCharacter();
            if (character == null) return;

            // Prevent duplicate attachment
            MountStaminaSystem existing = __instance.GetComponent<MountStaminaSystem>();
            if (existing != null)
                return;

            __instance.gameObject.AddComponent<MountStaminaSystem>();
        }
    }

    [HarmonyPatch(typeof(Character))]
    public static class CharacterStaminaPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("Jump")]
        private static bool JumpPrefix(Character __instance)
        {
            if (__instance == null) return true;

            // Finds the saddle among the character's children; mounts without a saddle or stamina
            // component jump unrestricted.
            Sadle saddle = __instance.GetComponentInChildren<Sadle>();
            if (saddle == null) return true;

            MountStaminaSystem stamSys = saddle.GetComponent<MountStaminaSystem>();
            if (stamSys == null) return true;

            if (__instance is Humanoid monster && MountAttackController.IsConfiguredDragon(monster))
            {
                // Returning false skips the game's jump, so a dragon without enough stamina does
                // not jump at all. The game jumps from the ground only, so only then is it paid.
                if (!stamSys.CanJump())
                    return false;
                if (__instance.IsOnGround())
                    stamSys.OnJumpStart();
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid))]
    public static class HumanoidStaminaPatch
    {
        [HarmonyPatch("StartAttack")]
        [HarmonyPrefix]
        private static bool StartAttackPrefix(Humanoid __instance)
        {
            if (__instance == null) return true;
            return MountStaminaSystem.HandleMountedAttack(__instance);
        }

        // The cost and the cooldown are taken only once the game has started the attack.
        [HarmonyPatch("StartAttack")]
        [HarmonyPostfix]
        private static void StartAttackPostfix(Humanoid __instance, bool __result)
        {
            if (__instance != null && __result)
                MountStaminaSystem.HandleMountedAttack(__instance, true);
        }
    }

    /// <summary>
    /// Component attached to mounts (Sadle) to manage stamina consumption for mount-specific abilities.
    /// This controls attack and jump stamina costs.
    /// </summary>
    public class MountStaminaSystem : MonoBehaviour
    {
        private Sadle m_saddle;
        private ZNetView m_nview;

        private void Awake()
        {
            m_saddle = GetComponent<Sadle>();
            if (m_saddle != null)
            {
                Character character = m_saddle.GetCharacter();
                m_nview = character?.GetComponent<ZNetView>();
            }
        }

        /// <summary>
        /// Consumes stamina from the mount. Directly modifies the mount's stamina value.
        /// </summary>
        private void UseStamina(float amount)
        {
            // Only the network owner writes the stamina value; on other clients the action is
            // allowed but no cost is paid.
            if (!m_saddle || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
                    return;

            float currentStamina = m_saddle.GetStamina();
            // With too little stamina nothing is deducted; callers check CanAttack or CanJump
            // first, so this is a second guard.
            if (currentStamina < amount)
                return; // Not enough stamina, don't allow the action

            // Only modify stamina if we're the owner
            // The networked stamina value syncs to all clients automatically
            float newStamina = Mathf.Max(0f, currentStamina - amount);
            ZDO zdo = m_nview.GetZDO();
            if (zdo != null)
            {
                zdo.Set(ZDOVars.s_stamina, newStamina);
            }
        }

        /// <summary>
        /// Checks if the mount has enough stamina to attack.
        /// </summary>
        public bool CanAttack()
        {
            if (!BetterRidingPlugin.EnableAttackStaminaDrain.Value)
                return true; // Feature disabled, always allow attack

            if (!m_saddle || !m_nview || !m_nview.IsValid())
                    return false;

            float currentStamina = m_saddle.GetStamina();
            return currentStamina >= BetterRidingPlugin.AttackStaminaCost.Value;
        }

        /// <summary>
        /// Checks if the mount has enough stamina to jump/fly upward.
        /// </summary>
        public bool CanJump()
        {
            if (!BetterRidingPlugin.EnableJumpStaminaDrain.Value)
                return true; // Feature disabled, always allow jump

            // Unlike CanAttack, this does not require a valid network view, only a saddle.
            float currentStamina = m_saddle ? m_saddle.GetStamina() : 0.0f;
            return currentStamina >= BetterRidingPlugin.JumpStaminaCost.Value;
        }

        /// <summary>
        /// Called when the mount performs an attack.
        /// </summary>
        public void OnAttackStart()
        {
            if (!BetterRidingPlugin.EnableAttackStaminaDrain.Value)
                return;

            UseStamina(BetterRidingPlugin.AttackStaminaCost.Value);
        }

        /// <summary>
        /// Called when the mount jumps or ascends.
        /// </summary>
        public void OnJumpStart()
        {
            if (!BetterRidingPlugin.EnableJumpStaminaDrain.Value)
                return;

            UseStamina(BetterRidingPlugin.JumpStaminaCost.Value);
        }

        private void Update()
        {
            // Track whether stamina has dropped below the attack cost
            if (m_saddle == null)
                return;

            Character creature = m_saddle.GetCharacter();
            if (creature is Humanoid monster && MountAttackController.IsConfiguredDragon(monster))
            {
                float currentStamina = m_saddle.GetStamina();
                // This Update loop only tracks the stamina state for external queries.
                if (currentStamina < BetterRidingPlugin.AttackStaminaCost.Value)
                {
                    // This flag is set but never cleared here, and it is shared by every mount.
                    BetterRidingPlugin.m_wasStaminaDrained = true;
                }
            }
        }

        /// <summary>
        /// Main entry point from patches: checks the attack, and pays for it once it has started.
        /// </summary>
        public static bool HandleMountedAttack(Humanoid instance, bool attackStarted = false)
        {
            if (instance == null) return true;

            // Configured dragons pay stamina; all other humanoids with a saddle use a single
            // cooldown shared across every mount.
            bool isConfiguredMount = MountAttackController.IsConfiguredDragon(instance);

            if (isConfiguredMount)
            {
                // For configured mounts: if disable-all-attacks is active, block here
                if (BetterRidingPlugin.DisableAllDragonAttacks.Value)
                {
                    return false;
                }

                Sadle saddle = instance.GetComponentInChildren<Sadle>();
                if (saddle == null)
                {
                    return true; // Not mounted, allow attack
                }

                // Check if this mount has the stamina system
                MountStaminaSystem staminaSystem = saddle.GetComponent<MountStaminaSystem>();
                if (staminaSystem == null)
                    return true; // No stamina system, allow attack

                if (!staminaSystem.CanAttack())
                {
                    // Not enough stamina - prevent attack
                    return false;
                }

                // Consume stamina for the attack
                if (attackStarted)
                    staminaSystem.OnAttackStart();
                return true;
            }
            else
            {
                // For non-configured mounts: apply mount attack cooldown if set
                Sadle saddle = instance.GetComponentInChildren<Sadle>();
                if (saddle != null)
                {
                    float cooldown = Mathf.Max(0f, BetterRidingPlugin.AttackCooldown.Value);
                    // Example: with a 2 s cooldown, an attack at 10.0 s blocks all mounted attacks
                    // until 12.0 s.
                    if (cooldown > 0f && Time.time - BetterRidingPlugin.s_lastAttackTime < cooldown)
                    {
                        return false;
                    }
                    // The timestamp is updated only when the attack has started, so blocked
                    // or refused attempts do not extend the cooldown.
                    if (attackStarted)
                        BetterRidingPlugin.s_lastAttackTime = Time.time;
                }
                return true;
            }
        }
    }
}
