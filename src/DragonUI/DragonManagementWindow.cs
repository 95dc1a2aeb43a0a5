using System.Collections.Generic;
using BetterRiding.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace BetterRiding.DragonUI
{
    /// <summary>
    /// The companion management window: one screen-space overlay canvas showing the pet's name,
    /// health, hunger, behaviour and preferred foods, a live preview, the player's inventory, the
    /// feeding area, behaviour buttons and name colour choices. Only one window exists at a time.
    /// </summary>
    public static class DragonManagementWindow
    {
        private const string DragonNameColorKey = "BetterRiding_NameColor";
        private const string DefaultNameColorHex = "FF9E29";

        private static readonly Vector2 WindowSize = new Vector2(920f, 600f);

        /// <summary>
        /// Name colour choices as RRGGBB, the first being the default orange.
        /// </summary>
        private static readonly string[] NameColors =
        {
            DefaultNameColorHex, "FFB81F", "FF4040", "7CFC00", "40C0FF", "B266FF", "FFFFFF"
        };

        private static GameObject? _canvasObject;
        private static RectTransform? _windowRect;
        private static DragonInventoryPanel? _inventoryPanel;
        private static Text? _nameText;
        private static Text? _healthText;
        private static Text? _hungerText;
        private static Text? _behaviourText;
        private static Text? _foodText;
        private static Text? _feedText;
        private static Font? _font;
        private static Character? _dragon;

        /// <summary>
        /// Kept across openings, so the window reopens where it was last dragged to.
        /// </summary>
        private static Vector2 _windowPosition = Vector2.zero;

        /// <summary>
        /// True while the canvas exists, even when the pet has since been destroyed; the input
        /// handler closes the window in that case.
        /// </summary>
        public static bool IsOpen => _canvasObject != null;

        public static Character? CurrentDragon => _dragon;

        /// <summary>
        /// Opening for another pet while open replaces the window; a null pet does nothing.
        /// </summary>
        public static void Open(Character dragon)
        {
            if (dragon == null)
                return;

            if (IsOpen)
                Close();

            _dragon = dragon;
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            BuildWindow();
            RefreshDragonInfo();
        }

        /// <summary>
        /// Destroying the canvas destroys the preview renderer, whose OnDestroy disposes its
        /// camera, clone and texture (which live outside the canvas).
        /// </summary>
        public static void Close()
        {
            if (_canvasObject != null)
                Object.Destroy(_canvasObject);

            _canvasObject = null;
            _dragon = null;
        }

        /// <summary>
        /// Called every frame by the input handler; keeps the shown values current. The inventory
        /// grid is left alone here, since rebuilding it would cut short a drag in progress.
        /// </summary>
        public static void Update()
        {
            if (!IsOpen || _dragon == null)
                return;

            UpdateTexts();
        }

        /// <summary>
        /// Refreshes the texts and the inventory grid at once, e.g. after a feed took an item.
        /// </summary>
        public static void RefreshDragonInfo()
        {
            if (!IsOpen || _dragon == null)
                return;

            UpdateTexts();

            if (_inventoryPanel != null)
                _inventoryPanel.Refresh();
        }

        public static void SetWindowPosition(Vector2 position)
        {
            _windowPosition = position;

            if (_windowRect != null)
                _windowRect.anchoredPosition = position;
        }

        private static void UpdateTexts()
        {
            Character dragon = _dragon!;
            string name = dragon.GetHoverName();

            _nameText!.text = name;
            _nameText.color = GetNameColor(dragon);

            _healthText!.text =
                "Health: " + Mathf.CeilToInt(dragon.GetHealth()) + " / " +
                Mathf.CeilToInt(dragon.GetMaxHealth());

            Tameable tameable = dragon.GetComponent<Tameable>();
            _hungerText!.text =
                "Hunger: " + (tameable == null ? "-" : tameable.IsHungry() ? "Hungry" : "Fed");

            _behaviourText!.text =
                "Behaviour: " + (DragonDocileModePatch.IsDocile(dragon) ? "Passive" : "Aggressive");

            _foodText!.text = "Preferred food: " + GetPreferredFoods(dragon);
            _feedText!.text = "Drop food here to feed " + name;
        }

        /// <summary>
        /// Lists the prefab names of the AI's consume items; "none" when there is no AI or list.
        /// </summary>
        private static string GetPreferredFoods(Character dragon)
        {
            MonsterAI monsterAI = dragon.GetComponent<MonsterAI>();
            List<string> names = new List<string>();

            if (monsterAI != null && monsterAI.m_consumeItems != null)
            {
                foreach (ItemDrop food in monsterAI.m_consumeItems)
                {
                    if (food != null)
                        names.Add(food.name);
                }
            }

            return names.Count == 0 ? "none" : string.Join(", ", names);
        }

        /// <summary>
        /// Reads the stored RRGGBB the way the HUD does: missing or unparsable gives the default.
        /// </summary>
        private static Color GetNameColor(Character dragon)
        {
            ZNetView view = dragon.GetComponent<ZNetView>();
            string hex = DefaultNameColorHex;

            if (view != null && view.IsValid() && view.GetZDO() != null)
                hex = view.GetZDO().GetString(DragonNameColorKey, DefaultNameColorHex).TrimStart('#');

            if (!ColorUtility.TryParseHtmlString("#" + hex, out Color color))
                ColorUtility.TryParseHtmlString("#" + DefaultNameColorHex, out color);

            color.a = 1f;
            return color;
        }

        /// <summary>
        /// Stores the chosen RRGGBB on the pet's ZDO after claiming ownership.
        /// </summary>
        private static void SetNameColor(string hex)
        {
            if (_dragon == null)
                return;

            ZNetView view = _dragon.GetComponent<ZNetView>();

            if (view == null || !view.IsValid())
                return;

            view.ClaimOwnership();
            view.GetZDO().Set(DragonNameColorKey, hex);
            UpdateTexts();
        }

        /// <summary>
        /// Behaviour applies to humanoid pets only, as the docile mode reads them.
        /// </summary>
        private static void SetBehaviour(bool docile)
        {
            if (_dragon is Humanoid humanoid)
            {
                DragonDocileModePatch.SetDocile(humanoid, docile);
                UpdateTexts();
            }
        }

        /// <summary>
        /// Left column: name, preview and stats; right column: inventory, feeding area and name
        /// colours. Components whose Awake looks up the parent canvas are added after parenting.
        /// </summary>
        private static void BuildWindow()
        {
            _canvasObject = new GameObject(
                "BetterRiding_DragonManagementCanvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));

            Canvas canvas = _canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;

            // Laid out for 1920x1080 and scaled to the screen; the drag handler divides mouse
            // movement by the resulting scale factor.
            CanvasScaler scaler = _canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject window = new GameObject("DragonManagementWindow", typeof(RectTransform), typeof(Image));
            window.transform.SetParent(_canvasObject.transform, false);

            _windowRect = window.GetComponent<RectTransform>();
            _windowRect.anchorMin = new Vector2(0.5f, 0.5f);
            _windowRect.anchorMax = new Vector2(0.5f, 0.5f);
            _windowRect.pivot = new Vector2(0.5f, 0.5f);
            _windowRect.sizeDelta = WindowSize;
            _windowRect.anchoredPosition = _windowPosition;
            window.GetComponent<Image>().color = new Color(0.1f, 0.09f, 0.08f, 0.95f);

            window.AddComponent<DragonWindowDragHandler>();

            Transform root = window.transform;

            _nameText = CreateText(root, "Name", new Vector2(20f, 12f), new Vector2(560f, 32f), 24);
            CreateText(root, "Hint", new Vector2(600f, 18f), new Vector2(250f, 24f), 14).text = "Ctrl + drag to move";

            CreateButton(root, "X", new Vector2(870f, 12f), new Vector2(32f, 32f), new Color(0.45f, 0.12f, 0.1f, 1f))
                .onClick.AddListener(() => Close());

            // Preview: the renderer lives on the window and draws into this image.
            RawImage previewImage = CreateRect(root, "Preview", new Vector2(20f, 56f), new Vector2(300f, 300f))
                .gameObject.AddComponent<RawImage>();

            window.AddComponent<DragonPreviewRenderer>().Initialize(previewImage, _dragon!);

            _healthText = CreateText(root, "Health", new Vector2(20f, 366f), new Vector2(300f, 24f), 16);
            _hungerText = CreateText(root, "Hunger", new Vector2(20f, 392f), new Vector2(300f, 24f), 16);
            _behaviourText = CreateText(root, "Behaviour", new Vector2(20f, 418f), new Vector2(300f, 24f), 16);
            _foodText = CreateText(root, "Food", new Vector2(20f, 444f), new Vector2(300f, 76f), 14);

            CreateButton(root, "Passive", new Vector2(20f, 530f), new Vector2(145f, 40f), new Color(0.2f, 0.35f, 0.2f, 1f))
                .onClick.AddListener(() => SetBehaviour(true));

            CreateButton(root, "Aggressive", new Vector2(175f, 530f), new Vector2(145f, 40f), new Color(0.45f, 0.15f, 0.12f, 1f))
                .onClick.AddListener(() => SetBehaviour(false));

            // Inventory: the panel places its grid 18 in and 55 down inside this section.
            RectTransform inventoryRect = CreateRect(root, "Inventory", new Vector2(344f, 56f), new Vector2(556f, 370f));
            inventoryRect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            CreateText(inventoryRect, "InventoryTitle", new Vector2(18f, 15f), new Vector2(520f, 28f), 18).text = "Inventory";

            _inventoryPanel = inventoryRect.gameObject.AddComponent<DragonInventoryPanel>();
            _inventoryPanel.Initialize(inventoryRect);
            Player player = Player.m_localPlayer;
            _inventoryPanel.SetInventory(player != null ? player.GetInventory() : null);

            // Feeding area: items released over it while the game's inventory drag is active feed
            // the pet.
            RectTransform feedRect = CreateRect(root, "FeedingArea", new Vector2(344f, 436f), new Vector2(556f, 64f));
            feedRect.gameObject.AddComponent<Image>().color = new Color(0.3f, 0.22f, 0.1f, 0.9f);
            _feedText = CreateText(feedRect, "FeedText", new Vector2(0f, 0f), new Vector2(556f, 64f), 16);
            _feedText.alignment = TextAnchor.MiddleCenter;
            feedRect.gameObject.AddComponent<DragonFoodDropTarget>().SetDragon(_dragon!);

            CreateText(root, "NameColorTitle", new Vector2(344f, 512f), new Vector2(200f, 24f), 16).text = "Name colour";

            for (int i = 0; i < NameColors.Length; i++)
            {
                string hex = NameColors[i];
                ColorUtility.TryParseHtmlString("#" + hex, out Color color);

                Button button = CreateButton(root, "", new Vector2(344f + (i * 46f), 540f), new Vector2(38f, 38f), color);
                button.name = "NameColor_" + hex;
                button.onClick.AddListener(() => SetNameColor(hex));
            }
        }

        /// <summary>
        /// A rect anchored at its parent's top-left corner; position is measured right and down
        /// from that corner.
        /// </summary>
        private static RectTransform CreateRect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(position.x, -position.y);
            rect.sizeDelta = size;

            return rect;
        }

        /// <summary>
        /// Texts never catch raycasts, so clicks and drops reach the images beneath them.
        /// </summary>
        private static Text CreateText(Transform parent, string name, Vector2 position, Vector2 size, int fontSize)
        {
            Text text = CreateRect(parent, name, position, size).gameObject.AddComponent<Text>();
            text.font = _font;
            text.fontSize = fontSize;
            text.color = Color.white;
            text.alignment = TextAnchor.UpperLeft;
            text.raycastTarget = false;

            return text;
        }

        private static Button CreateButton(Transform parent, string label, Vector2 position, Vector2 size, Color color)
        {
            RectTransform rect = CreateRect(parent, "Button_" + label, position, size);

            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;

            Button button = rect.gameObject.AddComponent<Button>();

            if (!string.IsNullOrEmpty(label))
            {
                Text text = CreateText(rect, "Label", Vector2.zero, size, 16);
                text.alignment = TextAnchor.MiddleCenter;
                text.text = label;
            }

            return button;
        }
    }
}
