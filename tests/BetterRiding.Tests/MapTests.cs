/*
 * Tests how bonded tamed creatures get map pins. Each test starts a fresh world with the
 * bonding-restrictions entry on, spawns a local player and creatures through Pet, runs frames,
 * then checks the Minimap pins and each creature's MonsterMapIcon. Pet writes the owner ID and an
 * optional colour onto the creature's ZDO, and Pin finds a coloured pin by the name between its
 * colour tags. The tests share the plugin's config, so the last one puts the restriction back on
 * in finally.
 */
using System.Linq;
using BepInEx.Configuration;
using BetterRiding.Behaviour;
using HarmonyLib;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

[Collection("Game")]
public class MapTests
{
    /// <summary>
    /// Setting Value changes the plugin's live setting, which every test shares.
    /// </summary>
    private static ConfigEntry<bool> Bonding => (ConfigEntry<bool>)Host.Plugin.Config["10 - Pet Bonding", "Enable Bonding Restrictions"];
    /// <summary>
    /// Only its reference matters: F1 checks that the pin carries this same sprite.
    /// </summary>
    private static readonly Sprite Icon = Sprite.Create(null, default, default);

    // A tamed creature carrying the other mod's map icon, its ZDO owned by playerID.
    private static Humanoid Pet(string name, Vector3 pos, long owner, string color = null, bool icon = true, bool tamed = true)
    {
        Humanoid pet = GameWorld.SpawnCreature(name, pos, tamed);
        if (icon) { var m = pet.gameObject.AddComponent<MonsterMapIcon>(); m.iconName = "icon"; m.iconSprite = Icon; }
        pet.m_nview.GetZDO().Set("playerID", owner);
        if (color != null) pet.m_nview.GetZDO().Set("BetterRiding_NameColor", color);
        return pet;
    }

    /// <summary>
    /// Coloured pins are named &lt;color=#RRGGBB&gt;name&lt;/color&gt;, so matching &gt;name&lt;
    /// finds them and skips the other mod's markers named icon.
    /// </summary>
    private static Minimap.PinData Pin(Character c) => Minimap.instance.m_pins.SingleOrDefault(p => p.m_name.Contains(">" + c.m_name + "<"));

    // F1: after a second of frames the player's bonded creature has a coloured pin with the icon's sprite that follows it, loaded or not.
    [Fact]
    public void F1_BondedCreatureGetsColouredPinThatFollowsIt()
    {
        Host.NewWorld();
        Bonding.Value = true;
        GameWorld.SpawnPlayer(Vector3.zero, playerID: 7);
        // Spaces, the hash and lower case are normalised: " #a1b2c3 " shows as #A1B2C3 in the pin
        // name.
        Humanoid pet = Pet("Dragon_Fire_2", new Vector3(10f, 0f, 0f), 7, " #a1b2c3 ");
        var icon = pet.GetComponent<MonsterMapIcon>();
        Engine.Frames(70);
        Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
        Assert.Equal("<color=#A1B2C3>Dragon_Fire_2</color>", pin.m_name);
        Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
        Assert.Same(Icon, pin.m_icon);
        Assert.Equal(new Vector3(10f, 0f, 0f), pin.m_pos);
        // The other mod's icon is switched off and its marker removed, so the coloured pin is the
        // only pin.
        Assert.False(icon.enabled);
        Assert.Null(icon.mapMarker);

        pet.transform.position = new Vector3(20f, 0f, 5f);
        Engine.Frames(70);
        Assert.Equal(new Vector3(20f, 0f, 5f), pin.m_pos);

        ZDO zdo = pet.m_nview.GetZDO();
        // With the object destroyed only the ZDO is left; moving it shows that the same pin
        // follows the unloaded creature.
        Object.Destroy(pet.gameObject);
        zdo.SetPosition(new Vector3(-40f, 0f, 3f));
        Engine.Frames(70);
        Assert.Same(pin, Assert.Single(Minimap.instance.m_pins));
        Assert.Equal(new Vector3(-40f, 0f, 3f), pin.m_pos);
        Assert.Empty(Engine.Errors);
    }

    // Only the local player's tamed creatures with a map icon are pinned; a colour that is not RRGGBB falls back to FF9E29.
    [Fact]
    public void F1_OnlyOwnTamedIconCreaturesArePinned()
    {
        Host.NewWorld();
        Bonding.Value = true;
        GameWorld.SpawnPlayer(Vector3.zero, playerID: 7);
        // Neither "12345G" (a non-hex digit) nor "#12345" (five digits) is RRGGBB, so both fall
        // back to FF9E29.
        Humanoid mine = Pet("Mine", new Vector3(5f, 0f, 0f), 7, "12345G");
        Humanoid hashed = Pet("Hashed", new Vector3(6f, 0f, 0f), 7, "#12345");
        Humanoid other = Pet("Other", new Vector3(7f, 0f, 0f), 8);
        Humanoid wild = Pet("Wild", new Vector3(9f, 0f, 0f), 7, tamed: false);
        Humanoid plain = Pet("Plain", new Vector3(10f, 0f, 0f), 7, icon: false);
        Engine.Frames(70);
        Assert.Equal("<color=#FF9E29>Mine</color>", Pin(mine).m_name);
        Assert.Equal("<color=#FF9E29>Hashed</color>", Pin(hashed).m_name);
        foreach (Humanoid c in new[] { other, wild })
        {
            Assert.True(c.GetComponent<MonsterMapIcon>().enabled);
            Assert.Equal("icon", Assert.Single(Minimap.instance.m_pins, p => p == c.GetComponent<MonsterMapIcon>().mapMarker).m_name);
        }
        Assert.Null(Pin(plain));
        // Two coloured pins plus the markers of the other owner's creature and the wild one; the
        // creature without an icon has none.
        Assert.Equal(4, Minimap.instance.m_pins.Count);
        Assert.Empty(Engine.Errors);
    }

    // A new owner on the ZDO, a death (OnDeath, or found dead by the scan) and a new session each remove the pins.
    [Fact]
    public void F1_OwnerChangeDeathAndNewSessionRemovePins()
    {
        Host.NewWorld();
        Bonding.Value = true;
        GameWorld.SpawnPlayer(Vector3.zero, playerID: 7);
        Humanoid given = Pet("Given", new Vector3(5f, 0f, 0f), 7);
        Humanoid killed = Pet("Killed", new Vector3(6f, 0f, 0f), 7);
        Humanoid found = Pet("Found", new Vector3(7f, 0f, 0f), 7);
        Humanoid kept = Pet("Kept", new Vector3(8f, 0f, 0f), 7);
        Engine.Frames(70);
        Assert.Equal(4, Minimap.instance.m_pins.Count);

        given.m_nview.GetZDO().Set("playerID", 8L);
        // OnDeath removes the pin at once, before any frame runs.
        killed.OnDeath();
        Assert.Null(Pin(killed));
        // Setting the private flag directly skips OnDeath, so only the periodic scan can notice
        // this death.
        AccessTools.Field(typeof(Character), "m_dead").SetValue(found, true);
        Engine.Frames(70);
        Assert.Null(Pin(given));
        Assert.Null(Pin(found));
        Minimap.PinData pin = Pin(kept);
        Assert.Single(Minimap.instance.m_pins);

        // A new ZDOMan begins a new session: the old pin object goes, and the next frame pins kept
        // again.
        new ZDOMan();
        Engine.Frame();
        Assert.DoesNotContain(pin, Minimap.instance.m_pins);
        Assert.NotNull(Pin(kept));
        // The new local player owns none of these creatures, so no pins remain.
        GameWorld.SpawnPlayer(Vector3.zero, playerID: 9);
        Engine.Frame();
        Assert.Empty(Minimap.instance.m_pins);
        Assert.Empty(Engine.Errors);
    }

    // Bonding restrictions off: pins cleared and the icons enabled again, once; on again pins come back at once; ClearAllPins.
    [Fact]
    public void F1_RestrictionsOffRestoresIconsOnce()
    {
        Host.NewWorld();
        GameWorld.SpawnPlayer(Vector3.zero, playerID: 7);
        Humanoid pet = Pet("Dragon_Fire_2", new Vector3(5f, 0f, 0f), 7);
        var icon = pet.GetComponent<MonsterMapIcon>();
        try
        {
            Bonding.Value = true;
            Engine.Frames(70);
            Assert.False(icon.enabled);
            Bonding.Value = false;
            Engine.Frame();
            Assert.True(icon.enabled);
            Assert.Equal("icon", Assert.Single(Minimap.instance.m_pins).m_name);
            Bonding.Value = true;
            Engine.Frame();
            Assert.NotNull(Pin(pet));
            Assert.False(icon.enabled);

            Bonding.Value = false;
            Engine.Frame();
            Assert.True(icon.enabled);
            // Icons are restored once, when restrictions go off, so one switched off afterwards
            // stays off.
            icon.enabled = false;
            Engine.Frames(5);
            Assert.False(icon.enabled);
            Bonding.Value = true;
            Engine.Frame();
            BondedDragonMapTracker.ClearAllPins();
            Assert.Empty(Minimap.instance.m_pins);
            Assert.Empty(Engine.Errors);
        }
        finally { Bonding.Value = true; }
    }
}
