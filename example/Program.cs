// Plays the mod loader's and the game's part, and no more: loads the plugin as BepInEx does, builds a
// small scene (a player riding a configured dragon, a bonded pet nearby) and runs frames with a few
// key presses, printing what the HUD and the log show. Exits 1 if the engine caught an error.
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BetterRiding;
using StandIns;
using UnityEngine;

string configDir = Path.Combine(Path.GetTempPath(), "betterriding-example", "config");
if (Directory.Exists(configDir)) Directory.Delete(configDir, true);
Directory.CreateDirectory(configDir);
Paths.ConfigPath = configDir;

GameWorld.Start();
new GameObject("BepInEx_Manager").AddComponent<BetterRidingPlugin>();
System.Console.WriteLine("Config written: " + File.Exists(Path.Combine(configDir, "Selririo.BetterRiding.cfg")));

GameWorld.SpawnGround(Vector3.zero);
Player player = GameWorld.SpawnPlayer(new Vector3(0f, 0f, 0f), playerID: 42, name: "Astrid");
Humanoid dragon = GameWorld.SpawnCreature("Dragon_Frost_4", new Vector3(2f, 0f, 0f), true, true,
    "ATK_stompmoder_selririo", "ATK_Ice_Spit_MD_Elder_Selririo", "ATK_iceball_attack_Selririo2");
Humanoid pet = GameWorld.SpawnCreature("Dragon_Fire_2", new Vector3(40f, 0f, 0f));
Engine.Frames(3);

// Bond the pet by interacting with it, then mount the dragon through its saddle.
pet.GetComponent<Tameable>().Interact(player, false, false);
dragon.GetComponentInChildren<Sadle>().Interact(player, false, false);
Engine.Frame();
System.Console.WriteLine("Riding: " + player.IsRiding());

void Press(KeyCode key, int frames = 2)
{
    Engine.Press(key);
    Engine.Frame();
    Engine.Release(key);
    Engine.Frames(frames);
}

Press(KeyCode.Mouse0);
System.Console.WriteLine("Dragon attack: " + dragon.m_currentAttack?.m_weapon?.m_shared.m_name);
Press(KeyCode.R);
System.Console.WriteLine("Auto-run: " + BetterRiding.Behaviour.FlightControls.AutoRun);
dragon.transform.position = new Vector3(2f, 30f, 0f);
Press(KeyCode.F);
System.Console.WriteLine("Flying: " + dragon.m_flying);
Engine.Frames(70);
Press(KeyCode.Z);
System.Console.WriteLine("Aim active: " + BetterRiding.Behaviour.Aim.AimSystem.Active);
Hud.instance.UpdateMount(player, 0f);
System.Console.WriteLine("Mount HUD: " + Hud.instance.m_mountNameText.text);
System.Console.WriteLine("Pet hover: " + pet.GetComponent<Tameable>().GetHoverText().Replace("\n", " | "));

System.Console.WriteLine("HUD messages:");
foreach (string message in MessageHud.instance.m_messages) System.Console.WriteLine("  " + message);
System.Console.WriteLine("Engine errors: " + Engine.Errors.Count);
foreach (Exception error in Engine.Errors) System.Console.WriteLine("  " + error);
return Engine.Errors.Count == 0 ? 0 : 1;
