using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

[Collection("Game")]
public class PetTests
{
    static List<string> Hud => MessageHud.instance.m_messages.Where(m => m.StartsWith("Center")).ToList();
    static ZDO Zdo(Character c) => c.m_nview.GetZDO();
    static void Bond(Character c, long id) => Zdo(c).Set("playerID", id);
    static GameObject Follows(Character c) => c.GetComponent<MonsterAI>().GetFollowTarget();
    static bool Called(Character c) => Zdo(c).GetBool("called_owned_pet");
    static Humanoid Pet(string name, float x, float z, bool tamed = true) => GameWorld.SpawnCreature(name, new Vector3(x, 0f, z), tamed);
    static ConfigEntryBase Cfg(string key) => Host.Plugin.Config[key == "Follow Distance" ? "10 - Tames" : "10 - Pet Bonding", key];

    static void Shift(KeyCode key)
    {
        Engine.Hold(KeyCode.LeftShift);
        Host.Tap(key);
        Engine.Release(KeyCode.LeftShift);
    }

    // A fresh world past the call cooldown, the local player Ann (id 7) at the origin; the given
    // settings hold for the body and are restored after it.
    static void Run(Action<Player> body, params (string key, object value)[] settings)
    {
        Host.NewWorld();
        Engine.Frame(1.1f);
        var old = settings.Select(s => (e: Cfg(s.key), v: Cfg(s.key).BoxedValue)).ToList();
        foreach (var s in settings) Cfg(s.key).BoxedValue = s.value;
        try
        {
            body(GameWorld.SpawnPlayer(Vector3.zero, 7, "Ann"));
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            foreach (var o in old) o.e.BoxedValue = o.v;
        }
    }

    // D1: the local player's interaction bonds a tamed allowed unowned pet; an owned one keeps its
    // owner; Wolf counts only with its toggle on.
    [Fact]
    public void D1_InteractBondsTamedAllowedPet() => Run(ann =>
    {
        Humanoid dragon = Pet("Dragon_Fire_2", 3f, 0f), owned = Pet("Dragon_Frost_1", -3f, 0f), wolf = Pet("Wolf", 0f, 3f);
        Bond(owned, 9);
        foreach (Humanoid c in new[] { dragon, owned, wolf }) c.GetComponent<Tameable>().Interact(ann, false, false);
        Assert.Equal(7L, Zdo(dragon).GetLong("playerID"));
        Assert.Equal(9L, Zdo(owned).GetLong("playerID"));
        Assert.Equal(0L, Zdo(wolf).GetLong("playerID"));
        Assert.Equal(ann.gameObject, Follows(dragon));
        Assert.Single(Hud, "Center: Pet bonded to you");

        Cfg("Enable Wolf Bonding").BoxedValue = true;
        wolf.GetComponent<Tameable>().Interact(ann, false, false);
        Assert.Equal(7L, Zdo(wolf).GetLong("playerID"));
    }, ("Enable Bonding Restrictions", true), ("Enable Wolf Bonding", false));

    // No bond from an untamed pet, from another (not local) player, or with restrictions off.
    [Fact]
    public void BondingSkipsUntamedRemotePlayerAndRestrictionsOff() => Run(ann =>
    {
        Player bob = GameWorld.SpawnPlayer(new Vector3(0f, 0f, 5f), 9, "Bob", false);
        Humanoid wild = Pet("Dragon_Fire_1", 3f, 0f, false), other = Pet("Dragon_Fire_3", -3f, 0f), open = Pet("Dragon_Fire_4", 0f, 3f);
        wild.GetComponent<Tameable>().Interact(ann, false, false);
        other.GetComponent<Tameable>().Interact(bob, false, false);
        Cfg("Enable Bonding Restrictions").BoxedValue = false;
        open.GetComponent<Tameable>().Interact(ann, false, false);
        Assert.All(new[] { wild, other, open }, c => Assert.Equal(0L, Zdo(c).GetLong("playerID")));
        Bond(other, 9);
        Assert.True(other.GetComponent<Tameable>().Interact(ann, false, false));
        Assert.DoesNotContain(Hud, m => m.Contains("bonded"));
    }, ("Enable Bonding Restrictions", true));

    // D2: a non-owner is refused with the bonded message, the owner's interaction stores the
    // owner's name, the hover text names the rider once, and the non-owner may still ride.
    [Fact]
    public void D2_NonOwnerRefusedOwnerNameStoredAnyoneRides() => Run(ann =>
    {
        Player bob = GameWorld.SpawnPlayer(new Vector3(0f, 0f, 5f), 9, "Bob", false);
        Humanoid dragon = Pet("Dragon_Fire_2", 3f, 0f);
        Humanoid wolf = Pet("Wolf", 0f, 3f);
        Bond(dragon, 9);
        Bond(wolf, 9);
        Assert.True(wolf.GetComponent<Tameable>().Interact(ann, false, false));
        Tameable tameable = dragon.GetComponent<Tameable>();
        Assert.False(tameable.Interact(ann, false, false));
        Assert.Equal("Center: This beast is bonded to another rider", Hud.Last());
        Assert.Null(Follows(dragon));

        Assert.True(tameable.Interact(bob, false, false));
        Assert.Equal("Bob", Zdo(dragon).GetString("ownerName"));
        Assert.Equal(bob.gameObject, Follows(dragon));
        tameable.Interact(ann, false, false);
        Assert.Equal("Center: This beast is bonded to Bob", Hud.Last());
        Assert.Single(tameable.GetHoverText().Split('\n'), l => l.Contains("Bonded Rider: Bob"));

        Assert.True(dragon.GetComponentInChildren<Sadle>().Interact(ann, false, false));
        Assert.True(ann.IsRiding());
    }, ("Enable Bonding Restrictions", true), ("Enable Wolf Bonding", false));

    // D3: Shift+B calls owned pets within 100 m, once a second; Shift+F makes dragons fly and
    // ground-only pets run; Shift+V lands them and makes them stay.
    [Fact]
    public void D3_CallFlyAndStayKeys() => Run(ann =>
    {
        Humanoid dragon = Pet("Dragon_Fire_2", 20f, 0f), far = Pet("Dragon_Fire_3", 150f, 0f), others = Pet("Dragon_Fire_4", 0f, 20f), lox = Pet("Lox_Selririo", -20f, 0f);
        foreach (Humanoid c in new[] { dragon, far, lox }) Bond(c, 7);
        Bond(others, 9);
        Shift(KeyCode.B);
        Assert.Equal(new[] { "Center: Come!" }, Hud);
        Assert.True(Called(dragon) && dragon.m_run && Called(lox));
        Assert.Equal(ann.gameObject, Follows(dragon));
        Assert.Null(Follows(far));
        Assert.Null(Follows(others));
        Shift(KeyCode.V);
        Assert.Single(Hud);
        Assert.True(Called(dragon));

        Engine.Frame(1f);
        Shift(KeyCode.F);
        Animator animator = dragon.GetComponent<Animator>();
        Assert.True(dragon.m_flying && Zdo(dragon).GetBool("called_pet_fly") && !dragon.m_run && animator.GetBool("flying"));
        Assert.True(!lox.m_flying && lox.m_run);
        Engine.Frame(1f);
        Shift(KeyCode.V);
        Assert.Equal("Center: Stay.", Hud.Last());
        Assert.True(!dragon.m_flying && !animator.GetBool("flying") && !Called(dragon) && Follows(dragon) == null);
        ann.transform.position = dragon.transform.position + Vector3.right; // the ended call asks no saddle
        Engine.Frames(30);
        Assert.False(ann.IsRiding());
    }, ("Enable Bonding Restrictions", true), ("Follow Distance", 5f));

    // D3: a called pet that comes within 3 m is asked to take the player as rider; the call's
    // flags clear half a second later.
    [Fact]
    public void D3_CalledPetWithinThreeMetresTakesPlayerAsRider() => Run(ann =>
    {
        Humanoid dragon = Pet("Dragon_Fire_2", 20f, 0f);
        Bond(dragon, 7);
        Shift(KeyCode.B);
        for (int i = 0; i < 600 && !ann.IsRiding(); i++) Engine.Frame();
        Assert.Same(dragon.GetComponentInChildren<Sadle>(), ann.GetDoodadController());
        Assert.True(Called(dragon));
        Engine.Frames(31);
        Assert.True(!Called(dragon) && Follows(dragon) == null);
    }, ("Enable Bonding Restrictions", true), ("Follow Distance", 2f));

    // No pet in reach: the message names owned pets with restrictions on; with them off any tamed
    // allowed pet answers; no calls while riding; riding by hand ends a call.
    [Fact]
    public void CallMessagesRestrictionsOffRidingCases() => Run(ann =>
    {
        Humanoid dragon = Pet("Dragon_Fire_2", 10f, 0f), boar = Pet("Boar", -3f, 0f);
        Shift(KeyCode.B);
        Assert.Equal("Center: No owned pets nearby", Hud.Last());
        Cfg("Enable Bonding Restrictions").BoxedValue = false;
        Engine.Frame(1f);
        Shift(KeyCode.B);
        Assert.Equal("Center: Come!", Hud.Last());
        Assert.False(Called(boar));
        boar.GetComponentInChildren<Sadle>().Interact(ann, false, false);
        Engine.Frames(10);
        Assert.False(Called(dragon));
        Engine.Frame(1f);
        Shift(KeyCode.B);
        Assert.Equal(2, Hud.Count);
        ann.StopDoodadControl();
        dragon.SetTamed(false);
        Engine.Frame(1f);
        Shift(KeyCode.B);
        Assert.Equal("Center: No pets nearby", Hud.Last());
    }, ("Enable Bonding Restrictions", true));

    // D4: each AI update re-applies a called pet's pace and stored flying flag (not the flag while
    // the local player rides); getting off its saddle ends the call.
    [Fact]
    public void D4_AiUpdateReappliesCallAndDismountEndsIt() => Run(ann =>
    {
        Humanoid dragon = Pet("Dragon_Fire_2", 40f, 0f), boar = Pet("Boar", -3f, 0f), wild = Pet("Dragon_Fire_3", 0f, 60f, false);
        Bond(dragon, 7);
        wild.m_flying = true; // never called: its own flight is left alone
        Engine.Frame();
        Assert.True(wild.m_flying);
        Shift(KeyCode.F);
        dragon.m_flying = false;
        dragon.m_run = true;
        Engine.Frame();
        Assert.True(dragon.m_flying && !dragon.m_run);
        boar.GetComponentInChildren<Sadle>().Interact(ann, false, false);
        dragon.m_flying = false;
        Engine.Frame();
        Assert.False(dragon.m_flying);

        ann.StopDoodadControl();
        Engine.Frame(1f);
        Shift(KeyCode.B);
        Assert.True(Called(dragon));
        dragon.GetComponentInChildren<Sadle>().Interact(ann, false, false);
        ann.StopDoodadControl();
        Assert.True(!Called(dragon) && Follows(dragon) == null);
    }, ("Enable Bonding Restrictions", true));

    // D5: a tamed follower stops within Follow Distance, walks beyond it, runs beyond six times it;
    // an untamed one follows by the game's own rule (closer than 3 m stops).
    [Fact]
    public void D5_FollowDistanceForTamedOnly() => Run(ann =>
    {
        Humanoid tame = Pet("Boar", 40f, 0f), wild = Pet("Boar", 0f, 3.5f, false);
        tame.GetComponent<Tameable>().Interact(ann, false, false);
        wild.GetComponent<MonsterAI>().SetFollowTarget(ann.gameObject);
        foreach (float x in new[] { 40f, 20f, 3.5f })
        {
            tame.transform.position = new Vector3(x, 0f, 0f);
            Engine.Frame(0.1f);
            float step = x - tame.transform.position.x;
            Assert.Equal(x > 24f ? 0.8f : x > 4f ? 0.4f : 0f, step, 3);
            Assert.Equal(x > 24f, tame.m_run);
        }
        Assert.True(wild.transform.position.z < 3.5f);
    }, ("Follow Distance", 4f));

    // D6: tameables stay fed 1800 s; a consumed item heals to full.
    [Fact]
    public void D6_FedThirtyMinutesAndHealedByFood() => Run(ann =>
    {
        Humanoid boar = Pet("Boar", 5f, 0f);
        Tameable tameable = boar.GetComponent<Tameable>();
        Assert.Equal(1800f, tameable.m_fedDuration);
        boar.SetHealth(10f);
        tameable.OnConsumedItem(GameWorld.MakeItem("Raspberry"));
        Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
        Engine.Frame(100f);
        Assert.False(tameable.IsHungry());
    });
}
