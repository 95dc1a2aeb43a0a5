/*
 * Checks mounted combat by tapping keys while the local player rides a new creature: which of the
 * mount's default items each button fires on the ground and in the air, what the config switches
 * refuse, what jumping and attacking take from the mount's stamina, the attack cooldown and the
 * passive and aggressive chords. xUnit makes a new instance for each test, so the constructor
 * gives every test a new world. Set records the first value of each config entry it changes and
 * Dispose writes those values back. Ride keeps the mount in _mount, which Fire and Stamina act on,
 * so Ride must come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterRiding.Behaviour;
using BepInEx.Configuration;
using HarmonyLib;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

// Mounted combat, stamina and passive mode (C1-C7); each test's config changes are undone in Dispose.
[Collection("Game")]
public class CombatTests : IDisposable
{
    /// <summary>
    /// Only the value before a test's first change is kept, since TryAdd ignores later Sets of the
    /// same entry.
    /// </summary>
    private readonly Dictionary<ConfigEntryBase, object> _saved = new();
    private Humanoid _mount;

    public CombatTests() => Host.NewWorld();

    private void Set(string section, string key, object value)
    {
        ConfigEntryBase entry = Host.Plugin.Config[section, key];
        _saved.TryAdd(entry, entry.BoxedValue);
        entry.BoxedValue = value;
    }

    public void Dispose()
    {
        foreach (var (entry, value) in _saved) entry.BoxedValue = value;
    }

    // A fresh world with the local player riding a new saddled creature carrying those default items.
    private Player Ride(string prefab, float height, params string[] items)
    {
        _mount = GameWorld.SpawnCreature(prefab, new Vector3(0f, height, 0f), true, true, items);
        Player player = GameWorld.SpawnPlayer(Vector3.zero);
        player.StartDoodadControl(_mount.GetComponentInChildren<Sadle>());
        return player;
    }

    // Taps the key, lets any attack it started run out, and names the item whose attack started (or null).
    private string Fire(KeyCode key)
    {
        // Cleared first, so a null after the tap means this tap started nothing rather than an
        // earlier attack still being reported.
        _mount.m_currentAttack = null;
        Host.Tap(key);
        string fired = _mount.m_currentAttack?.m_weapon.m_shared.m_name;
        // Lets the attack run out; C5 shows a tap during a running attack is refused, which would
        // make the next Fire read null.
        Engine.Frames(40);
        return fired;
    }

    private float Stamina
    {
        // Reads through the saddle but writes the mount's ZDO directly; C5 reads back each value
        // written here.
        get => _mount.GetComponentInChildren<Sadle>().GetStamina();
        set => _mount.m_nview.GetZDO().Set(ZDOVars.s_stamina, value);
    }

    private static bool SetControlsAttacks(Player player)
    {
        // Feeds attack input to the rider directly, bypassing the keys, and reports whether that
        // put the rider in an attack.
        player.SetControls(Vector3.zero, true, true, true, true, false, false, false, false, false, false);
        return player.InAttack();
    }

    [Fact]
    public void C1_ConfiguredDragonFiresItsGroundAndAirTables()
    {
        // Stamina is kept out of this test so only the attack tables decide what fires.
        Set("6 - Mount Stamina", "Attacking Drains Stamina", false);
        // Until m_flying is set below, the ground table is used even though the mount starts 30 m
        // up.
        Ride("Dragon_Frost_4", 30f, "ATK_stompmoder_selririo", "ATK_Ice_Spit_MD_Elder_Selririo");
        Assert.Equal("ATK_stompmoder_selririo", Fire(KeyCode.Mouse0));
        Assert.Null(Fire(KeyCode.Q));
        var log = new StringWriter();
        TextWriter console = System.Console.Out;
        // The missing-prefab message goes to the console, so it is captured here and the real
        // output restored in finally.
        System.Console.SetOut(log);
        try { Assert.Null(Fire(KeyCode.Mouse2)); }
        finally { System.Console.SetOut(console); }
        // Mouse2's ground entry names an attack prefab that is not among the mount's default
        // items, so nothing fires and only this message appears.
        Assert.Contains("Attack prefab 'ATK_iceball_attack_Selririo2' was not found in defaultItems on 'Dragon_Frost_4(Clone)'", log.ToString());
        _mount.m_flying = true;
        Assert.Equal("ATK_Ice_Spit_MD_Elder_Selririo", Fire(KeyCode.Mouse0));
        Assert.Null(Fire(KeyCode.V));
        // Each switch alone refuses the rider's attack and is turned back off before the next is
        // tried.
        foreach (string option in new[] { "Disable Dragon Mount Attacks", "Disable All Dragon Attacks" })
        {
            Set("7 - Mount Attacks", option, true);
            Assert.Null(Fire(KeyCode.Mouse0));
            Set("7 - Mount Attacks", option, false);
        }
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void C2_OtherMountFiresDefaultItemsByButton()
    {
        Ride("Lox", 0f, "lox_bite", "lox_stomp", "lox_third");
        // With no attack table the default items map to buttons in order: first on Mouse0, second
        // on Mouse2, third on V.
        Assert.Equal("lox_bite", Fire(KeyCode.Mouse0));
        Assert.Equal("lox_stomp", Fire(KeyCode.Mouse2));
        Assert.Equal("lox_third", Fire(KeyCode.V));
        // In the air only the first item, on Mouse0, still fires.
        _mount.m_flying = true;
        Assert.Null(Fire(KeyCode.Mouse2));
        Assert.Null(Fire(KeyCode.V));
        Assert.Equal("lox_bite", Fire(KeyCode.Mouse0));
        Set("7 - Mount Attacks", "Disable Vanilla Mount Attacks", true);
        Assert.Null(Fire(KeyCode.Mouse0));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void C3_RiderOwnAttacksClearedWhileRiding()
    {
        Player player = Ride("Lox", 0f, "lox_bite");
        // A sword in the rider's hand does not make the rider swing: Mouse0 goes to the mount.
        player.m_rightItem = GameWorld.MakeItem("SwordBronze").m_itemData;
        Assert.Equal("lox_bite", Fire(KeyCode.Mouse0));
        Assert.False(player.InAttack());
        Assert.False(SetControlsAttacks(player));
        player.StopDoodadControl();
        Assert.True(SetControlsAttacks(player));
    }

    [Fact]
    public void C4_NoMountAttackWhileAMenuIsOpen()
    {
        Player player = Ride("Lox", 0f, "lox_bite");
        // Each blocker is set alone and cleared before the next, so every one is checked on its
        // own; once all are clear the attack works.
        foreach (Action<bool> open in new Action<bool>[]
                 {
                     o => player.m_inCutscene = o, o => Console.instance.m_open = o, o => InventoryGui.instance.m_open = o,
                     o => Minimap.instance.m_open = o, o => StoreGui.instance.m_open = o, o => TextInput.instance.m_open = o,
                     o => Menu.instance.m_open = o, o => Chat.instance.m_focus = o,
                 })
        {
            open(true);
            Assert.Null(Fire(KeyCode.Mouse0));
            open(false);
        }
        Assert.Equal("lox_bite", Fire(KeyCode.Mouse0));
    }

    [Fact]
    public void C5_DragonJumpAndAttackPayStamina()
    {
        Set("6 - Mount Stamina", "Jumping Drains Stamina", true);
        Set("6 - Mount Stamina", "Jump Stamina Cost", 30f);
        Set("6 - Mount Stamina", "Attack Stamina Cost", 40f);
        Ride("Dragon_Frost_4", 0f, "ATK_stompmoder_selririo");
        Assert.Single(_mount.GetComponentInChildren<Sadle>().GetComponents<MountStaminaSystem>());
        Assert.Equal(100f, Stamina);
        // A jump from 100 sets the upward speed to m_jumpForce and leaves 100 - 30 = 70.
        Host.Tap(KeyCode.Space);
        Assert.Equal(_mount.m_jumpForce, _mount.m_body.velocity.y);
        Assert.Equal(70f, Stamina);
        _mount.m_body.velocity = Vector3.zero;
        // 20 is below the 30 a jump costs, so no jump happens and nothing is taken.
        Stamina = 20f;
        Host.Tap(KeyCode.Space);
        Assert.Equal(0f, _mount.m_body.velocity.y);
        Assert.Equal(20f, Stamina);
        Stamina = 100f;
        _mount.transform.position = new Vector3(0f, 20f, 0f); // airborne: the game makes no jump, nothing is paid
        Host.Tap(KeyCode.Space);
        Assert.Equal(100f, Stamina);
        _mount.transform.position = Vector3.zero;
        Stamina = 20f;
        // With the drain off the same 20 is enough to jump, and stays 20.
        Set("6 - Mount Stamina", "Jumping Drains Stamina", false);
        Host.Tap(KeyCode.Space);
        Assert.Equal(_mount.m_jumpForce, _mount.m_body.velocity.y);
        Assert.Equal(20f, Stamina);

        Stamina = 100f;
        // The first tap pays 40, leaving 60; the two refused attempts below take nothing.
        Host.Tap(KeyCode.Mouse0);
        Host.Tap(KeyCode.Mouse0); // while the first attack runs: no attack, nothing paid
        Assert.False(_mount.StartAttack(null, false)); // the game refuses it: nothing paid
        Assert.Equal(60f, Stamina);
        Engine.Frames(40);
        // Once the first attack has run out another costs 40 more, 60 - 40 = 20, and with 20 left
        // the next is refused.
        Assert.Equal("ATK_stompmoder_selririo", Fire(KeyCode.Mouse0));
        Assert.Equal(20f, Stamina);
        Assert.Null(Fire(KeyCode.Mouse0));
        Set("6 - Mount Stamina", "Attacking Drains Stamina", false);
        Assert.Equal("ATK_stompmoder_selririo", Fire(KeyCode.Mouse0));
        Assert.Equal(20f, Stamina);
        Assert.Empty(Engine.Errors);
    }

    // Only the owner pays; stamina under the attack cost sets the drained flag; the AI's own StartAttack is
    // refused by "Disable All Dragon Attacks" only.
    [Fact]
    public void C5_StaminaOwnerDrainedFlagAndKillSwitch()
    {
        Set("6 - Mount Stamina", "Jumping Drains Stamina", true);
        Set("6 - Mount Stamina", "Jump Stamina Cost", 30f);
        Set("6 - Mount Stamina", "Attack Stamina Cost", 40f);
        Ride("Dragon_Frost_4", 0f, "ATK_stompmoder_selririo");
        // Traverse.Create<BetterRidingPlugin>() reaches the plugin's private static field, so the
        // flag is set and read without a plugin instance.
        var drained = Traverse.Create<BetterRidingPlugin>().Field<bool>("m_wasStaminaDrained");
        drained.Value = false;
        Engine.Frame();
        Assert.False(drained.Value);
        // Another peer id now owns the mount's ZDO: jump and attack still happen but take no
        // stamina, so 100 stays 100.
        _mount.m_nview.GetZDO().SetOwner(99L);
        Host.Tap(KeyCode.Space);
        Assert.Equal(_mount.m_jumpForce, _mount.m_body.velocity.y);
        Assert.Equal("ATK_stompmoder_selririo", Fire(KeyCode.Mouse0));
        Assert.Equal(100f, Stamina);
        // 39 is under the 40 an attack costs, so the next frame sets the drained flag, even with
        // the ZDO owned elsewhere.
        Stamina = 39f;
        Engine.Frame();
        Assert.True(drained.Value);

        Stamina = 100f;
        // The mount holds its own attack item, so the calls below are the creature's own
        // StartAttack, not a rider's button.
        _mount.m_rightItem = _mount.m_defaultItems[0].GetComponent<ItemDrop>().m_itemData;
        Set("7 - Mount Attacks", "Disable Dragon Mount Attacks", true);
        Assert.True(_mount.StartAttack(null, false));
        Engine.Frames(40);
        Set("7 - Mount Attacks", "Disable All Dragon Attacks", true);
        Assert.False(_mount.StartAttack(null, false));
        Assert.False(_mount.InAttack());
    }

    [Fact]
    public void C6_CooldownRefusesAttacksOnOtherMounts()
    {
        Set("6 - Mount Stamina", "Attack Cooldown", 2f);
        Ride("Lox", 0f, "lox_bite");
        Engine.Frames(130);
        // Counting the 40 frames inside each Fire, the refused tap comes 60 frames after this
        // attack and the accepted one 140 frames after it, on either side of the 2 s cooldown.
        Assert.Equal("lox_bite", Fire(KeyCode.Mouse0));
        Engine.Frames(20);
        Assert.Null(Fire(KeyCode.Mouse0));
        Engine.Frames(40);
        Assert.Equal("lox_bite", Fire(KeyCode.Mouse0));
    }

    [Fact]
    public void C7_PassiveAndAggressiveChords()
    {
        Set("10 - Tames", "Enable Passive Aggro", true);
        Player player = Ride("Dragon_Frost_4", 0f);
        MonsterAI ai = _mount.GetComponent<MonsterAI>();
        // Deferred LINQ: each use re-reads the current message list.
        IEnumerable<string> messages = MessageHud.instance.m_messages.Where(m => m.StartsWith("Center"));
        // Sets every kind of target the check looks at, so a failure to clear any one of them
        // shows.
        void Target() { ai.m_targetCreature = player; ai.m_targetStatic = player.gameObject.AddComponent<StaticTarget>(); ai.SetAlerted(true); }
        bool Targeting() => ai.m_targetCreature != null || ai.m_targetStatic != null || ai.IsAlerted();
        Target();
        // Shift stays held for the rest of the test, so the later X and C presses are chords too.
        Engine.Hold(KeyCode.LeftShift);
        Engine.Press(KeyCode.C);
        Engine.Frames(5);
        Engine.Release(KeyCode.C);
        Assert.Equal(new[] { "Center: Passive" }, messages);
        Assert.True(_mount.m_nview.GetZDO().GetBool("dragon_docile"));
        Assert.False(Targeting());
        // Passive outlasts the rider: a target set after dismounting is dropped on the next frame.
        player.StopDoodadControl();
        Target();
        Engine.Frame();
        Assert.False(Targeting());
        player.StartDoodadControl(_mount.GetComponentInChildren<Sadle>());
        Engine.Press(KeyCode.X);
        Engine.Frame();
        Engine.Release(KeyCode.X);
        Assert.Equal("Center: Aggressive", messages.Last());
        Target();
        Engine.Frame();
        Assert.True(Targeting());
        Set("10 - Tames", "Enable Passive Aggro", false);
        // With the setting off the chord changes nothing: no new message, and the ZDO flag stays
        // false.
        Engine.Press(KeyCode.C);
        Engine.Frame();
        Assert.Equal(2, messages.Count());
        Assert.False(_mount.m_nview.GetZDO().GetBool("dragon_docile"));
        Assert.Empty(Engine.Errors);
    }
}
