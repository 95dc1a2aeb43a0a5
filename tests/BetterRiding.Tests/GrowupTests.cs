using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

[Collection("Game")]
public class GrowupTests
{
    // A tamed young creature (with Growup, saddle and a saddle item) that grows into `grown` after growTime seconds.
    private static Humanoid SpawnYoung(string name, GameObject grown, float growTime = 100f, bool saddled = true)
    {
        GameObject prefab = GameWorld.MakeCreaturePrefab(name, true, true);
        prefab.GetComponent<Growup>().m_growTime = growTime;
        prefab.GetComponent<Growup>().m_grownPrefab = grown;
        prefab.GetComponent<Tameable>().m_saddleItem = GameWorld.MakeItem("SaddleWolf").gameObject;
        return GameWorld.Spawn(prefab, new Vector3(3f, 0f, 0f), true, saddled);
    }

    private static int SaddleItems() => Object.FindObjectsOfType<ItemDrop>().Length;
    private static string Log(int from) => string.Join("\n", ManualLogSource.Lines.Skip(from));
    private static Character Find(string prefab) => Character.GetAllCharacters().FirstOrDefault(c => Utils.GetPrefabName(c.gameObject) == prefab);

    // E1: the hover text shows the growth, clamped at 100%, and while ridden past it that it waits for the rider.
    [Fact]
    public void E1_HoverTextShowsGrowthAndWaitsForRider()
    {
        Host.NewWorld();
        Humanoid cub = SpawnYoung("Wolf_cub", GameWorld.MakeCreaturePrefab("Wolf"));
        Tameable tameable = cub.GetComponent<Tameable>();
        Player player = GameWorld.SpawnPlayer(Vector3.zero);
        player.StartDoodadControl(cub.GetComponentInChildren<Sadle>());
        Engine.Frames(91, 0.5f);
        Assert.EndsWith("\n<color=orange>Growth: 45%</color>", tameable.GetHoverText());
        Engine.Frames(120, 0.5f);
        Assert.EndsWith("\n<color=orange>Growth: 100% - Waiting for rider to dismount</color>", tameable.GetHoverText());
        player.StopDoodadControl();
        Assert.EndsWith("\n<color=orange>Growth: 100%</color>", tameable.GetHoverText());
        Assert.Empty(Engine.Errors);
    }

    // Without a Growup, or with a grow time of 0, the game's hover text stays as it is.
    [Fact]
    public void Hover_NoGrowthWithoutGrowupOrGrowTime()
    {
        Host.NewWorld();
        Humanoid adult = GameWorld.Spawn(GameWorld.MakeCreaturePrefab("Wolf"), Vector3.zero);
        Humanoid cub = SpawnYoung("Wolf_cub", adult.gameObject, 0f);
        Assert.Equal("Wolf ( Tame, Hungry )", adult.GetComponent<Tameable>().GetHoverText());
        Assert.Equal("Wolf_cub ( Tame, Hungry )", cub.GetComponent<Tameable>().GetHoverText());
    }

    // E2: ridden past its grow time the creature does not grow and keeps its saddle; after the rider gets off
    // it grows, and the saddle is carried over, not dropped.
    [Fact]
    public void E2_GrowingWaitsForRiderAndKeepsSaddle()
    {
        Host.NewWorld();
        Humanoid cub = SpawnYoung("Wolf_cub", GameWorld.MakeCreaturePrefab("Wolf"), 10f);
        Tameable tameable = cub.GetComponent<Tameable>();
        Player player = GameWorld.SpawnPlayer(Vector3.zero);
        player.StartDoodadControl(cub.GetComponentInChildren<Sadle>());
        Engine.Frames(60, 0.5f);
        Assert.True(cub && tameable.HaveSaddle());
        Assert.Null(Find("Wolf"));
        Assert.False(tameable.DropSaddle(player.transform.position));
        tameable.SpawnSaddle(Vector3.up);
        Assert.True(tameable.HaveSaddle());
        Assert.Equal(0, SaddleItems());

        player.StopDoodadControl();
        Engine.Frames(12, 0.5f);
        Assert.False(cub);
        Assert.True(Find("Wolf").GetComponent<Tameable>().HaveSaddle());
        Assert.Equal(0, SaddleItems());
        Assert.Empty(Engine.Errors);
    }

    // The saddle guard leaves other tameables alone: young, past its grow time with the rider on another mount, no Growup.
    [Fact]
    public void SaddleGuard_DropsForOtherTameables()
    {
        Host.NewWorld();
        Player player = GameWorld.SpawnPlayer(Vector3.zero);
        GameObject plain = GameWorld.MakeCreaturePrefab("Dverger");
        plain.GetComponent<Tameable>().m_saddleItem = GameWorld.MakeItem("SaddleDverger").gameObject;
        Humanoid dverger = GameWorld.Spawn(plain, Vector3.zero);
        Humanoid cub = SpawnYoung("Wolf_cub", GameWorld.MakeCreaturePrefab("Wolf"), 10f);
        Tameable tameable = cub.GetComponent<Tameable>();
        player.StartDoodadControl(cub.GetComponentInChildren<Sadle>());
        Assert.True(tameable.DropSaddle(player.transform.position));
        tameable.RPC_AddSaddle(0L);
        Engine.Frames(30, 0.5f);

        player.StopDoodadControl();
        player.StartDoodadControl(dverger.GetComponentInChildren<Sadle>());
        Assert.True(tameable.DropSaddle(player.transform.position));
        Assert.True(dverger.GetComponent<Tameable>().DropSaddle(player.transform.position));
        Assert.Equal(3, SaddleItems());
    }

    // E3: a bonded, saddled young dragon grows up; the grown one gets its owner ID, owner name and saddle.
    [Fact]
    public void E3_BondAndSaddlePassToGrownCreature()
    {
        Host.NewWorld();
        var restrictions = (ConfigEntry<bool>)Host.Plugin.Config["10 - Pet Bonding", "Enable Bonding Restrictions"];
        bool was = restrictions.Value;
        try
        {
            restrictions.Value = true;
            Humanoid young = SpawnYoung("Dragon_Fire_0", GameWorld.MakeCreaturePrefab("Dragon_Fire_1"), 20f);
            Player player = GameWorld.SpawnPlayer(Vector3.zero, 42, "Ann");
            Tameable tameable = young.GetComponent<Tameable>();
            tameable.Interact(player, false, false);
            tameable.Interact(player, false, false);
            int mark = ManualLogSource.Lines.Count;
            Engine.Frames(60, 0.5f);

            Assert.False(young);
            Character grown = Find("Dragon_Fire_1");
            ZDO zdo = grown.m_nview.GetZDO();
            Assert.Equal(42L, zdo.GetLong("playerID"));
            Assert.Equal("Ann", zdo.GetString("ownerName"));
            Assert.True(grown.GetComponent<Tameable>().HaveSaddle());
            string log = Log(mark);
            Assert.Contains("Saving bond before Growup: Ann (42)", log);
            Assert.Contains("Bond transferred after Growup: Dragon_Fire_1 -> Ann (42)", log);
            Assert.Contains("Saddle transferred successfully through vanilla AddSaddle.", log);
            Assert.Equal(0, SaddleItems());
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            restrictions.Value = was;
        }
    }

    // With no owner nothing is written to the grown creature; with no grown creature found only a warning is logged.
    [Fact]
    public void GrowupBond_NoOwnerWritesNothingAndMissingGrownWarns()
    {
        Host.NewWorld();
        Humanoid cub = SpawnYoung("Wolf_cub", GameWorld.MakeCreaturePrefab("Wolf"), 10f, false);
        GameObject stone = new("Boulder");
        stone.SetActive(false);
        Humanoid odd = SpawnYoung("Boar_piggy", stone, 10f);
        odd.m_nview.GetZDO().Set("playerID", 7L);
        int mark = ManualLogSource.Lines.Count;
        Engine.Frames(30, 0.5f);

        Assert.False(cub || odd);
        ZDO zdo = Find("Wolf").m_nview.GetZDO();
        Assert.False(zdo.Has(ZDO.Hash("playerID")) || zdo.Has(ZDO.Hash("ownerName")));
        Assert.False(Find("Wolf").GetComponent<Tameable>().HaveSaddle());
        string log = Log(mark);
        Assert.Single(ManualLogSource.Lines.Skip(mark), l => l.Contains("Saving bond before Growup"));
        Assert.Contains("[Warning:Unity Log] [BetterRiding] Grown creature not found after Growup.", log);
        Assert.Equal(0, SaddleItems());
        Assert.Empty(Engine.Errors);
    }
}
