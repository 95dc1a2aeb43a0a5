using System.IO;
using BepInEx;
using BetterRiding;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

// Every test shares the one loaded plugin, its patches and the engine's statics: one collection, no parallel runs.
[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection
{
}

// Plays the loader: loads the plugin once, as BepInEx does (a kept manager object with the plugin
// added, so Awake runs), and gives each test a fresh scene with the game's singletons.
public static class Host
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "betterriding-tests-" + System.Environment.ProcessId);
    public static string ConfigFile => Path.Combine(ConfigDir, "Selririo.BetterRiding.cfg");
    public static BetterRidingPlugin Plugin { get; private set; }

    public static void NewWorld()
    {
        if (Plugin == null)
        {
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
            GameObject manager = new("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<BetterRidingPlugin>();
        }
        Engine.Reset();
        GameWorld.Start();
        GameWorld.SpawnGround(Vector3.zero);
    }

    // Presses a key for one frame, releases it and runs one more frame.
    public static void Tap(KeyCode key)
    {
        Engine.Press(key);
        Engine.Frame();
        Engine.Release(key);
        Engine.Frame();
    }
}
