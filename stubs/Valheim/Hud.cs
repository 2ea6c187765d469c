// Stand-in for Valheim's HUD and screens (plain game stand-in; the game cannot be had here): Hud, GuiBar, HotkeyBar, DamageText, MessageHud, Minimap, InventoryGui, Menu, StoreGui.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 200f;
    private float m_value = 1f, m_maxValue = 1f;
    public void SetValue(float value) { m_value = value; Apply(); }
    public void SetMaxValue(float max) { m_maxValue = max; Apply(); }
    /// <summary>
    /// This returns the set value at once. The game's GuiBar eases a smoothed value toward the
    /// target over time.
    /// </summary>
    public float GetSmoothValue() { return m_value; }
    private void Apply() { if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * Mathf.Clamp01(m_value / Mathf.Max(0.001f, m_maxValue)), m_bar.sizeDelta.y); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_healthPanel, m_healthBarRoot, m_foodBarRoot, m_foodBaseBar;
    public GuiBar m_healthBarFast;
    public TMP_Text m_healthText, m_foodText;
    public Image m_foodIcon;
    public Image[] m_foodBars = new Image[0];
    public Image[] m_foodIcons = new Image[0];
    public TMP_Text[] m_foodTime = new TMP_Text[0];
    public RectTransform m_staminaBar2Root;
    public GuiBar m_staminaBar2Fast, m_staminaBar2Slow;
    public TMP_Text m_staminaText;
    public Image m_staminaFlash;
    public RectTransform m_eitrBarRoot, m_adrenalineBarRoot;
    public GuiBar m_eitrBarFast, m_adrenalineBarFast;
    public TMP_Text m_eitrText, m_adrenalineText;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName, m_gpCooldown;
    public Image m_gpIcon;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 8;
    private List<RectTransform> m_statusEffects = new List<RectTransform>();
    private float m_staminaFlashTimer;
    private bool m_userHidden;
    public static bool IsUserHidden() { return instance != null && instance.m_userHidden; }
    public void SetVisible(bool visible) { if (visible != IsVisible()) m_rootObject.transform.localPosition = visible ? Vector3.zero : new Vector3(10000f, 0f, 0f); }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() { return m_rootObject != null && m_rootObject.activeInHierarchy && m_rootObject.transform.localPosition.x < 1000f; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_rootObject != null) m_rootObject.SetActive(player != null);
        if (player == null) return;
        if (Input.GetKeyDown(KeyCode.F3)) m_userHidden = !m_userHidden;
        SetVisible(!m_userHidden);
        UpdateBars(player);
        UpdateFood(player);
        UpdateGuardianPower(player);
        UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
        m_staminaFlashTimer -= Time.deltaTime;
        if (m_staminaFlash != null) m_staminaFlash.enabled = m_staminaFlashTimer > 0f;
    }

    private static string Whole(float v) { return Mathf.CeilToInt(v).ToString(CultureInfo.InvariantCulture); }

    private void UpdateBars(Player player)
    {
        m_healthBarFast.SetMaxValue(player.GetMaxHealth()); m_healthBarFast.SetValue(player.GetHealth());
        m_healthText.text = Whole(player.GetHealth());
        m_staminaBar2Fast.SetMaxValue(player.GetMaxStamina()); m_staminaBar2Fast.SetValue(player.GetStamina());
        m_staminaBar2Slow.SetMaxValue(player.GetMaxStamina()); m_staminaBar2Slow.SetValue(player.GetStamina());
        m_staminaText.text = Whole(player.GetStamina());
        m_eitrBarRoot.gameObject.SetActive(player.GetMaxEitr() > 0f);
        m_eitrBarFast.SetMaxValue(player.GetMaxEitr()); m_eitrBarFast.SetValue(player.GetEitr());
        m_eitrText.text = Whole(player.GetEitr());
        m_adrenalineBarRoot.gameObject.SetActive(player.GetMaxAdrenaline() > 0f);
        m_adrenalineBarFast.SetMaxValue(player.GetMaxAdrenaline()); m_adrenalineBarFast.SetValue(player.GetAdrenaline());
        m_adrenalineText.text = Whole(player.GetAdrenaline());
    }

    private void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        float total = 0f;
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            bool has = i < foods.Count;
            m_foodIcons[i].transform.parent.gameObject.SetActive(has);
            if (!has) continue;
            Player.Food food = foods[i];
            total += food.m_health;
            m_foodIcons[i].sprite = food.m_item.GetIcon();
            m_foodBars[i].fillAmount = food.m_time / Mathf.Max(1f, food.m_item.m_shared.m_foodBurnTime);
            m_foodTime[i].text = StatusEffect.GetTimeString(Game.m_foodRate > 0f ? food.m_time / Game.m_foodRate : food.m_time);
        }
        m_foodText.text = Whole(total);
        m_foodBarRoot.sizeDelta = new Vector2(200f * Mathf.Clamp01(total / Mathf.Max(1f, player.GetMaxHealth())), m_foodBarRoot.sizeDelta.y);
    }

    private void UpdateGuardianPower(Player player)
    {
        player.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
        m_gpRoot.gameObject.SetActive(se != null);
        if (se == null) return;
        m_gpIcon.sprite = se.m_icon;
        m_gpIcon.color = cooldown > 0f ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
        m_gpName.text = Localization.instance == null ? se.m_name : Localization.instance.Localize(se.m_name);
        m_gpCooldown.text = cooldown > 0f ? StatusEffect.GetTimeString(cooldown) : Localization.instance == null ? "Ready" : Localization.instance.Localize("$hud_ready");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        if (m_statusEffects.Count != statusEffects.Count)
        {
            foreach (RectTransform old in m_statusEffects) if (old != null) Destroy(old.gameObject);
            m_statusEffects.Clear();
            for (int i = 0; i < statusEffects.Count; i++)
            {
                RectTransform item = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
                item.gameObject.SetActive(true);
                item.anchoredPosition = new Vector2(-4f - i % m_effectsPerRow * m_statusEffectSpacing, -(i / m_effectsPerRow) * m_statusEffectSpacing);
                m_statusEffects.Add(item);
            }
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            StatusEffect se = statusEffects[i];
            RectTransform item = m_statusEffects[i];
            item.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            item.Find("Name").GetComponent<TMP_Text>().text = Localization.instance == null ? se.m_name : Localization.instance.Localize(se.m_name);
            TMP_Text time = item.Find("TimeText").GetComponent<TMP_Text>();
            string text = se.GetIconText();
            time.gameObject.SetActive(!string.IsNullOrEmpty(text));
            time.text = text;
            item.Find("Cooldown").gameObject.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StaminaBarEmptyFlash() { m_staminaFlashTimer = 0.5f; }
}

// The item bar: one slot per column of the first inventory row.
public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        internal GameObject m_go;
        internal Image m_icon;
        internal TMP_Text m_amount;
        internal Image m_equiped;
        internal bool m_used;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private readonly List<ElementData> m_elements = new List<ElementData>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_elementPrefab == null) return;
        if (player.IsDead()) { foreach (ElementData d in m_elements) Destroy(d.m_go); m_elements.Clear(); return; }
        Inventory inventory = player.GetInventory();
        while (m_elements.Count < inventory.GetWidth())
        {
            GameObject go = Instantiate(m_elementPrefab, transform);
            go.name = "Element " + m_elements.Count;
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            go.transform.Find("binding").GetComponent<TMP_Text>().text = (m_elements.Count + 1).ToString(CultureInfo.InvariantCulture);
            m_elements.Add(new ElementData { m_go = go, m_icon = go.transform.Find("icon").GetComponent<Image>(), m_amount = go.transform.Find("amount").GetComponent<TMP_Text>(), m_equiped = go.transform.Find("equiped").GetComponent<Image>() });
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ElementData e = m_elements[i];
            ItemDrop.ItemData item = inventory.GetItemAt(i, 0);
            e.m_used = item != null;
            e.m_icon.gameObject.SetActive(item != null);
            e.m_icon.sprite = item == null ? null : item.GetIcon();
            e.m_amount.gameObject.SetActive(item != null && item.m_shared.m_maxStackSize > 1);
            e.m_amount.text = item == null ? "" : item.m_stack.ToString(CultureInfo.InvariantCulture);
            e.m_equiped.gameObject.SetActive(item != null && item.m_equipped);
        }
    }
}

// The game's floating numbers: each text rises from its world point for 1.5 s, drawn in the HUD canvas.
public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    private class WorldTextInstance { public Vector3 m_worldPos; public TMP_Text m_text; public float m_timer; }

    public static DamageText instance;
    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;
    public float m_smallFontSize = 16f, m_largeFontSize = 24f;
    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = type == HitData.DamageModifier.Immune ? TextType.Immune
            : type == HitData.DamageModifier.Resistant || type == HitData.DamageModifier.VeryResistant ? TextType.Resistant
            : type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak ? TextType.Weak : TextType.Normal;
        ShowText(t, pos, dmg, player);
    }

    /// <summary>
    /// The text is drawn only on this machine. The game's DamageText sends it as a routed RPC so
    /// every peer shows it.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        Camera camera = Camera.main;
        float distance = camera == null ? 0f : Vector3.Distance(camera.transform.position, pos);
        AddInworldText(type, pos, distance, dmg.ToString("0.#", CultureInfo.InvariantCulture), player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        if (distance > m_maxTextDistance) return;
        TMP_Text label = StandInGame.Text("Damage text", transform, new Vector2(0f, 0f), Vector2.zero, new Vector2(160f, 40f), type == TextType.Heal ? "+" + text : text, mySelf ? m_largeFontSize : m_smallFontSize);
        label.alignment = TextAlignmentOptions.Center;
        label.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        label.color = type == TextType.Heal ? new Color(0.5f, 1f, 0.5f) : type == TextType.Blocked ? new Color(0.7f, 0.7f, 1f) : type == TextType.Weak ? new Color(1f, 0.9f, 0.3f) : mySelf ? new Color(1f, 0.3f, 0.3f) : Color.white;
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_text = label });
        Place(m_worldTexts[m_worldTexts.Count - 1]);
    }

    private void Place(WorldTextInstance t)
    {
        Camera camera = Camera.main;
        Vector3 screen = camera == null ? new Vector3(Screen.width / 2f, Screen.height / 2f, 1f) : camera.WorldToScreenPoint(t.m_worldPos + Vector3.up * t.m_timer);
        t.m_text.gameObject.SetActive(screen.z > 0f);
        t.m_text.rectTransform.anchoredPosition = new Vector2(screen.x, screen.y);
        Color c = t.m_text.color; c.a = 1f - t.m_timer / m_textDuration; t.m_text.color = c;
    }

    private void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance t = m_worldTexts[i];
            t.m_timer += Time.deltaTime;
            if (t.m_timer > m_textDuration || t.m_text == null) { if (t.m_text != null) Destroy(t.m_text.gameObject); m_worldTexts.RemoveAt(i); }
            else Place(t);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText, m_messageCenterText;
    public readonly List<string> m_shown = new List<string>();
    private float m_centerTimer, m_topLeftTimer;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance == null ? text : Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount.ToString(CultureInfo.InvariantCulture);
        m_shown.Add(type + ": " + shown);
        if (type == MessageType.Center) { m_messageCenterText.text = shown; m_centerTimer = 4f; }
        else { m_messageText.text = shown; m_topLeftTimer = 4f; }
    }

    private void Update()
    {
        m_centerTimer -= Time.deltaTime; m_topLeftTimer -= Time.deltaTime;
        m_messageCenterText.gameObject.SetActive(m_centerTimer > 0f);
        m_messageText.gameObject.SetActive(m_topLeftTimer > 0f);
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    private MapMode m_mode = MapMode.Small;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() { return instance != null && instance.m_largeRoot != null && instance.m_largeRoot.activeSelf; }
    public MapMode GetMapMode() { return m_mode; }
    private void Update()
    {
        if (Hud.IsUserHidden() && m_mode == MapMode.Small) SetMapMode(MapMode.None);
        else if (!Hud.IsUserHidden() && m_mode == MapMode.None) SetMapMode(MapMode.Small);
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container;
    public TMP_Text m_containerName, m_weight;
    private Container m_currentContainer;
    private readonly List<Image> m_playerSlots = new List<Image>(), m_containerSlots = new List<Image>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_player != null && instance.m_player.gameObject.activeSelf; }
    public Container GetCurrentContainer() { return m_currentContainer; }

    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        m_currentContainer = container;
        m_player.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
        if (container != null) m_containerName.text = container.m_name;
        Fill();
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    private void Update() { if (IsVisible()) Fill(); }

    private void Fill()
    {
        Player player = Player.m_localPlayer;
        if (player == null) { Hide(); return; }
        Grid(player.GetInventory(), m_player, m_playerSlots);
        if (m_currentContainer != null) Grid(m_currentContainer.GetInventory(), m_container, m_containerSlots);
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()).ToString(CultureInfo.InvariantCulture) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight()).ToString(CultureInfo.InvariantCulture);
    }

    private static void Grid(Inventory inventory, RectTransform root, List<Image> slots)
    {
        while (slots.Count < inventory.GetWidth() * inventory.GetHeight())
        {
            int i = slots.Count, x = i % inventory.GetWidth(), y = i / inventory.GetWidth();
            Image slot = StandInGame.Image("Slot " + x + "," + y, root, new Vector2(0f, 1f), new Vector2(20f + x * 70f, -50f - y * 70f), new Vector2(64f, 64f), new Color(0.2f, 0.2f, 0.2f, 0.8f));
            Image icon = StandInGame.Image("icon", slot.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48f, 48f), Color.white);
            TMP_Text amount = StandInGame.Text("amount", slot.transform, new Vector2(0.5f, 0f), new Vector2(0f, 8f), new Vector2(60f, 18f), "", 14f);
            amount.alignment = TextAlignmentOptions.Right;
            slots.Add(slot);
        }
        for (int i = 0; i < slots.Count; i++)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(i % inventory.GetWidth(), i / inventory.GetWidth());
            Image icon = slots[i].transform.Find("icon").GetComponent<Image>();
            icon.gameObject.SetActive(item != null);
            icon.sprite = item == null ? null : item.GetIcon();
            TMP_Text amount = slots[i].transform.Find("amount").GetComponent<TMP_Text>();
            amount.text = item == null || item.m_stack <= 1 ? "" : item.m_stack.ToString(CultureInfo.InvariantCulture);
        }
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_root != null && instance.m_root.activeSelf; }
    public void Show() { m_root.SetActive(true); }
    public void Hide() { m_root.SetActive(false); }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf; }
    public void Show() { m_rootPanel.SetActive(true); }
    public void Hide() { m_rootPanel.SetActive(false); }
}
