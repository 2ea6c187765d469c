using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WelbeRio
{
    [BepInPlugin("local.daltelix.characterpanel", "Saga Vitals", "3.0.1"), BepInDependency("local.daltelix.panelui")]
    public sealed class WelbeRio : BaseUnityPlugin
    {
        const float HealthY = 30f, StaminaY = 72f, BarX = 190f, BarHeight = 28f;
        sealed class BarBoost
        {
            public Image Icon, Wipe;
            public TMP_Text Value;
            public readonly SagaBoostWipe Clock = new SagaBoostWipe();
        }
        sealed class BarTextStroke
        {
            public TMP_Text Value;
            public readonly List<TMP_Text> Copies = new List<TMP_Text>();
        }
        static readonly FieldInfo barBoostTimer = AccessTools.Field(typeof(Player), "m_foodUpdateTimer");
        BarBoost[] barBoosts;
        float toolEquippedAt = -1f;
        ConfigEntry<bool> enabledPanel, previewEnabled, showPower;
        ConfigEntry<float> scale, bottomMargin, barWidth;
        Hud hud;
        List<BarTextStroke> strokes = new List<BarTextStroke>();
        SagaPanelAppearance appearance;
        ConfigEntry<bool> hideForTools;
        ConfigEntry<float> toolHideDelay;
        Image panelBackground, panelTop, panelBottom, panelLeft, panelRight, panelHeader;
        TMP_Text panelTitle;
        Dictionary<GameObject, bool> nativeStamina = new Dictionary<GameObject, bool>();
        GameObject canvasObject;
        RectTransform root;
        public static Rect HealthBarScreenRect;
        public static Vector2 HealingPopupScreenPosition;
        public static bool HealthBarVisible;
        Image health, stamina, ghost, marker;
        TMP_Text hpValue, staminaValue, nextHeal, ghostValue;
        RectTransform eitrRoot, adrenalineRoot, weightRoot;
        Image weightFill;
        TMP_Text weightValue;
        ConfigEntry<bool> showWeight;
        Image eitr, adrenaline;
        TMP_Text eitrValue, adrenalineValue;
        float lastMaxEitr, lastMaxAdrenaline;
        float builtWidth;
        RectTransform nativePower;
        Vector2 originalPowerPosition;
        Vector3 originalPowerScale;
        CanvasGroup powerVisibility;
        float originalPowerAlpha;
        readonly Dictionary<CanvasGroup, float> hidden = new Dictionary<CanvasGroup, float>();
        readonly List<CanvasGroup> createdGroups = new List<CanvasGroup>();
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        bool failed;
        Sprite rounded, gradient;
        static WelbeRio instance;
        Harmony harmony;
        void BuildBarBoosts(Image heart, Image lightning)
        {
            barBoosts = new BarBoost[2];
            Image[] icons = new Image[] { heart, lightning };
            for (int index = 0; index < 2; index++)
            {
                Image icon = icons[index];
                Texture2D iconTexture = icon.sprite.texture;
                Color[] iconPixels = iconTexture.GetPixels();
                int iw = iconTexture.width;
                int ih = iconTexture.height;
                Sprite wipeSprite = MakeSprite(iw, ih, (x, y) =>
                {
                    int px = Mathf.Clamp((int)(x * iw), 0, iw - 1);
                    int py = Mathf.Clamp((int)(y * ih), 0, ih - 1);
                    Color pixel = iconPixels[py * iw + px];
                    return new Color(0.45f, 0.45f, 0.45f, pixel.a);
                }, false);
                Image wipe = ImageNode("Food bonus decrease wipe", icon.transform, 0f, 0f, icon.rectTransform.rect.width, icon.rectTransform.rect.height, new Color(1f, 1f, 1f, 0.85f), wipeSprite);
                wipe.rectTransform.anchorMin = Vector2.zero;
                wipe.rectTransform.anchorMax = Vector2.one;
                wipe.rectTransform.offsetMin = wipe.rectTransform.offsetMax = Vector2.zero;
                wipe.type = Image.Type.Filled;
                wipe.fillMethod = Image.FillMethod.Radial360;
                wipe.fillOrigin = (int)Image.Origin360.Top;
                wipe.fillClockwise = true;
                wipe.fillAmount = 0f;
                TMP_Text value = Text(index == 0 ? "Food health bonus" : "Food stamina bonus", root, 99f, index == 0 ? HealthY : StaminaY, 43f, BarHeight, 15f, new Color(0.35f, 1f, 0.4f, 1f));
                value.alignment = TextAlignmentOptions.Right;
                AddBarTextStroke(value);
                barBoosts[index] = new BarBoost { Icon = icon, Wipe = wipe, Value = value };
            }
        }
        void UpdateBarBoosts(Player player)
        {
            if (barBoosts == null)
                return;
            List<Player.Food> foods = player.GetFoods();
            double elapsed = barBoostTimer == null ? 0.0 : (float)barBoostTimer.GetValue(player);
            double observedAt = 0.0;
            foreach (Player.Food food in foods)
                observedAt += food.m_time;
            for (int index = 0; index < 2; index++)
            {
                SagaFoodBoostForecast.Food[] calculation = new SagaFoodBoostForecast.Food[foods.Count];
                for (int item = 0; item < foods.Count; item++)
                {
                    Player.Food food = foods[item];
                    ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
                    calculation[item] = new SagaFoodBoostForecast.Food
                    {
                        Remaining = food.m_time,
                        Duration = shared.m_foodBurnTime,
                        Base = index == 0 ? shared.m_food : shared.m_foodStamina,
                        Current = index == 0 ? food.m_health : food.m_stamina
                    };
                }
                int bonus = SagaFoodBoostForecast.Bonus(calculation);
                double zeroAt;
                int period;
                bool stable = SagaFoodBoostForecast.Predict(calculation, elapsed, 1.0, out zeroAt, out period);
                BarBoost boost = barBoosts[index];
                boost.Value.text = bonus > 0 ? "+" + bonus.ToString(CultureInfo.InvariantCulture) : "";
                float amount = boost.Clock.Update(bonus, observedAt, zeroAt, stable);
                boost.Wipe.fillAmount = amount;
                boost.Icon.color = new Color(1f, 1f, 1f, 1f - 0.25f * amount);
            }
        }
        float DesiredBarWidth { get { return appearance.Size(new Vector2(barWidth.Value, 104f), 240f, 104f).x / appearance.Scale; } }
        public struct StaminaSnapshot
        {
            public bool Valid;
            public float Value, Maximum;
        }
        static void BeforeStats(Player __instance, out StaminaSnapshot __state)
        {
            __state = default(StaminaSnapshot);
            if (instance == null || __instance != Player.m_localPlayer)
                return;
            __state.Valid = true;
            __state.Value = __instance.GetStamina();
            __state.Maximum = __instance.GetMaxStamina();
        }
        static void AfterStats(Player __instance, float __0, StaminaSnapshot __state)
        {
            if (instance == null || !__state.Valid)
                return;
            instance.refill.Observe(Time.unscaledTime, __state.Value, __instance.GetStamina(), __state.Maximum, __instance.GetMaxStamina(), __0);
        }
        readonly DALTELIXStaminaRate refill = new DALTELIXStaminaRate();
        RectTransform refillRoot;
        TMP_Text refillValue, healthRateValue;
        float healthRateAlpha;
        CanvasGroup healthRateGroup;
        CanvasGroup refillGroup;
        float refillAlpha;
        void UpdateRefill(float stamina, float maximum)
        {
            bool show = refill.Visible(Time.unscaledTime) && stamina < maximum - 0.001f;
            refillAlpha = Mathf.MoveTowards(refillAlpha, show ? 1f : 0f, Time.unscaledDeltaTime / (show ? 0.15f : 0.4f));
            if (show)
                refillValue.text = "+" + refill.Rate.ToString("0.0", CultureInfo.InvariantCulture) + "/s";
            float empty = show && maximum > 0f ? 1f - Mathf.Clamp01(stamina / maximum) : 0f;
            Color target = Color.Lerp(new Color(0.62f, 0.52f, 0.18f, 1f), new Color(1f, 0.95f, 0.32f, 1f), empty);
            refillValue.color = Color.Lerp(refillValue.color, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.2f));
            refillGroup.alpha = refillAlpha;
            refillRoot.anchoredPosition = new Vector2(BarX + builtWidth + 12f, -72f);
        }
        void Awake()
        {
            instance = this;
            appearance = new SagaPanelAppearance(Config, true);
            toolHideDelay = Config.Bind("Display", "Build Tool Hide Delay", 0f, new ConfigDescription("Seconds after equipping a hoe or cultivator before vitals hide.", new AcceptableValueRange<float>(0f, 30f)));
            hideForTools = Config.Bind("Display", "Hide While Using Build Tools", true, "Hide the vitals panel while a hoe or cultivator is equipped. Automatically restore it on switching away. F1 preview stays visible.");
            harmony = new Harmony("local.daltelix.characterpanel.refill");
            harmony.Patch(AccessTools.Method(typeof(Player), "UpdateStats", new Type[] { typeof(float) }), prefix: new HarmonyMethod(typeof(WelbeRio), "BeforeStats"), postfix: new HarmonyMethod(typeof(WelbeRio), "AfterStats"));
            PatchFeedback();
            showWeight = Config.Bind("Display", "Show Carry Weight", true, "Show current inventory weight and maximum carrying capacity beneath the resource bars.");
            enabledPanel = Config.Bind("Display", "Enabled", true, "Use the bottom-center health, stamina, eitr and adrenaline HUD.");
            scale = Config.Bind("Display", "Scale", 1f, new ConfigDescription("HUD size.", new AcceptableValueRange<float>(0.6f, 2f)));
            bottomMargin = Config.Bind("Display", "Bottom Margin", 122f, new ConfigDescription("Pixels between the HUD and bottom screen edge.", new AcceptableValueRange<float>(0f, 400f)));
            barWidth = Config.Bind("Display", "Bar Width", 380f, new ConfigDescription("Width of each bar before scaling.", new AcceptableValueRange<float>(240f, 640f)));
            previewEnabled = Config.Bind("Display", "Next Heal Preview", true, "Show the full incoming healing amount immediately, with its existing tick timer.");
            showPower = Config.Bind("Display", "Show Forsaken Power", true, "Show selected power and ready/cooldown status to the left.");
            Logger.LogInfo("Bottom-center 2D vitals enabled. No portrait renderer, lights, camera or inventory assets.");
        }
        RectTransform Node(string name, Transform parent, float x, float y, float w, float h)
        {
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }
        Image ImageNode(string name, Transform parent, float x, float y, float w, float h, Color color, Sprite sprite)
        {
            Image image = Node(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
            image.color = color;
            image.sprite = sprite;
            image.raycastTarget = false;
            if (sprite == rounded)
                image.type = Image.Type.Sliced;
            return image;
        }
        TMP_Text Text(string name, Transform parent, float x, float y, float w, float h, float size, Color color)
        {
            TextMeshProUGUI text = Node(name, parent, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = hud.m_healthText.font;
            text.fontSize = size;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.color = color;
            text.raycastTarget = false;
            text.richText = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = size;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }
        void AddBarTextStroke(TMP_Text value)
        {
            BarTextStroke stroke = new BarTextStroke { Value = value };
            for (int i = 0; i < 8; i++)
            {
                TMP_Text copy = Instantiate(value.gameObject, value.transform.parent).GetComponent<TMP_Text>();
                copy.name = value.name + " black outline " + i;
                copy.color = Color.black;
                copy.raycastTarget = false;
                copy.transform.SetSiblingIndex(value.transform.GetSiblingIndex());
                stroke.Copies.Add(copy);
            }
            strokes.Add(stroke);
        }
        void UpdateBarTextStrokes(float factor)
        {
            float offset = 1f / Mathf.Max(0.01f, factor);
            foreach (BarTextStroke stroke in strokes)
            {
                int item = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0)
                            continue;
                        TMP_Text copy = stroke.Copies[item++];
                        copy.text = stroke.Value.text;
                        copy.rectTransform.sizeDelta = stroke.Value.rectTransform.sizeDelta;
                        copy.rectTransform.anchoredPosition = stroke.Value.rectTransform.anchoredPosition + new Vector2(dx * offset, dy * offset);
                    }
            }
        }
        Sprite MakeSprite(int width, int height, Func<float, float, Color> sample, bool sliced)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = sample((x + 0.5f) / width, (y + 0.5f) / height);
            texture.SetPixels(pixels); texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, sliced ? new Vector4(8, 8, 8, 8) : Vector4.zero);
            owned.Add(sprite); owned.Add(texture); return sprite;
        }
        Sprite MakeWeightIcon()
        {
            Sprite sprite = MakeSprite(24, 28, (x, y) =>
            {
                int px = Mathf.FloorToInt(x * 24f), py = Mathf.FloorToInt(y * BarHeight);
                int[] half = new int[] { 0, 0, 7, 9, 10, 10, 10, 10, 9, 9, 8, 8, 7, 7, 6, 5, 4, 3, 3, 4, 4, 5, 6, 6, 0, 0, 0, 0 };
                int width = half[py];
                int distance = Mathf.Abs(px * 2 - 23);
                if (width == 0 || distance >= width * 2)
                    return Color.clear;
                if (distance >= (width - 1) * 2 || py == 2 || py == 23 || half[Mathf.Max(0, py - 1)] * 2 <= distance || half[Mathf.Min(27, py + 1)] * 2 <= distance)
                    return new Color(0.1f, 0.065f, 0.035f, 1f);
                if (py == 18 || py == 19)
                    return new Color(0.29f, 0.15f, 0.055f, 1f);
                if (py > 19 && (px == 9 || px == 13))
                    return new Color(0.38f, 0.2f, 0.075f, 1f);
                if (py > 5 && py < 13 && (px == 6 || px == 7))
                    return new Color(1f, 0.72f, 0.36f, 1f);
                return Color.Lerp(new Color(0.65f, 0.34f, 0.12f, 1f), new Color(0.94f, 0.6f, 0.25f, 1f), 1f - x);
            }, false);
            sprite.texture.filterMode = FilterMode.Point;
            return sprite;
        }
        bool InsideBolt(float x, float y)
        {
            Vector2[] p = new Vector2[]
            {
                new Vector2(.55f,1f), new Vector2(.18f,.48f), new Vector2(.46f,.48f), new Vector2(.31f,0f),
                new Vector2(.86f,.61f), new Vector2(.57f,.61f), new Vector2(.77f,1f)
            };
            bool inside = false;
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                if ((p[i].y > y) != (p[j].y > y) && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                    inside = !inside;
            return inside;
        }
        Image Bar(string name, float y, Color color, Transform parent = null)
        {
            ImageNode(name + " shadow", parent == null ? root : parent, BarX - 2f, y - 2f, builtWidth + 4f, BarHeight + 4f, new Color(0, 0, 0, .8f), rounded);
            ImageNode(name + " gold edge", parent == null ? root : parent, BarX, y, builtWidth, BarHeight, new Color(.7f, .47f, .2f), rounded);
            ImageNode(name + " inner iron", parent == null ? root : parent, BarX + 2, y + 2, builtWidth - 4f, BarHeight - 4f, new Color(.055f, .07f, .07f, .95f), rounded);
            var fill = ImageNode(name + " fill", parent == null ? root : parent, BarX + 4, y + 4, builtWidth - 8f, BarHeight - 8f, color, gradient); return fill;
        }
        RectTransform Resource(string name, Color color, out Image fill, out TMP_Text value)
        {
            RectTransform group = Node(name + " row", root, 0, 114f, BarX + builtWidth, 42f);
            fill = Bar(name, 0f, color, group);
            value = Text(name + " amount", group, BarX + 4f, 0f, builtWidth - 8f, BarHeight, 22f, Color.white);
            AddBarTextStroke(value);
            return group;
        }
        void UpdateResource(RectTransform group, Image fill, TMP_Text text, string name, float current, float maximum, float y)
        {
            group.anchoredPosition = new Vector2(0f, -y); maximum = Mathf.Max(1f, maximum); current = Mathf.Clamp(current, 0f, maximum);
            fill.rectTransform.sizeDelta = new Vector2((builtWidth - 8f) * current / maximum, BarHeight - 8f);
            text.text = name + "  " + Mathf.CeilToInt(current) + " / " + Mathf.CeilToInt(maximum);
        }
        void UpdateWeight(Player player, float y)
        {
            float weight = Mathf.Max(0f, player.GetInventory().GetTotalWeight()), maximum = Mathf.Max(1f, player.GetMaxCarryWeight());
            weightRoot.anchoredPosition = new Vector2(0f, -y);
            weightFill.rectTransform.sizeDelta = new Vector2((builtWidth - 8f) * Mathf.Clamp01(weight / maximum), BarHeight - 8f);
            weightFill.color = weight > maximum ? new Color(1f, 0.22f, 0.12f, 1f) : weight >= maximum * 0.85f ? new Color(1f, 0.72f, 0.22f, 1f) : new Color(0.56f, 0.48f, 0.32f, 1f);
            weightValue.text = weight.ToString("0.#", CultureInfo.InvariantCulture) + " / " + maximum.ToString("0.#", CultureInfo.InvariantCulture);
        }
        void DisableNativeStamina(GameObject obj)
        {
            if (obj == null)
                return;
            if (!nativeStamina.ContainsKey(obj))
                nativeStamina.Add(obj, obj.activeSelf);
            if (obj.activeSelf)
                obj.SetActive(false);
        }
        void HideNativeStamina()
        {
            DisableNativeStamina(hud.m_staminaBar2Root.gameObject);
            if (hud.m_staminaBar2Fast != null && !hud.m_staminaBar2Fast.transform.IsChildOf(hud.m_staminaBar2Root))
                DisableNativeStamina(hud.m_staminaBar2Fast.gameObject);
            if (hud.m_staminaBar2Slow != null && !hud.m_staminaBar2Slow.transform.IsChildOf(hud.m_staminaBar2Root))
                DisableNativeStamina(hud.m_staminaBar2Slow.gameObject);
            if (hud.m_staminaText != null && !hud.m_staminaText.transform.IsChildOf(hud.m_staminaBar2Root))
                DisableNativeStamina(hud.m_staminaText.gameObject);
        }
        void Remember(GameObject obj)
        {
            CanvasGroup group = obj.GetComponent<CanvasGroup>();
            if (group == null) { group = obj.AddComponent<CanvasGroup>(); createdGroups.Add(group); }
            if (!hidden.ContainsKey(group)) hidden.Add(group, group.alpha);
        }
        void Initialize(Hud current)
        {
            Cleanup(); hud = current; builtWidth = DesiredBarWidth;
            canvasObject = new GameObject("DALTELIX_BottomVitalsCanvas", typeof(RectTransform), typeof(Canvas));
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 5;
            root = Node("DALTELIX_BottomVitals", canvasObject.transform, 0, 0, BarX + builtWidth, 104f);
            panelBackground = ImageNode("Vitals background", root, BarX - 54f, 0f, builtWidth + 316f, 104f, Color.clear, null);
            panelTop = ImageNode("Vitals top border", root, 0f, 0f, 1f, 1f, Color.clear, null);
            panelBottom = ImageNode("Vitals bottom border", root, 0f, 0f, 1f, 1f, Color.clear, null);
            panelLeft = ImageNode("Vitals left border", root, 0f, 0f, 1f, 1f, Color.clear, null);
            panelRight = ImageNode("Vitals right border", root, 0f, 0f, 1f, 1f, Color.clear, null);
            panelHeader = ImageNode("Vitals header", root, 0f, 0f, 1f, 1f, Color.clear, null);
            panelTitle = Text("Vitals title", root, BarX - 46f, -28f, 200f, 24f, 16f, Color.white);
            panelTitle.text = "Vitals";
            panelTitle.alignment = TextAlignmentOptions.Left;
            rounded = MakeSprite(32, 32, (x, y) => { float dx = Mathf.Max(Mathf.Abs(x - .5f) * 32 - 10, 0), dy = Mathf.Max(Mathf.Abs(y - .5f) * 32 - 10, 0); return new Color(1, 1, 1, Mathf.Clamp01(6 - Mathf.Sqrt(dx * dx + dy * dy))); }, true);
            gradient = MakeSprite(4, 32, (x, y) => { float v = Mathf.Lerp(.65f, 1f, y); return new Color(v, v, v, 1); }, false);
            Sprite heartSprite = MakeSprite(64, 64, (x, y) => { float dx = (x - .5f) * 2.7f, dy = (y - .46f) * 2.7f, p = dx * dx + dy * dy - 1; bool inside = p * p * p - dx * dx * dy * dy * dy <= 0; return new Color(1, .2f + y * .15f, .16f + y * .12f, inside ? 1f : 0f); }, false);
            Sprite lightningSprite = MakeSprite(48, 64, (x, y) => new Color(1, .65f + y * .3f, .15f + y * .25f, InsideBolt(x, y) ? 1f : 0f), false);
            Image heart = ImageNode("Heart", root, BarX - 43f, 29f, 32f, 32f, Color.white, heartSprite);
            Image lightning = ImageNode("Lightning", root, BarX - 40f, 69f, 26f, 35f, Color.white, lightningSprite);
            BuildBarBoosts(heart, lightning);
            health = Bar("Health", HealthY, new Color(.8f, .12f, .105f, 1)); ghost = ImageNode("Next heal segment", root, BarX + 4f, 34f, 0, BarHeight - 8f, new Color(1, .65f, .58f, .5f), gradient);
            marker = ImageNode("Next heal marker", root, BarX + 4f, BarHeight, 2, BarHeight + 4f, new Color(1, .77f, .37f, 1), null);
            stamina = Bar("Stamina", StaminaY, new Color(1, .72f, .12f, 1)); hpValue = Text("Health amount", root, BarX + 4f, HealthY, builtWidth - 8f, BarHeight, 22f, Color.white); staminaValue = Text("Stamina amount", root, BarX + 4f, StaminaY, builtWidth - 8f, BarHeight, 22f, Color.white);
            AddBarTextStroke(hpValue);
            AddBarTextStroke(staminaValue);
            eitrRoot = Resource("Eitr", new Color(.62f, .23f, .95f, 1), out eitr, out eitrValue);
            adrenalineRoot = Resource("Adrenaline", new Color(1, .36f, .075f, 1), out adrenaline, out adrenalineValue);
            weightRoot = Resource("Carry Weight", new Color(.56f, .48f, .32f, 1), out weightFill, out weightValue);
            ImageNode("Carry weight sack", weightRoot, BarX - 42f, -3f, 30f, 35f, Color.white, MakeWeightIcon());
            refillRoot = Node("Stamina refill rate", root, BarX + builtWidth + 12f, StaminaY, 110f, BarHeight);
            refillGroup = refillRoot.gameObject.AddComponent<CanvasGroup>(); refillGroup.alpha = 0f; refillGroup.blocksRaycasts = false;
            refillValue = Text("Refill per second", refillRoot, 0, 0, 110f, BarHeight, 19f, new Color(1, .86f, .38f, 1)); refillValue.alignment = TextAlignmentOptions.Left;
            AddBarTextStroke(refillValue);
            RectTransform healthRateRoot = Node("Health rate", root, BarX + builtWidth + 140f, HealthY, 110f, BarHeight);
            healthRateGroup = healthRateRoot.gameObject.AddComponent<CanvasGroup>(); healthRateGroup.alpha = 0f; healthRateGroup.blocksRaycasts = false;
            healthRateValue = Text("Health regeneration rate", healthRateRoot, 0, 0, 110f, BarHeight, 19f, new Color(.35f, 1f, .4f, 1f)); healthRateValue.alignment = TextAlignmentOptions.Left;
            AddBarTextStroke(healthRateValue);
            BuildFeedback();
            ghostValue = Text("Next heal amount", root, BarX, HealthY, 50f, BarHeight, 18f, Color.white);
            nextHeal = Text("Next heal countdown", root, BarX + builtWidth + 12f, HealthY, 70f, BarHeight, 17f, Color.white); nextHeal.alignment = TextAlignmentOptions.MidlineLeft;
            if (hud.m_eitrBarRoot != null) Remember(hud.m_eitrBarRoot.gameObject);
            if (hud.m_adrenalineBarRoot != null) Remember(hud.m_adrenalineBarRoot.gameObject);
            if (hud.m_eitrText != null && (hud.m_eitrBarRoot == null || !hud.m_eitrText.transform.IsChildOf(hud.m_eitrBarRoot))) Remember(hud.m_eitrText.gameObject);
            if (hud.m_adrenalineText != null && (hud.m_adrenalineBarRoot == null || !hud.m_adrenalineText.transform.IsChildOf(hud.m_adrenalineBarRoot))) Remember(hud.m_adrenalineText.gameObject);

            if (hud.m_healthPanel != null)
                foreach (Graphic graphic in hud.m_healthPanel.GetComponentsInChildren<Graphic>(true))
                {
                    Transform native = graphic.transform;
                    Transform power = hud.m_gpRoot != null ? hud.m_gpRoot.transform : null;
                    Transform statusRoot = hud.m_statusEffectListRoot;
                    if ((power != null && (native.IsChildOf(power) || power.IsChildOf(native))) || (statusRoot != null && (native.IsChildOf(statusRoot) || statusRoot.IsChildOf(native)))) continue;
                    Remember(graphic.gameObject);
                }
            Remember(hud.m_healthBarRoot.gameObject);
            if (!hud.m_healthText.transform.IsChildOf(hud.m_healthBarRoot)) Remember(hud.m_healthText.gameObject);
            Remember(hud.m_staminaBar2Root.gameObject);
            if (!hud.m_staminaText.transform.IsChildOf(hud.m_staminaBar2Root)) Remember(hud.m_staminaText.gameObject);
            Logger.LogInfo("Bottom-center 2D bars created; portrait rendering completely removed.");
        }
        bool ShouldHideForTool(Player player)
        {
            ItemDrop.ItemData item = player.RightItem;
            if (item == null) { toolEquippedAt = -1f; return false; }
            string name = item.m_dropPrefab == null ? item.m_shared.m_name : item.m_dropPrefab.name;
            bool tool = name.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!tool) { toolEquippedAt = -1f; return false; }
            if (toolEquippedAt < 0f) toolEquippedAt = Time.unscaledTime;
            return Time.unscaledTime - toolEquippedAt >= toolHideDelay.Value;
        }
        void LateUpdate()
        {
            HealthBarVisible = false;
            if (failed) return;
            try
            {
                Player player = Player.m_localPlayer;
                if (!enabledPanel.Value || player == null || Hud.instance == null)
                {
                    Hide();
                    return;
                }
                if (hud != Hud.instance || root == null || builtWidth != DesiredBarWidth)
                    Initialize(Hud.instance);
                bool visible = (SagaConfigPreview.Open || !hideForTools.Value || !ShouldHideForTool(player)) && appearance.InventoryVisible && (SagaConfigPreview.HudVisible(hud) || InventoryGui.IsVisible()) && !player.IsDead() && !SagaConfigPreview.MapVisible() && !SagaConfigPreview.StoreVisible() && !SagaConfigPreview.MenuVisible();
                root.gameObject.SetActive(visible);
                if (!visible)
                {
                    // Prevent inventory-hidden regeneration from becoming a stale
                    // spend/refill rate the moment the player returns.
                    refill.Reset();
                    refillAlpha = 0f;
                    healthRateAlpha = 0f;
                    pendingSpend = 0f;
                    pendingSpendUntil = 0f;
                    SuppressNativeVitals();
                    return;
                }

                float maxEitr = Mathf.Max(0f, player.GetMaxEitr());
                float eitrValue = Mathf.Max(0f, player.GetEitr());
                float maxAdrenaline = Mathf.Max(0f, player.GetMaxAdrenaline());
                float adrenalineValue = Mathf.Max(0f, player.GetAdrenaline());
                if (maxEitr > 0f) lastMaxEitr = maxEitr;
                if (maxAdrenaline > 0f) lastMaxAdrenaline = maxAdrenaline;
                bool showEitr = maxEitr > 0f || eitrValue > 0f;
                bool showAdrenaline = maxAdrenaline > 0f || adrenalineValue > 0f;
                eitrRoot.gameObject.SetActive(showEitr);
                adrenalineRoot.gameObject.SetActive(showAdrenaline);
                weightRoot.gameObject.SetActive(showWeight.Value);
                if (showWeight.Value)
                    UpdateWeight(player, 114 + (showEitr ? 42 : 0) + (showAdrenaline ? 42 : 0));
                float height = 104 + (showEitr ? 42 : 0) + (showAdrenaline ? 42 : 0) + (showWeight.Value ? 42 : 0);
                height = appearance.Size(new Vector2(builtWidth, height), 240f, height).y / appearance.Scale;
                root.sizeDelta = new Vector2(BarX + builtWidth, height);
                float panelX = BarX - 54f, panelWidth = builtWidth + 316f, titleHeight = appearance.HeaderHeight;
                SetPanelImage(panelBackground, panelX, -titleHeight, panelWidth, height + titleHeight, appearance.Background(1f));
                SetPanelImage(panelTop, panelX, -titleHeight, panelWidth, 1f, appearance.Border);
                SetPanelImage(panelBottom, panelX, height - 1f, panelWidth, 1f, appearance.Border);
                SetPanelImage(panelLeft, panelX, -titleHeight, 1f, height + titleHeight, appearance.Border);
                SetPanelImage(panelRight, panelX + panelWidth - 1f, -titleHeight, 1f, height + titleHeight, appearance.Border);
                SetPanelImage(panelHeader, panelX + 1f, -titleHeight + 1f, panelWidth - 2f, Mathf.Max(0f, titleHeight - 2f), appearance.ToolWindow ? Color.clear : appearance.Header);
                panelTitle.gameObject.SetActive(!appearance.ToolWindow);
                UpdateResource(eitrRoot, eitr, this.eitrValue, "Eitr", eitrValue, maxEitr > 0f ? maxEitr : Mathf.Max(lastMaxEitr, eitrValue), 114f);
                UpdateResource(adrenalineRoot, adrenaline, this.adrenalineValue, "Adrenaline", adrenalineValue, maxAdrenaline > 0f ? maxAdrenaline : Mathf.Max(lastMaxAdrenaline, adrenalineValue), showEitr ? 156f : 114f);

                float factor = Mathf.Min(scale.Value * appearance.Scale, Mathf.Min((Screen.width - 32) / Mathf.Max(BarX + builtWidth, builtWidth + 500f), Mathf.Max(.1f, (Screen.height - bottomMargin.Value - 16f) / (height + titleHeight))));
                root.localScale = Vector3.one * factor;
                float x = Mathf.Max(8f, Screen.width * 0.5f - (BarX + builtWidth * .5f) * factor);
                float y = Mathf.Max(8f + titleHeight * factor, Screen.height - bottomMargin.Value - height * factor);
                Rect placed = appearance.Position(new Rect(x, y, root.rect.width * factor, height * factor));
                x = placed.x;
                y = placed.y;
                root.anchoredPosition = new Vector2(x, -y);
                HealthBarScreenRect = new Rect(x + BarX * factor, y + HealthY * factor, builtWidth * factor, BarHeight * factor);
                HealingPopupScreenPosition = new Vector2(Mathf.Min(Screen.width - 58f, HealthBarScreenRect.xMax + 145f * factor), HealthBarScreenRect.y - 20f * factor);
                HealthBarVisible = true;

                foreach (KeyValuePair<CanvasGroup, float> pair in hidden)
                    if (pair.Key != null) pair.Key.alpha = 0f;
                HideNativeStamina();

                float maxHealth = Mathf.Max(1f, player.GetMaxHealth()), health = Mathf.Clamp(player.GetHealth(), 0f, maxHealth), maxStamina = Mathf.Max(1f, player.GetMaxStamina()), stamina = Mathf.Clamp(player.GetStamina(), 0f, maxStamina);
                float barWidth = builtWidth - 8f;
                this.health.rectTransform.sizeDelta = new Vector2(barWidth * health / maxHealth, BarHeight - 8f); this.stamina.rectTransform.sizeDelta = new Vector2(barWidth * stamina / maxStamina, BarHeight - 8f);
                hpValue.rectTransform.sizeDelta = new Vector2(barWidth, BarHeight); staminaValue.rectTransform.sizeDelta = new Vector2(barWidth, BarHeight);
                hpValue.text = Mathf.CeilToInt(health) + " / " + Mathf.CeilToInt(maxHealth); staminaValue.text = Mathf.CeilToInt(stamina) + " / " + Mathf.CeilToInt(maxStamina);
                UpdateRefill(stamina, maxStamina);
                UpdateFeedback(factor);
                UpdateBarBoosts(player);
                UpdateBarTextStrokes(factor);

                float seconds = float.PositiveInfinity, heal = 0f, detail = 0f, healPerSecond = 0f;
                DALTELIXPanelHealing.Predict(player, out seconds, out heal, out detail, out healPerSecond);
                healthRateAlpha = Mathf.MoveTowards(healthRateAlpha, healPerSecond > 0f && health < maxHealth - 0.001f ? 1f : 0f, Time.unscaledDeltaTime / 0.25f);
                if (healPerSecond > 0f)
                    healthRateValue.text = "+" + healPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + "/s";
                healthRateGroup.alpha = healthRateAlpha;
                if (!previewEnabled.Value)
                    heal = 0f;
                heal = DALTELIXHealForecast.Cap(heal, health, maxHealth);
                bool forecast = heal > 0f && !float.IsInfinity(seconds);
                ghost.enabled = marker.enabled = forecast;
                float healthEnd = BarX + 4f + barWidth * health / maxHealth;
                float currentSegment = barWidth * heal / maxHealth;
                ghost.rectTransform.anchoredPosition = new Vector2(healthEnd, -34f); ghost.rectTransform.sizeDelta = new Vector2(currentSegment, BarHeight - 8f);
                marker.rectTransform.anchoredPosition = new Vector2(Mathf.Min(BarX + builtWidth - 4f, healthEnd), -BarHeight);
                float hpTextHalf = hpValue.GetPreferredValues(hpValue.text).x * .5f + 6f;
                float staminaCenter = BarX + builtWidth * .5f;
                bool ghostOverlapsHpText = forecast && currentSegment >= 24f && (healthEnd + currentSegment < staminaCenter - hpTextHalf || healthEnd > staminaCenter + hpTextHalf);
                ghostValue.enabled = ghostOverlapsHpText;
                ghostValue.rectTransform.anchoredPosition = new Vector2(healthEnd, -30f);
                ghostValue.rectTransform.sizeDelta = new Vector2(currentSegment, BarHeight);
                ghostValue.text = "+" + heal.ToString("0.#", CultureInfo.InvariantCulture);
                nextHeal.enabled = forecast;
                nextHeal.text = forecast ? seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s" : "";
                if (SagaPanelUI.PowerOnHotbar)
                {
                    RestoreNativePower();
                    SetNativePowerHidden(true);
                }
                else
                {
                    SetNativePowerHidden(false);
                    DockNativePower(factor);
                }
            }
            catch (Exception error) { failed = true; Logger.LogError("Bottom vitals disabled; native HUD restored. " + error); Cleanup(); }
        }
        void SetNativePowerHidden(bool hide)
        {
            if (hud == null || hud.m_gpRoot == null)
                return;
            if (powerVisibility == null)
            {
                powerVisibility = hud.m_gpRoot.GetComponent<CanvasGroup>();
                if (powerVisibility == null)
                {
                    powerVisibility = hud.m_gpRoot.gameObject.AddComponent<CanvasGroup>();
                    createdGroups.Add(powerVisibility);
                }
                originalPowerAlpha = powerVisibility.alpha;
            }
            powerVisibility.alpha = hide ? 0f : originalPowerAlpha;
        }
        void SuppressNativeVitals()
        {
            foreach (KeyValuePair<CanvasGroup, float> pair in hidden)
                if (pair.Key != null)
                    pair.Key.alpha = 0f;
            HideNativeStamina();
            SetNativePowerHidden(true);
        }
        void RestoreNativePower()
        {
            if (nativePower == null) return;
            nativePower.anchoredPosition = originalPowerPosition;
            nativePower.localScale = originalPowerScale;
            nativePower = null;
        }
        void DockNativePower(float factor)
        {
            if (!showPower.Value || hud.m_gpRoot == null) { RestoreNativePower(); return; }
            RectTransform current = hud.m_gpRoot.transform as RectTransform;
            if (current == null) return;
            if (nativePower != current)
            {
                RestoreNativePower();
                nativePower = current;
                originalPowerPosition = current.anchoredPosition;
                originalPowerScale = current.localScale;
            }
            RectTransform powerParent = current.parent as RectTransform;
            if (powerParent == null) return;
            Bounds native = RectTransformUtility.CalculateRelativeRectTransformBounds(current, current);
            float nativeFactor = Mathf.Min(100f / Mathf.Max(1f, native.size.x), 103f / Mathf.Max(1f, native.size.y)) * factor;
            current.localScale = new Vector3(nativeFactor / Mathf.Max(.001f, Mathf.Abs(powerParent.lossyScale.x)), nativeFactor / Mathf.Max(.001f, Mathf.Abs(powerParent.lossyScale.y)), originalPowerScale.z);
            Canvas nativeCanvas = current.GetComponentInParent<Canvas>();
            Camera nativeCamera = nativeCanvas == null || nativeCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : nativeCanvas.worldCamera;
            Vector2 nativeScreen = RectTransformUtility.WorldToScreenPoint(nativeCamera, current.TransformPoint(native.center));
            Vector2 panelAnchor = RectTransformUtility.WorldToScreenPoint(null, root.TransformPoint(new Vector3(BarX - 148f, -51.5f, 0f)));
            Vector2 currentLocal, targetLocal;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(powerParent, nativeScreen, nativeCamera, out currentLocal) && RectTransformUtility.ScreenPointToLocalPointInRectangle(powerParent, panelAnchor, nativeCamera, out targetLocal))
                current.anchoredPosition += targetLocal - currentLocal;
        }
        void Restore(bool restoreStamina = true)
        {
            if (powerVisibility != null)
                powerVisibility.alpha = originalPowerAlpha;
            RestoreNativePower();
            if (restoreStamina)
            {
                foreach (KeyValuePair<GameObject, bool> pair in nativeStamina)
                    if (pair.Key != null)
                        pair.Key.SetActive(pair.Value);
                nativeStamina.Clear();
            }
            foreach (KeyValuePair<CanvasGroup, float> pair in hidden) if (pair.Key != null) pair.Key.alpha = pair.Value;
        }
        static void SetPanelImage(Image image, float x, float y, float width, float height, Color color)
        {
            image.rectTransform.anchoredPosition = new Vector2(x, -y);
            image.rectTransform.sizeDelta = new Vector2(width, height);
            image.color = color;
        }
        void Hide()
        {
            HealthBarVisible = false;
            refill.Reset();
            refillAlpha = 0f;
            healthRateAlpha = 0f;
            pendingSpend = 0f;
            pendingSpendUntil = 0f;
            if (root != null) root.gameObject.SetActive(false);
            bool suppress = enabledPanel.Value && hud != null && hud == Hud.instance;
            if (suppress)
                SuppressNativeVitals();
            else
                Restore();
        }
        void Cleanup()
        {
            refill.Reset();
            refillAlpha = 0f;
            healthRateAlpha = 0f;
            pendingSpend = 0f;
            pendingSpendUntil = 0f;
            Restore(); powerVisibility = null; hidden.Clear(); strokes.Clear(); lastMaxEitr = lastMaxAdrenaline = 0f;
            foreach (CanvasGroup group in createdGroups) if (group != null) Destroy(group); createdGroups.Clear();
            if (canvasObject != null) Destroy(canvasObject);
            root = null; hud = null; HealthBarVisible = false;
            foreach (UnityEngine.Object item in owned) if (item != null) Destroy(item); owned.Clear();
        }
        void OnDestroy()
        {
            Cleanup(); if (harmony != null) harmony.UnpatchSelf(); if (instance == this) instance = null;
        }
        sealed class SpendVisual { public RectTransform Root; public TMP_Text Text; public CanvasGroup Group; public float Amount, Born = -100f; }
        SpendVisual[] spendVisuals = new SpendVisual[5];
        int spendIndex; float emptyUntil, pendingSpend, pendingSpendUntil;
        void PatchFeedback()
        {
            harmony.Patch(AccessTools.Method(typeof(Player), "RPC_UseStamina"), prefix: new HarmonyMethod(typeof(WelbeRio), "BeforeSpend"), postfix: new HarmonyMethod(typeof(WelbeRio), "AfterSpend"));
            harmony.Patch(AccessTools.Method(typeof(Hud), "StaminaBarEmptyFlash"), postfix: new HarmonyMethod(typeof(WelbeRio), "EmptyFlash"));
        }
        public struct SpendSnapshot { public bool Valid; public float Stamina; }
        static void BeforeSpend(Player __instance, out SpendSnapshot __state)
        {
            __state = default(SpendSnapshot);
            if (instance == null || __instance != Player.m_localPlayer) return;
            __state.Valid = true; __state.Stamina = __instance.GetStamina();
        }
        static void AfterSpend(Player __instance, SpendSnapshot __state)
        {
            if (instance == null || !__state.Valid || instance.root == null || !instance.root.gameObject.activeInHierarchy) return;
            float amount = __state.Stamina - __instance.GetStamina();
            if (amount > .0001f && !float.IsInfinity(amount) && !float.IsNaN(amount))
            {
                // The previous sustained drain is no longer valid while it jumps
                // to a dash/attack cost, so keep that transition visibly instantaneous.
                instance.refill.Reset();
                instance.refillAlpha = 0f;
                instance.refillGroup.alpha = 0f;
                instance.QueueSpend(amount);
            }
        }
        static void EmptyFlash()
        {
            if (instance != null && instance.root != null && instance.root.gameObject.activeInHierarchy)
                instance.emptyUntil = Time.unscaledTime + .55f;
        }
        bool HasVisibleSpend()
        {
            if (pendingSpend > 0f) return true;
            foreach (SpendVisual spend in spendVisuals)
                if (spend != null && Time.unscaledTime - spend.Born < 1.2f) return true;
            return false;
        }
        void BuildFeedback()
        {
            emptyUntil = 0f; spendIndex = 0; pendingSpend = 0f; pendingSpendUntil = 0f;
            for (int i = 0; i < spendVisuals.Length; i++)
            {
                SpendVisual visual = new SpendVisual();
                visual.Root = Node("Stamina cost " + i, root, BarX + builtWidth + 140f, StaminaY, 110f, BarHeight);
                visual.Group = visual.Root.gameObject.AddComponent<CanvasGroup>(); visual.Group.alpha = 0f; visual.Group.blocksRaycasts = false;
                visual.Text = Text("Spent", visual.Root, 0f, 0f, 110f, BarHeight, 20f, new Color(1f, .12f, .08f, 1f)); visual.Text.alignment = TextAlignmentOptions.Left;
                AddBarTextStroke(visual.Text);
                spendVisuals[i] = visual;
            }
        }
        void FlushSpend()
        {
            if (pendingSpend <= 0f) return;
            ShowSpend(pendingSpend);
            pendingSpend = 0f;
            pendingSpendUntil = 0f;
        }
        void QueueSpend(float amount)
        {
            // Coalesce small continuous drains; larger costs still show their
            // exact amount immediately.
            if (pendingSpend > 0f && Time.unscaledTime >= pendingSpendUntil) FlushSpend();
            if (amount >= 1f)
            {
                FlushSpend();
                ShowSpend(amount);
                return;
            }
            if (pendingSpend <= 0f)
                pendingSpendUntil = Time.unscaledTime + .35f;
            pendingSpend += amount;
        }
        void ShowSpend(float amount)
        {
            SpendVisual visual = spendVisuals[spendIndex];
            if (visual == null) return;
            spendIndex = (spendIndex + 1) % spendVisuals.Length;
            visual.Amount = amount; visual.Born = Time.unscaledTime;
        }
        void UpdateFeedback(float factor)
        {
            if (pendingSpend > 0f && Time.unscaledTime >= pendingSpendUntil) FlushSpend();
            float flash = Mathf.Clamp01((emptyUntil - Time.unscaledTime) / .55f);
            staminaValue.color = Color.Lerp(Color.white, new Color(1f, .1f, .06f, 1f), Mathf.Min(1f, flash * 3f));
            float shake = flash > 0f ? Mathf.Sin((.55f - (emptyUntil - Time.unscaledTime)) * 55f) * 3f * flash / Mathf.Max(.1f, factor) : 0f;
            staminaValue.rectTransform.anchoredPosition = new Vector2(BarX + 4f + shake, -StaminaY);
            foreach (SpendVisual spend in spendVisuals)
            {
                float elapsed = Time.unscaledTime - spend.Born;
                spend.Group.alpha = elapsed < 0f || elapsed > 1.2f ? 0f : Mathf.Clamp01((1.2f - elapsed) / .45f);
                spend.Root.anchoredPosition = new Vector2(BarX + builtWidth + 140f, -72f + Mathf.Clamp(elapsed, 0f, 1.2f) * 12f);
                spend.Text.text = "-" + spend.Amount.ToString("0.#", CultureInfo.InvariantCulture);
            }
        }
    }
}
