/*
 * Keeps an in-memory table from creature prefab name to aim settings, each entry holding the
 * allowed aim modes and an optional crosshair VFX prefab name. Initialize clears the table and
 * fills it through RegisterCreature. The lookup methods then read it by exact key. Until
 * Initialize runs, the table is empty, so lookups return null and mode checks fall back to FreeAim
 * only.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterRiding.Behaviour.Aim
{
    /// <summary>
    /// Creature-specific aim settings stored in memory.
    /// Maps monster prefab names to their custom aim configurations.
    /// </summary>
    public class CreatureAimSettings
    {
        /// <summary>
        /// The monster prefab name identifier
        /// </summary>
        public string CreaturePrefabName { get; set; } = "";

        /// <summary>
        /// Allowed aim modes for this creature
        /// </summary>
        public List<Mode> AllowedModes { get; set; } = new List<Mode> { Mode.FreeAim };

        /// <summary>
        /// Custom crosshair VFX prefab name (optional)
        /// </summary>
        public string CustomCrosshairVFX { get; set; }

        /// <summary>
        /// The name is stored as given. AllowedModes keeps its FreeAim-only default, and
        /// CustomCrosshairVFX stays null until an object initializer or caller sets it.
        /// </summary>
        public CreatureAimSettings(string creaturePrefabName)
        {
            CreaturePrefabName = creaturePrefabName;
        }

        /// <summary>
        /// Checks if a mode is allowed for this creature
        /// </summary>
        public bool IsModeAllowed(Mode mode)
        {
            // Uses a linear List.Contains, so a mode listed twice still counts once and an empty
            // list allows no mode at all.
            return AllowedModes.Contains(mode);
        }
    }

    /// <summary>
    /// Static manager for creature-specific aim settings
    /// </summary>
    public static class AimSettings
    {
        /// <summary>
        /// Uses the default ordinal, case-sensitive string comparer, so "Dragon_Thor_1" and
        /// "dragon_thor_1" would be separate keys. A null name throws in every lookup.
        /// </summary>
        private static readonly Dictionary<string, CreatureAimSettings> _settings = new Dictionary<string, CreatureAimSettings>();

        /// <summary>
        /// Initialize default creature settings
        /// </summary>
        public static void Initialize()
        {
            // Clearing first means a repeated call drops any entries registered since the last
            // call and rebuilds only the list below.
            _settings.Clear();
            // Keys are prefab names without the "(Clone)" suffix, which matches the name AimSystem
            // caches when an aim session starts.
            RegisterCreature("Dragon_Mountain_2", crosshairVFX: "vfx_Crosshair_Ice_Selririo");
            RegisterCreature("Dragon_Mountain_3", crosshairVFX: "vfx_Crosshair_Ice_Selririo");
            RegisterCreature("Dragon_Mountain_4", crosshairVFX: "vfx_Crosshair_Ice_Selririo");
            RegisterCreature("Dragon_Mountain_5_MiniElder", crosshairVFX: "vfx_Crosshair_Ice_Selririo");
            RegisterCreature("DModer_Selririo2", crosshairVFX: "vfx_Crosshair_Ice_Selririo");
            RegisterCreature("DModer_Selririo3", crosshairVFX: "vfx_Crosshair_Ice_Selririo");
            RegisterCreature("DModer_Selririo4_Elder", crosshairVFX: "vfx_Crosshair_Ice_Selririo");

            RegisterCreature("Dragon_Ashlands_2", crosshairVFX: "vfx_Burning");
            RegisterCreature("Dragon_Ashlands_3", crosshairVFX: "vfx_Burning");
            RegisterCreature("Dragon_Ashlands_4", crosshairVFX: "vfx_Burning");
            RegisterCreature("Dragon_Ashlands_5_MiniElder", crosshairVFX: "vfx_Burning");
            RegisterCreature("dragon_selririo2_fire", crosshairVFX: "vfx_Burning");
            RegisterCreature("dragon_selririo3_fire", crosshairVFX: "vfx_Burning");
            RegisterCreature("dragon_selririo4_fire_Elder", crosshairVFX: "vfx_Burning");

            RegisterCreature("Dragon_Plains_2", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("Dragon_Plains_3", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("Dragon_Plains_4", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("Dragon_Plains_5_MiniElder", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("Dragon_Horntail_Selririo2", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("Dragon_Horntail_Selririo3", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("Dragon_Horntail_Selririo4_Elder", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");

            RegisterCreature("Dragon_Thor_1", crosshairVFX: "vfx_Crosshair_Electric_Selririo");
            RegisterCreature("Dragon_Thor_2", crosshairVFX: "vfx_Crosshair_Electric_Selririo");
            RegisterCreature("Dragon_Thor_3", crosshairVFX: "vfx_Crosshair_Electric_Selririo");
            RegisterCreature("Dragon_Thor_4", crosshairVFX: "vfx_Crosshair_Electric_Selririo");
            RegisterCreature("Dragon_Thor_5_MiniElder", crosshairVFX: "vfx_Crosshair_Electric_Selririo");
            
            RegisterCreature("Dragon_Poison_2", crosshairVFX: "vfx_Crosshair_Darksmokegreen_Selririo");
            RegisterCreature("Dragon_Poison_3", crosshairVFX: "vfx_Crosshair_Darksmokegreen_Selririo");
            RegisterCreature("Dragon_Poison_4", crosshairVFX: "vfx_Crosshair_Darksmokegreen_Selririo");
            RegisterCreature("Dragon_Poison_5_MiniElder", crosshairVFX: "vfx_Crosshair_Darksmokegreen_Selririo");
            RegisterCreature("dragon_selririo2_blue", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("dragon_selririo3_blue", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
            RegisterCreature("dragon_selririo4_blue_Elder", crosshairVFX: "vfx_Crosshair_Darksmoke_Selririo");
        }

        /// <summary>
        /// Registers aim settings for a creature
        /// </summary>
        public static void RegisterCreature(string creaturePrefabName, string crosshairVFX = null)
        {
            // Both properties are set per entry here, so every creature registered this way allows
            // FreeAim only.
            var settings = new CreatureAimSettings(creaturePrefabName)
            {
                AllowedModes = new List<Mode> { Mode.FreeAim },
                CustomCrosshairVFX = crosshairVFX
            };

            // Assigning through the indexer replaces any earlier entry with the same name, so the
            // last registration wins instead of throwing as Add would.
            _settings[creaturePrefabName] = settings;
        }

        /// <summary>
        /// Gets aim settings for a creature, or null if not found
        /// </summary>
        public static CreatureAimSettings GetSettings(string creaturePrefabName)
        {
            // Returns null for any name that was never registered, including every name before
            // Initialize runs.
            return _settings.TryGetValue(creaturePrefabName, out var settings) ? settings : null;
        }

        /// <summary>
        /// Checks if a creature has custom settings
        /// </summary>
        public static bool HasCustomSettings(string creaturePrefabName)
        {
            return _settings.ContainsKey(creaturePrefabName);
        }

        /// <summary>
        /// Gets the crosshair VFX for a creature
        /// </summary>
        public static string GetCrosshairVFX(string creaturePrefabName)
        {
            var settings = GetSettings(creaturePrefabName);
            // Returns null both for an unregistered creature and for one registered without a
            // crosshair VFX, so callers cannot tell the two cases apart here.
            return settings?.CustomCrosshairVFX;
        }

        /// <summary>
        /// Checks if a mode is allowed for a creature
        /// </summary>
        public static bool IsModeAllowed(string creaturePrefabName, Mode mode)
        {
            var settings = GetSettings(creaturePrefabName);
            if (settings == null)
            {
                // Default: allow FreeAim only
                return mode == Mode.FreeAim;
            }

            return settings.IsModeAllowed(mode);
        }

        /// <summary>
        /// Gets allowed modes for a creature
        /// </summary>
        public static List<Mode> GetAllowedModes(string creaturePrefabName)
        {
            var settings = GetSettings(creaturePrefabName);
            if (settings == null)
            {
                // Builds a fresh list on each call, so callers may modify it freely.
                return new List<Mode> { Mode.FreeAim };
            }

            // Returns a copy of the stored list, so changing the result leaves the registered
            // settings untouched.
            return new List<Mode>(settings.AllowedModes);
        }
    }
}
