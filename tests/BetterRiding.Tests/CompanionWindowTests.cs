using System.Linq;
using BepInEx.Configuration;
using BetterRiding.DragonUI;
using BetterRiding.Patches;
using StandIns;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BetterRiding.Tests;

[Collection("Game")]
public class CompanionWindowTests
{
    // The window opens centred on a 1920x1080 screen (scale 1): its top-left corner is at (500, 840).
    private static readonly Vector3 PreviewCentre = new(670f, 634f), FeedCentre = new(1122f, 372f);
    private Player _player;

    private Humanoid World(string pet = "Dragon_Fire_2", float at = 5f)
    {
        Host.NewWorld();
        // The window is static and may still be open from a previous test.
        DragonManagementWindow.Close();
        _player = GameWorld.SpawnPlayer(Vector3.zero);
        // Tamed unless told otherwise, 5 m along +X from the player.
        return GameWorld.SpawnCreature(pet, new Vector3(at, 0f, 0f));
    }

    private static ConfigEntryBase Cfg(string section, string key) => Host.Plugin.Config[section, key];
    private static bool Open => DragonManagementWindow.IsOpen;
    private static void Shown(string text) => Assert.Contains("Center: " + text, MessageHud.instance.m_messages);

    private static void ShiftI()
    {
        // Shift is held only around the tap, then one more frame passes.
        Engine.Hold(KeyCode.LeftShift);
        Host.Tap(KeyCode.I);
        Engine.Release(KeyCode.LeftShift);
        Engine.Frame();
    }

    /// <summary>
    /// Null when the canvas or the named part is absent; GameObject.Find and
    /// GetComponentsInChildren here see active objects only.
    /// </summary>
    private static GameObject Ui(string name) =>
        GameObject.Find("BetterRiding_DragonManagementCanvas")?.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;

    private static string Txt(string name) => Ui(name).GetComponent<Text>().text;

    // Presses the left button at `from`, moves to `to` over a frame and releases it.
    private static void MouseDrag(Vector3 from, Vector3 to)
    {
        Engine.MousePosition = from;
        Engine.Press(KeyCode.Mouse0);
        Engine.Frame();
        Engine.MousePosition = to;
        Engine.Frame();
        Engine.Release(KeyCode.Mouse0);
        Engine.Frame();
    }

    // The game's inventory drag of the whole stack, ending outside its grid with the mouse at `at`.
    private static void DropOutside(ItemDrop.ItemData item, Inventory inventory, Vector3 at)
    {
        // Picks up the whole stack as the game's own drag, then ends it outside the inventory
        // grid; the mouse position decides whether the window treats it as a feed.
        InventoryGui.instance.SetupDragItem(item, inventory, item.m_stack);
        Engine.MousePosition = at;
        InventoryGui.instance.OnDropOutside();
    }

    [Fact]
    public void H1_ShiftIOpensForNearestPetAndClosesByKeyEscapeDistanceOrLoss()
    {
        Humanoid dragon = World();
        ShiftI();
        Assert.True(Open);
        Assert.Same(dragon, DragonManagementWindow.CurrentDragon);
        ShiftI();
        Assert.False(Open);
        ShiftI();
        Host.Tap(KeyCode.Escape);
        Assert.False(Open);

        ShiftI();
        // Now 21 m from the pet at x = 5: the window closes and says why.
        _player.transform.position = new Vector3(-16f, 0f, 0f);
        Engine.Frame();
        Assert.False(Open);
        Shown("You moved too far away from your pet");

        _player.transform.position = Vector3.zero;
        ShiftI();
        // A pet that is deactivated or destroyed also closes the window by the next frame.
        dragon.gameObject.SetActive(false);
        Engine.Frame();
        Assert.False(Open);
        dragon.gameObject.SetActive(true);
        ShiftI();
        Object.Destroy(dragon.gameObject);
        Engine.Frame();
        Assert.False(Open);
        Assert.Empty(Engine.Errors);
    }

    // Eligibility: tamed, within 10 m, a dragon whoever owns it, another species only when enabled and bonded to the player.
    [Fact]
    public void H1_OnlyTamedEligiblePetsInRangeAndBondedWhereNeeded()
    {
        Humanoid wolf = World("Wolf", 3f);
        ConfigEntryBase wolfOn = Cfg("10 - Pet Bonding", "Enable Wolf Bonding");
        try
        {
            // Bonded but with wolf bonding off; with the Drake untamed and the dragon 11 m out,
            // beyond 10 m, no pet qualifies.
            wolfOn.BoxedValue = false;
            wolf.m_nview.GetZDO().Set("playerID", _player.GetPlayerID());
            GameWorld.SpawnCreature("Drake", new Vector3(0f, 0f, 1f), tamed: false);
            Humanoid far = GameWorld.SpawnCreature("Dragon_Frost_4", new Vector3(0f, 0f, 11f));
            ShiftI();
            Assert.False(Open);
            Shown("No bonded pet nearby");

            wolfOn.BoxedValue = true;
            // Enabled but bonded to another player id: still refused.
            wolf.m_nview.GetZDO().Set("playerID", 2L);
            ShiftI();
            Assert.False(Open);
            wolf.m_nview.GetZDO().Set("playerID", _player.GetPlayerID());
            ShiftI();
            Assert.Same(wolf, DragonManagementWindow.CurrentDragon);

            ShiftI();
            // The dragon, bonded to someone else and moved to 2 m, is now nearer than the wolf at
            // 3 m and is picked, since a dragon needs no bond.
            far.m_nview.GetZDO().Set("playerID", 2L);
            far.transform.position = new Vector3(0f, 0f, 2f);
            ShiftI();
            Assert.Same(far, DragonManagementWindow.CurrentDragon);
        }
        finally { wolfOn.BoxedValue = false; }
    }

    [Fact]
    public void H2_WindowShowsPetPreviewInventoryBehaviourColourAndKeepsItsPlace()
    {
        Humanoid dragon = World();
        // Jaw is a bone of the body's skinned mesh, so the preview's clone has a bone to rebind
        // and a pose to copy.
        Transform body = new GameObject("Body").transform, jaw = new GameObject("Jaw").transform;
        body.SetParent(dragon.transform, false);
        jaw.SetParent(body, false);
        SkinnedMeshRenderer skin = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh();
        skin.bones = new[] { jaw };
        skin.localBounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 4f));
        dragon.GetComponent<MonsterAI>().m_consumeItems.Add(GameWorld.MakeItem("RawMeat"));
        // Three RawMeat and one Stone: only a stack of more than one shows a count label.
        _player.GetInventory().AddItem(GameWorld.MakeItem("RawMeat", 3).m_itemData);
        _player.GetInventory().AddItem(GameWorld.MakeItem("Stone").m_itemData);
        ConfigEntryBase passive = Cfg("10 - Tames", "Enable Passive Aggro");
        try
        {
            passive.BoxedValue = true;
            ShiftI();
            Assert.Equal("Dragon_Fire_2", Txt("Name"));
            Assert.Equal("Health: 100 / 100", Txt("Health"));
            Assert.Equal("Hunger: Hungry", Txt("Hunger"));
            Assert.Equal("Preferred food: RawMeat", Txt("Food"));
            Assert.Equal("3", Ui("InventorySlot_RawMeat").GetComponentInChildren<Text>().text);
            Assert.Null(Ui("InventorySlot_Stone").GetComponentInChildren<Text>());
            // A drag of a slot leaves no DragonUI_DraggedItem object behind once it ends.
            Engine.Drag(Ui("InventorySlot_Stone"), new Vector2(900f, 700f), new Vector2(1000f, 600f));
            Assert.Null(Ui("DragonUI_DraggedItem"));

            // The preview's clone binds its own bones, keeps the pet's pose and turns with a plain drag.
            SkinnedMeshRenderer cloneSkin = GameObject.Find("DragonPreviewVisual").GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Equal("Jaw", cloneSkin.bones[0].name);
            Assert.NotSame(jaw, cloneSkin.bones[0]);
            // The pose changes after the window opened, and the clone still picks it up on the
            // following frames.
            jaw.localRotation = Quaternion.Euler(30f, 0f, 0f);
            MouseDrag(PreviewCentre, PreviewCentre + new Vector3(100f, 0f));
            Assert.Equal(30f, cloneSkin.bones[0].localEulerAngles.x, 2);
            Assert.Equal(325f, GameObject.Find("BetterRiding_DragonPreviewRoot").transform.eulerAngles.y, 2);

            Engine.Click(Ui("Button_Passive").GetComponent<Button>());
            Assert.True(DragonDocileModePatch.IsDocile(dragon));
            Assert.Equal("Behaviour: Passive", Txt("Behaviour"));
            Engine.Click(Ui("Button_Aggressive").GetComponent<Button>());
            Assert.False(DragonDocileModePatch.IsDocile(dragon));
            // Colour buttons are named by hex; the choice is stored on the pet's ZDO and tints the
            // Name text.
            Engine.Click(Ui("NameColor_40C0FF").GetComponent<Button>());
            Assert.Equal("40C0FF", dragon.m_nview.GetZDO().GetString("BetterRiding_NameColor", ""));
            Assert.Equal("40C0FF", ColorUtility.ToHtmlStringRGB(Ui("Name").GetComponent<Text>().color));

            Engine.Hold(KeyCode.LeftControl);
            // With Ctrl held the drag moves the window by the mouse's (+100, -50).
            MouseDrag(new Vector3(960f, 300f), new Vector3(1060f, 250f));
            Engine.Release(KeyCode.LeftControl);
            // Closing removes the preview root; reopening puts the window back where it was
            // dragged.
            ShiftI();
            Assert.Null(GameObject.Find("BetterRiding_DragonPreviewRoot"));
            ShiftI();
            Assert.Equal(new Vector2(100f, -50f), Ui("DragonManagementWindow").GetComponent<RectTransform>().anchoredPosition);
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            passive.BoxedValue = false;
            // The dragged position outlasts closing, so it is reset for later tests.
            DragonManagementWindow.SetWindowPosition(Vector2.zero);
        }
    }

    [Fact]
    public void H3_FoodDroppedOnFeedingAreaFeedsHealsAndTakesOne()
    {
        Humanoid dragon = World();
        MonsterAI ai = dragon.GetComponent<MonsterAI>();
        ai.m_consumeItems.Add(GameWorld.MakeItem("RawMeat"));
        ai.m_consumeHeal = 10f;
        Tameable tameable = dragon.GetComponent<Tameable>();
        // An inactive pet-effect prefab whose clone, found under the dragon, shows that feeding
        // played the pet effect.
        GameObject vfx = new("vfx_pet");
        vfx.SetActive(false);
        tameable.m_petEffect.m_effectPrefabs = new[] { vfx };
        Inventory inventory = _player.GetInventory();
        ItemDrop.ItemData meat = GameWorld.MakeItem("RawMeat", 3).m_itemData;
        inventory.AddItem(meat);
        dragon.SetHealth(40f);
        ShiftI();

        // One of the three is eaten, and the open window's slot label drops to 2 without
        // reopening.
        DropOutside(meat, inventory, FeedCentre);
        Assert.Equal(2, meat.m_stack);
        Assert.Equal(100f, dragon.GetHealth());
        Assert.False(tameable.IsHungry());
        Assert.Contains(dragon.GetComponentsInChildren<Transform>(), t => t.name == "vfx_pet(Clone)");
        Shown("Fed Dragon_Fire_2");
        Assert.Null(InventoryGui.instance.m_dragItem);
        Assert.Equal("Hunger: Fed", Txt("Hunger"));
        Assert.Equal("2", Ui("InventorySlot_RawMeat").GetComponentInChildren<Text>().text);
        Assert.Empty(Engine.Errors);
    }

    // Refusals take nothing and end the drag; a drop elsewhere, or with the window closed, is the game's own (it drops the stack).
    [Fact]
    public void H3_RefusedFoodAndDropsElsewhereTakeTheirOwnPaths()
    {
        Humanoid dragon = World();
        dragon.GetComponent<MonsterAI>().m_consumeItems.Add(GameWorld.MakeItem("RawMeat"));
        Inventory inventory = _player.GetInventory();
        ItemDrop.ItemData meat = GameWorld.MakeItem("RawMeat", 3).m_itemData, stone = GameWorld.MakeItem("Stone", 2).m_itemData;
        inventory.AddItem(meat);
        inventory.AddItem(stone);
        ShiftI();

        // Not in the pet's food list: refused, stack untouched, drag ended.
        DropOutside(stone, inventory, FeedCentre);
        Shown("Your dragon does not eat that.");
        Assert.Equal(2, stone.m_stack);
        Assert.Null(InventoryGui.instance.m_dragItem);
        // Fed just now, so the pet is not hungry and the meat is refused too.
        dragon.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Time.time);
        DropOutside(meat, inventory, FeedCentre);
        Shown("Dragon_Fire_2 is not hungry.");
        Assert.Equal(3, meat.m_stack);

        // Outside the window the game's own drop happens and the meat leaves the inventory.
        DropOutside(meat, inventory, new Vector3(100f, 100f));
        Assert.False(inventory.ContainsItem(meat));
        // With the window closed, a drop at the feeding area's spot is an ordinary drop too, and
        // the stone goes.
        ShiftI();
        DropOutside(stone, inventory, FeedCentre);
        Assert.Empty(inventory.GetAllItems());
    }

    [Fact]
    public void H4_MountHudShowsThePetsNameInItsColour()
    {
        Humanoid dragon = World();
        _player.StartDoodadControl(dragon.GetComponentInChildren<Sadle>());
        Engine.Frame();
        // The name in the default colour FF9E29, then the game's health part in white.
        Assert.Equal("<color=#FF9E29>Dragon_Fire_2</color><color=#FFFFFF> ( 100 / 100 )</color>", Hud.instance.m_mountNameText.text);
        ShiftI();
        // The colour chosen in the window shows on the HUD by the next frame.
        Engine.Click(Ui("NameColor_B266FF").GetComponent<Button>());
        Engine.Frame();
        Assert.Equal("<color=#B266FF>Dragon_Fire_2</color><color=#FFFFFF> ( 100 / 100 )</color>", Hud.instance.m_mountNameText.text);
        Assert.Empty(Engine.Errors);
    }

    // A colour that does not parse gives the default; rich text in the name is escaped; a text not starting with the name is left.
    [Fact]
    public void H4_BadColourEscapedNameAndForeignTextAreHandled()
    {
        Humanoid dragon = World();
        _player.StartDoodadControl(dragon.GetComponentInChildren<Sadle>());
        dragon.m_nview.GetZDO().Set("BetterRiding_NameColor", "not-a-colour");
        // Angle brackets and the ampersand are escaped so the name cannot open tags of its own.
        dragon.m_name = "<Fire&Ice>";
        Engine.Frame();
        Assert.Equal("<color=#FF9E29>&lt;Fire&amp;Ice&gt;</color><color=#FFFFFF> ( 100 / 100 )</color>", Hud.instance.m_mountNameText.text);
        // With an empty name only the health part is left, uncoloured.
        dragon.m_name = "";
        Engine.Frame();
        Assert.Equal(" ( 100 / 100 )", Hud.instance.m_mountNameText.text);
    }
}
