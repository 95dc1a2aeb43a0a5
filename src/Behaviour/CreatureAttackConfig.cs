/*
 * Pairs a creature prefab name with key-to-string maps for ground and air attacks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterRiding.Behaviour
{
    public class CreatureAttackConfig
    {
        public string CreaturePrefabName = "";

        /// <summary>
        /// Each map holds at most one string per key.
        /// </summary>
        public Dictionary<KeyCode, string> GroundAttacks = new Dictionary<KeyCode, string>();
        public Dictionary<KeyCode, string> AirAttacks = new Dictionary<KeyCode, string>();
    }
}
