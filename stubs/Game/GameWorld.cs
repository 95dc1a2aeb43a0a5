// Stand-in API (not the game's): builds the game's scene objects and prefabs the way the game's own
// prefabs are made (a player, creatures with their AI, taming, saddle and growth parts, ground) so
// that the example, the tests and anyone trying a job can set up a world. The game cannot be had here.
using TMPro;
using UnityEngine;

namespace StandIns
{
    public static class GameWorld
    {
        /// Creates the game's singletons: ZDOMan, ZNetScene, the HUD, minimap, menus, inventory GUI and the camera.
        public static void Start()
        {
            new ZDOMan();
            GameObject main = new("_GameMain");
            main.AddComponent<ZNetScene>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Minimap>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<Console>();
            main.AddComponent<Menu>();
            main.AddComponent<StoreGui>();
            main.AddComponent<TextInput>();
            main.AddComponent<Chat>();
            Hud hud = main.AddComponent<Hud>();
            hud.m_mountNameText = new GameObject("MountName").AddComponent<TextMeshProUGUI>();
            GameObject camera = new("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
        }

        public static Player SpawnPlayer(Vector3 position, long playerID = 1, string name = "Player", bool local = true)
        {
            GameObject go = new("Player");
            go.transform.position = position;
            go.layer = LayerMask.NameToLayer("character");
            // A remote player's object is made by its own session, numbered here by its player id.
            long session = ZDOMan.s_sessionID;
            if (!local) ZDOMan.s_sessionID = playerID;
            go.AddComponent<ZNetView>();
            ZDOMan.s_sessionID = session;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);
            go.GetComponent<BoxCollider>().center = new Vector3(0f, 0.9f, 0f);
            go.AddComponent<Skills>();
            Player player = go.AddComponent<Player>();
            player.m_playerID = playerID;
            player.m_playerName = name;
            if (local) Player.m_localPlayer = player;
            return player;
        }

        /// An inactive prefab registered in ZNetScene: Humanoid with MonsterAI, Tameable, ZNetView,
        /// Animator, Rigidbody and collider, optionally a Growup and a saddle child (Sadle).
        public static GameObject MakeCreaturePrefab(string prefabName, bool saddle = true, bool growup = false, params string[] defaultItems)
        {
            GameObject go = new(prefabName);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            BoxCollider collider = go.AddComponent<BoxCollider>();
            collider.size = new Vector3(2f, 2f, 4f);
            collider.center = new Vector3(0f, 1f, 0f);
            go.AddComponent<Animator>();
            Humanoid humanoid = go.AddComponent<Humanoid>();
            humanoid.m_name = prefabName;
            humanoid.m_defaultItems = new GameObject[defaultItems.Length];
            for (int i = 0; i < defaultItems.Length; i++) humanoid.m_defaultItems[i] = MakeItem(defaultItems[i]).gameObject;
            go.AddComponent<MonsterAI>();
            go.AddComponent<Tameable>();
            if (growup) go.AddComponent<Growup>();
            if (saddle)
            {
                GameObject saddleObject = new("Saddle");
                saddleObject.transform.SetParent(go.transform, false);
                saddleObject.transform.localPosition = new Vector3(0f, 2f, 0f);
                saddleObject.AddComponent<Sadle>();
            }
            ZNetScene.instance?.m_prefabs.Add(go);
            return go;
        }

        /// Instantiates a prefab into the world, active; tamed and saddled as asked.
        public static Humanoid Spawn(GameObject prefab, Vector3 position, bool tamed = true, bool saddled = true)
        {
            GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
            go.SetActive(true);
            Humanoid creature = go.GetComponent<Humanoid>();
            creature.SetTamed(tamed);
            Tameable tameable = go.GetComponent<Tameable>();
            if (saddled && tameable != null) tameable.RPC_AddSaddle(0L);
            return creature;
        }

        public static Humanoid SpawnCreature(string prefabName, Vector3 position, bool tamed = true, bool saddled = true, params string[] defaultItems) =>
            Spawn(ZNetScene.instance?.GetPrefab(prefabName) ?? MakeCreaturePrefab(prefabName, true, false, defaultItems), position, tamed, saddled);

        /// An item prefab (ItemDrop) named like the game's item and attack prefabs.
        public static ItemDrop MakeItem(string name, int stack = 1)
        {
            GameObject go = new(name);
            go.SetActive(false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_stack = stack;
            drop.m_itemData.m_dropPrefab = go;
            return drop;
        }

        /// A flat piece of ground: a box collider on the terrain layer, its top at the given height.
        public static GameObject SpawnGround(Vector3 center, float size = 200f)
        {
            GameObject go = new("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            go.transform.position = center;
            BoxCollider collider = go.AddComponent<BoxCollider>();
            collider.size = new Vector3(size, 1f, size);
            collider.center = new Vector3(0f, -0.5f, 0f);
            return go;
        }
    }
}
