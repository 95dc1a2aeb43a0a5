using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

[Collection("Game")]
public class StartTests
{
    // A1: loaded as the loader loads it, the plugin writes every section, applies every patch and runs its Update.
    [Fact]
    public void A1_LoadWritesConfigAppliesPatchesAndRunsFrames()
    {
        Host.NewWorld();
        string cfg = File.ReadAllText(Host.ConfigFile);
        foreach (string section in new[] { "General", "Camera", "10 - Tames", "10 - Pet Bonding", "Dragon Flight HUD", "5 - Mount Controls",
                     "6 - Mount Stamina", "7 - Mount Attacks", "8 - Flight Visuals", "09 - Aiming" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("Follow Distance = 5", cfg);
        Assert.Contains("Distance creatures maintain when following [Synced with Server]", cfg);
        Assert.Contains("Loaded AssetBundle: lorlevexsbetterriding", string.Join("\n", ManualLogSource.Lines));

        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("Selririo.BetterRiding")).ToList();
        Assert.Contains(patched, m => m.DeclaringType == typeof(Tameable) && m.Name == "Awake");
        Assert.Contains(patched, m => m.DeclaringType == typeof(InventoryGui) && m.Name == "OnDropOutside");
        Assert.True(patched.Count >= 30, "patched methods: " + patched.Count);

        // A patched game call: Tameable.Awake now gives every tameable 30 minutes of fed time.
        Humanoid pet = GameWorld.SpawnCreature("Dragon_Fire_2", new Vector3(5f, 0f, 0f));
        Assert.Equal(1800f, pet.GetComponent<Tameable>().m_fedDuration);

        // The plugin's Update drives FlightControls: R toggles auto-run while riding.
        Player player = GameWorld.SpawnPlayer(Vector3.zero);
        player.StartDoodadControl(pet.GetComponentInChildren<Sadle>());
        BetterRiding.Behaviour.FlightControls.AutoRun = false;
        Host.Tap(KeyCode.R);
        Assert.True(BetterRiding.Behaviour.FlightControls.AutoRun);
        Assert.Empty(Engine.Errors);
    }
}
