// Stand-in only (not a Valheim name): the host's handle on the plain game stand-in: fresh state, the main menu, the world scene
// as the game's prefabs build it (HUD children, minimap, screens, the local player), creatures, and the player's own actions.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StandInGame
{
    private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();
    private static GameObject s_world;
    private static Container s_chest;

    public static void Reset()
    {
        Player.m_localPlayer = null;
        Character.ClearAll();
        Hud.instance = null; Minimap.instance = null; InventoryGui.instance = null; Menu.instance = null; StoreGui.instance = null;
        MessageHud.instance = null; DamageText.instance = null; EnvMan.instance = null; Game.instance = null; ObjectDB.instance = null;
        Game.m_foodRate = 1f;
        ZInput.instance = null;
        s_icons.Clear();
        s_world = null; s_chest = null;
        StandInNetwork.Reset();
    }

    public static void MainMenu()
    {
        if (s_world != null) Object.DestroyImmediate(s_world);
        s_world = null; s_chest = null;
        Player.m_localPlayer = null;
        StandInNetwork.Reset();
        StandInNetwork.BuildMainMenu();
    }

    // A small square icon of a colour of its own (from the name), as the game's sprites would be.
    public static Sprite Icon(string name)
    {
        if (s_icons.TryGetValue(name, out Sprite cached) && cached != null) return cached;
        int h = 17;
        foreach (char c in name) h = h * 31 + c;
        Color color = Color.HSVToRGB(((h & 0x7fffffff) % 360) / 360f, 0.6f, 0.9f);
        Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
        Color[] pixels = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
                pixels[y * 32 + x] = x < 2 || y < 2 || x > 29 || y > 29 ? new Color(0.1f, 0.08f, 0.05f, 1f) : color;
        texture.SetPixels(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        s_icons[name] = sprite;
        return sprite;
    }

    public static RectTransform Node(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
    {
        RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = r.pivot = anchor;
        r.anchoredPosition = position;
        r.sizeDelta = size;
        return r;
    }

    public static Image Image(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, Color color)
    {
        Image image = Node(name, parent, anchor, position, size).gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    public static TMP_Text Text(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, string text, float fontSize)
    {
        TMP_Text t = Node(name, parent, anchor, position, size).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = fontSize;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        return t;
    }

    private static Transform Stretch(string name, Transform parent)
    {
        RectTransform r = Node(name, parent, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        return r;
    }

    private static GuiBar Bar(string name, Transform parent, Vector2 anchor, Vector2 position, float width, float height, Color color)
    {
        Image back = Image(name, parent, anchor, position, new Vector2(width, height), new Color(0f, 0f, 0f, 0.6f));
        GuiBar bar = back.gameObject.AddComponent<GuiBar>();
        bar.m_width = width;
        bar.m_bar = Image("bar", back.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(width, height), color).rectTransform;
        return bar;
    }

    private static T Screen<T>(string name, Transform parent, out GameObject root) where T : MonoBehaviour
    {
        Transform holder = Stretch(name, parent);
        T screen = holder.gameObject.AddComponent<T>();
        root = Image("Root", holder, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700f, 420f), new Color(0.1f, 0.08f, 0.05f, 0.92f)).gameObject;
        Text("Title", root.transform, new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(600f, 36f), name, 28f);
        root.SetActive(false);
        return screen;
    }

    public static void EnterWorld(string playerName)
    {
        foreach (FejdStartup menu in Object.FindObjectsOfType<FejdStartup>(true)) Object.DestroyImmediate(menu.gameObject);
        if (s_world != null) Object.DestroyImmediate(s_world);
        StandInNetwork.StartServer();
        ZInput.Initialize();
        s_world = new GameObject("_GameMain");
        Transform world = s_world.transform;
        new GameObject("ObjectDB").AddComponent<ObjectDB>().transform.SetParent(world, false);
        new GameObject("Game").AddComponent<Game>().transform.SetParent(world, false);
        new GameObject("EnvMan").AddComponent<EnvMan>().transform.SetParent(world, false);
        GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.transform.SetParent(world, false);
        cameraObject.transform.position = new Vector3(0f, 2f, -6f);
        cameraObject.AddComponent<Camera>();

        GameObject gui = new GameObject("GUI", typeof(RectTransform));
        gui.transform.SetParent(world, false);
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        BuildHud(gui.transform);
        BuildMinimap(gui.transform);
        Stretch("DamageText", gui.transform).gameObject.AddComponent<DamageText>();
        MessageHud messages = Stretch("MessageHud", gui.transform).gameObject.AddComponent<MessageHud>();
        messages.m_messageCenterText = Text("CenterMessage", messages.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 200f), new Vector2(1000f, 50f), "", 32f);
        messages.m_messageText = Text("TopLeftMessage", messages.transform, new Vector2(0f, 1f), new Vector2(20f, -110f), new Vector2(500f, 30f), "", 20f);
        messages.m_messageText.alignment = TextAlignmentOptions.Left;
        InventoryGui inventory = Screen<InventoryGui>("Inventory", gui.transform, out GameObject playerGrid);
        inventory.m_player = (RectTransform)playerGrid.transform;
        inventory.m_weight = Text("Weight", playerGrid.transform, new Vector2(1f, 1f), new Vector2(-10f, -10f), new Vector2(120f, 30f), "", 20f);
        inventory.m_container = Image("Container", inventory.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 320f), new Vector2(700f, 200f), new Color(0.1f, 0.08f, 0.05f, 0.92f)).rectTransform;
        inventory.m_containerName = Text("Title", inventory.m_container, new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(600f, 36f), "", 28f);
        inventory.m_container.gameObject.SetActive(false);
        Menu pause = Screen<Menu>("Menu", gui.transform, out GameObject menuRoot);
        pause.m_root = menuRoot;
        StoreGui store = Screen<StoreGui>("Store", gui.transform, out GameObject storeRoot);
        store.m_rootPanel = storeRoot;

        GameObject playerObject = new GameObject(playerName, typeof(CapsuleCollider));
        playerObject.transform.SetParent(world, false);
        CapsuleCollider collider = playerObject.GetComponent<CapsuleCollider>();
        collider.height = 1.8f; collider.radius = 0.4f; collider.center = new Vector3(0f, 0.9f, 0f);
        playerObject.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(ZNet.GetUID()));
        playerObject.AddComponent<ZSyncAnimation>();
        Player player = playerObject.AddComponent<Player>();
        playerObject.AddComponent<Skills>();
        player.m_name = playerName;
        player.SetPlayerID(ZNet.GetUID(), playerName);
        Player.m_localPlayer = player;

        GameObject chest = new GameObject("piece_chest_wood");
        chest.transform.SetParent(world, false);
        chest.transform.position = new Vector3(1.5f, 0f, 1f);
        s_chest = chest.AddComponent<Container>();
        StandInNetwork.BuildChat().transform.SetParent(world, false);
    }

    private static void BuildHud(Transform gui)
    {
        Transform holder = Stretch("hud", gui);
        Hud hud = holder.gameObject.AddComponent<Hud>();
        Transform root = Stretch("hudroot", holder);
        hud.m_rootObject = root.gameObject;
        Vector2 bottomLeft = Vector2.zero, bottom = new Vector2(0.5f, 0f), topRight = Vector2.one, topLeft = new Vector2(0f, 1f), middle = new Vector2(0.5f, 0.5f);

        hud.m_healthPanel = Node("healthpanel", root, bottomLeft, new Vector2(30f, 30f), new Vector2(260f, 150f));
        hud.m_healthBarFast = Bar("Health", hud.m_healthPanel, topLeft, new Vector2(0f, 0f), 200f, 26f, new Color(0.8f, 0.1f, 0.1f));
        hud.m_healthBarRoot = (RectTransform)hud.m_healthBarFast.transform;
        hud.m_healthText = Text("HealthText", hud.m_healthBarRoot, middle, Vector2.zero, new Vector2(200f, 26f), "", 20f);
        hud.m_foodBaseBar = Image("FoodBaseBar", hud.m_healthPanel, topLeft, new Vector2(0f, -32f), new Vector2(200f, 8f), new Color(0f, 0f, 0f, 0.6f)).rectTransform;
        hud.m_foodBarRoot = Image("FoodBar", hud.m_healthPanel, topLeft, new Vector2(0f, -32f), new Vector2(0f, 8f), new Color(1f, 0.8f, 0.3f)).rectTransform;
        hud.m_foodIcon = Image("FoodIcon", hud.m_healthPanel, topLeft, new Vector2(206f, -26f), new Vector2(24f, 24f), Color.white);
        hud.m_foodIcon.sprite = Icon("fork");
        hud.m_foodText = Text("FoodText", hud.m_healthPanel, topLeft, new Vector2(232f, -28f), new Vector2(28f, 20f), "", 16f);
        hud.m_foodIcons = new Image[3]; hud.m_foodBars = new Image[3]; hud.m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            RectTransform food = Node("food" + i, hud.m_healthPanel, bottomLeft, new Vector2(i * 60f, 0f), new Vector2(52f, 72f));
            hud.m_foodIcons[i] = Image("foodicon", food, topLeft, Vector2.zero, new Vector2(52f, 52f), Color.white);
            hud.m_foodBars[i] = Image("foodbar", food, topLeft, new Vector2(0f, -52f), new Vector2(52f, 4f), new Color(1f, 0.8f, 0.3f));
            hud.m_foodBars[i].type = UnityEngine.UI.Image.Type.Filled;
            hud.m_foodBars[i].fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            hud.m_foodTime[i] = Text("time", food, bottomLeft, Vector2.zero, new Vector2(52f, 16f), "", 14f);
            food.gameObject.SetActive(false);
        }

        hud.m_staminaBar2Slow = Bar("StaminaSlow", root, bottom, new Vector2(-150f, 120f), 300f, 14f, new Color(0.6f, 0.5f, 0.1f));
        hud.m_staminaBar2Root = (RectTransform)hud.m_staminaBar2Slow.transform;
        hud.m_staminaBar2Fast = Bar("StaminaFast", hud.m_staminaBar2Root, bottomLeft, Vector2.zero, 300f, 14f, new Color(1f, 0.85f, 0.2f));
        hud.m_staminaText = Text("StaminaText", hud.m_staminaBar2Root, middle, Vector2.zero, new Vector2(300f, 14f), "", 12f);
        hud.m_staminaFlash = Image("StaminaEmptyFlash", hud.m_staminaBar2Root, middle, Vector2.zero, new Vector2(306f, 20f), new Color(1f, 0.3f, 0.2f, 0.5f));
        hud.m_staminaFlash.enabled = false;
        hud.m_eitrBarFast = Bar("EitrBar", root, bottom, new Vector2(-150f, 140f), 300f, 14f, new Color(0.6f, 0.25f, 0.95f));
        hud.m_eitrBarRoot = (RectTransform)hud.m_eitrBarFast.transform;
        hud.m_eitrText = Text("EitrText", hud.m_eitrBarRoot, middle, Vector2.zero, new Vector2(300f, 14f), "", 12f);
        hud.m_adrenalineBarFast = Bar("AdrenalineBar", root, bottom, new Vector2(-150f, 160f), 300f, 14f, new Color(1f, 0.4f, 0.1f));
        hud.m_adrenalineBarRoot = (RectTransform)hud.m_adrenalineBarFast.transform;
        hud.m_adrenalineText = Text("AdrenalineText", hud.m_adrenalineBarRoot, middle, Vector2.zero, new Vector2(300f, 14f), "", 12f);

        hud.m_gpRoot = Node("GuardianPower", root, bottomLeft, new Vector2(30f, 200f), new Vector2(64f, 90f));
        hud.m_gpIcon = Image("Icon", hud.m_gpRoot, topLeft, Vector2.zero, new Vector2(64f, 64f), Color.white);
        hud.m_gpName = Text("Name", hud.m_gpRoot, bottomLeft, Vector2.zero, new Vector2(64f, 22f), "", 14f);
        hud.m_gpCooldown = Text("TimeText", hud.m_gpIcon.transform, middle, Vector2.zero, new Vector2(64f, 24f), "", 18f);
        hud.m_gpRoot.gameObject.SetActive(false);

        hud.m_statusEffectListRoot = Node("StatusEffects", root, topRight, new Vector2(-20f, -270f), new Vector2(0f, 0f));
        RectTransform template = Node("SETemplate", hud.m_statusEffectListRoot, topRight, Vector2.zero, new Vector2(50f, 50f));
        Image("Icon", template, middle, Vector2.zero, new Vector2(46f, 46f), Color.white);
        Text("Name", template, new Vector2(0.5f, 0f), new Vector2(0f, -20f), new Vector2(90f, 18f), "", 13f);
        Text("TimeText", template, new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(50f, 16f), "", 14f);
        Image("Cooldown", template, middle, Vector2.zero, new Vector2(46f, 46f), new Color(0f, 0f, 0f, 0.5f)).gameObject.SetActive(false);
        template.gameObject.SetActive(false);
        hud.m_statusEffectTemplate = template;

        HotkeyBar bar = Node("HotKeyBar", root, topLeft, new Vector2(20f, -20f), new Vector2(560f, 70f)).gameObject.AddComponent<HotkeyBar>();
        Image element = Image("ElementPrefab", bar.transform, topLeft, Vector2.zero, new Vector2(64f, 64f), new Color(0f, 0f, 0f, 0.5f));
        Image("icon", element.transform, middle, Vector2.zero, new Vector2(48f, 48f), Color.white);
        Text("amount", element.transform, new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(60f, 16f), "", 14f);
        Text("binding", element.transform, topLeft, new Vector2(2f, -2f), new Vector2(16f, 16f), "", 14f);
        Image("equiped", element.transform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(64f, 4f), new Color(0.3f, 0.6f, 1f));
        element.gameObject.SetActive(false);
        bar.m_elementPrefab = element.gameObject;
    }

    private static void BuildMinimap(Transform gui)
    {
        Minimap map = Stretch("Minimap", gui).gameObject.AddComponent<Minimap>();
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Map" };
        Color[] pixels = new Color[64 * 64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (i / 64 + i % 64) % 16 < 8 ? new Color(0.3f, 0.5f, 0.2f) : new Color(0.35f, 0.55f, 0.25f);
        texture.SetPixels(pixels); texture.Apply();
        Image small = Image("small", map.transform, Vector2.one, new Vector2(-20f, -20f), new Vector2(210f, 210f), new Color(0f, 0f, 0f, 0.6f));
        map.m_smallRoot = small.gameObject;
        map.m_mapImageSmall = Node("map", small.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200f, 200f)).gameObject.AddComponent<RawImage>();
        map.m_mapImageSmall.texture = texture;
        map.m_biomeNameSmall = Text("biome", small.transform, new Vector2(0.5f, 0f), new Vector2(0f, -26f), new Vector2(200f, 24f), "Meadows", 18f);
        Image large = Image("large", map.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1600f, 900f), new Color(0f, 0f, 0f, 0.8f));
        map.m_largeRoot = large.gameObject;
        map.m_mapImageLarge = Node("map", large.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1560f, 860f)).gameObject.AddComponent<RawImage>();
        map.m_mapImageLarge.texture = texture;
        map.m_biomeNameLarge = Text("biome", large.transform, new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(400f, 40f), "Meadows", 30f);
        map.SetMapMode(Minimap.MapMode.Small);
    }

    // A creature of the wild: a hostile character with its AI, collider, animation and network object.
    public static Character SpawnCreature(string name, Vector3 position)
    {
        if (s_world == null) throw new System.InvalidOperationException("no world: enter the world first");
        GameObject go = new GameObject(name, typeof(CapsuleCollider));
        go.transform.SetParent(s_world.transform, false);
        go.transform.position = position;
        CapsuleCollider collider = go.GetComponent<CapsuleCollider>();
        collider.height = 1.8f; collider.radius = 0.5f; collider.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(ZNet.GetUID()));
        go.AddComponent<ZSyncAnimation>();
        Character character = go.AddComponent<Character>();
        character.m_name = name;
        go.AddComponent<BaseAI>();
        return character;
    }

    public static Character FindCharacter(string name)
    {
        List<Character> all = Character.GetAllCharacters();
        for (int i = all.Count - 1; i >= 0; i--)
            if (all[i] != null && !all[i].IsPlayer() && string.Equals(all[i].m_name, name, System.StringComparison.OrdinalIgnoreCase)) return all[i];
        throw new System.ArgumentException("no creature named " + name);
    }

    // The local player's attack landing on a target: a hit with the current weapon's skill, and that skill raised.
    public static void PlayerAttack(Character target, float damage, bool poison)
    {
        Player player = Player.m_localPlayer;
        HitData hit = new HitData();
        if (poison) hit.m_damage.m_poison = damage; else hit.m_damage.m_slash = damage;
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = (target.transform.position - player.transform.position).normalized;
        hit.m_skill = player.GetCurrentWeapon().m_shared.m_skillType;
        hit.SetAttacker(player);
        target.Damage(hit);
        player.RaiseSkill(hit.m_skill, 1f);
    }

    // A creature's attack landing on the local player (or any damage from the world when attacker is null).
    public static void HurtPlayer(float damage, bool poison, Character attacker)
    {
        Player player = Player.m_localPlayer;
        HitData hit = new HitData();
        if (poison) hit.m_damage.m_poison = damage; else hit.m_damage.m_blunt = damage;
        hit.m_point = player.GetCenterPoint();
        if (attacker != null) { hit.SetAttacker(attacker); hit.m_dir = (player.transform.position - attacker.transform.position).normalized; }
        player.Damage(hit);
    }

    // An item drop lying at the player's feet.
    public static GameObject Drop(string name, int count)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_world.transform, false);
        go.AddComponent<ItemDrop>().m_itemData = ObjectDB.instance.CreateItem(name, count);
        return go;
    }

    public static Container Chest() { if (s_chest == null) throw new System.InvalidOperationException("no world: enter the world first"); return s_chest; }
}
