/*
 * Docks the game's hotkey slots into one centred row near the bottom of the screen. Each
 * LateUpdate it reads the active slot objects from every HotkeyBar by reflection, builds a
 * background strip under the HUD, and rescales and moves each slot into a column, with a guardian
 * power slot in front when one exists. Each slot's original position, scale and background colour
 * is stored so Restore can undo the changes when the feature is off, the HUD changes, there is no
 * local player, or the plugin is destroyed. The layout is shared through SagaPanelUI's
 * HotbarVisible, HotbarRect and PowerOnHotbar fields, and OnGUI draws the header from the bounds
 * LateUpdate computed.
 */
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Reports whether the configuration manager window is open, checked once per frame.
internal static class SagaConfigPreview {
    /// <summary>
    /// Stays null until the configuration manager plugin is found; retry limits the lookup to once
    /// every two seconds of unscaled time.
    /// </summary>
    private static BaseUnityPlugin manager;
    private static PropertyInfo displaying;
    private static float retry;
    private static bool open;
    private static int frame = -1;

    internal static bool Open {
        get {
            // The result is cached per frame, so every read after the first in the same frame
            // returns the same answer without any reflection.
            if (frame == Time.frameCount) return open;
            frame = Time.frameCount;
            open = false;
            if (manager == null && Time.unscaledTime >= retry) {
                retry = Time.unscaledTime + 2f;
                if (Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out var info)) {
                    manager = info.Instance;
                    // The property is searched for with non-public flags as well; if it is not
                    // found, displaying stays null and open stays false.
                    displaying = manager.GetType().GetProperty("DisplayingWindow", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            if (manager != null && displaying != null) {
                // Any exception while reading the property counts as a closed window.
                try { open = (bool)displaying.GetValue(manager, null); }
                catch { open = false; }
            }
            return open;
        }
    }

    /// <summary>
    /// While the configuration window is open, the HUD counts as visible even if hidden, and the
    /// other helpers report false.
    /// </summary>
    internal static bool HudVisible(Hud hud) => hud != null && (Open || hud.IsVisible());
    internal static bool MenuVisible() => !Open && Menu.IsVisible();
    internal static bool MapVisible() => !Open && Minimap.IsOpen();
    internal static bool StoreVisible() => !Open && StoreGui.IsVisible();
    internal static bool InventoryHidesHud() => !Open && InventoryGui.IsVisible();
}

/// <summary>
/// The high execution order makes this LateUpdate run after lower-ordered scripts, so the positions
/// it writes override those set earlier in the same frame.
/// </summary>
[BepInPlugin("local.daltelix.sagahotbar", "SagaHotbarPro", "3.0.0")]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency)]
[DefaultExecutionOrder(10000)]
public sealed class SagaHotbarPro : BaseUnityPlugin {
    /// <summary>
    /// Original state of one native slot plus the frame object added to it, kept so Restore can put
    /// the slot back.
    /// </summary>
    private sealed class Slot {
        public RectTransform Rect;
        public Vector3 Position;
        public Vector3 Scale;
        public GameObject Skin;
        public Image Background;
        public Color BackgroundColor;
    }

    /// <summary>
    /// Private element list of HotkeyBar, read as a plain IEnumerable in LateUpdate.
    /// </summary>
    private static readonly FieldInfo elementsField = typeof(HotkeyBar).GetField("m_elements", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Keyed by slot transform; entries whose slot was destroyed are pruned each frame, because
    /// destroyed Unity objects compare equal to null.
    /// </summary>
    private readonly Dictionary<RectTransform, Slot> saved = new Dictionary<RectTransform, Slot>();
    private readonly List<RectTransform> visibleSlots = new List<RectTransform>();
    /// <summary>
    /// Scratch list for pruning, so saved is not changed while it is being enumerated.
    /// </summary>
    private readonly List<RectTransform> expired = new List<RectTransform>();
    private ConfigEntry<bool> show;
    private ConfigEntry<float> size;
    private ConfigEntry<float> bottom;
    private Hud hud;
    private SagaPanelAppearance appearance;
    private Image[] frameImages;
    /// <summary>
    /// Strip bounds in GUI coordinates with a top-left origin, used by OnGUI.
    /// </summary>
    private Rect panelBounds;
    private RectTransform frame;
    private RectTransform powerSlot;
    private Image powerIcon;
    private Image powerWipe;
    private TMP_Text powerKey;
    private TMP_Text powerTimer;
    private float nextKeyRefresh;

    private void Awake() {
        appearance = new SagaPanelAppearance(Config, true, 1);
        show = Config.Bind("Display", "Enabled", true, "Dock the native item bar and Extended Player Inventory quick slots at bottom center.");
        size = Config.Bind("Display", "Slot Size", 64f, new ConfigDescription("Slot size in screen pixels.", new AcceptableValueRange<float>(40f, 80f)));
        bottom = Config.Bind("Display", "Bottom Margin", 12f, new ConfigDescription("Space beneath the item strip.", new AcceptableValueRange<float>(0f, 100f)));
        Logger.LogInfo("SagaHotbarPro docks existing hotkey slots; inventory and keybindings remain native.");
    }

    /// <summary>
    /// Stretches a new image between the given anchors and offsets; raycastTarget is off so the
    /// decoration never blocks clicks.
    /// </summary>
    private static Image Box(Transform parent, string name, Vector2 min, Vector2 max, Vector2 insetMin, Vector2 insetMax, Color color) {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = insetMin;
        rect.offsetMax = insetMax;
        var image = go.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Four strips just inside the parent's edges. For the top strip, both anchors sit at y = 1 and
    /// offsetMin.y = -thickness, so it is exactly thickness tall.
    /// </summary>
    private static void Border(Transform parent, float thickness) {
        var bronze = new Color(0.52f, 0.35f, 0.17f, 1f);
        Box(parent, "Bronze top", new Vector2(0, 1), Vector2.one, new Vector2(0, -thickness), Vector2.zero, bronze);
        Box(parent, "Bronze bottom", Vector2.zero, new Vector2(1, 0), Vector2.zero, new Vector2(0, thickness), bronze);
        Box(parent, "Bronze left", Vector2.zero, new Vector2(0, 1), Vector2.zero, new Vector2(thickness, 0), bronze);
        Box(parent, "Bronze right", new Vector2(1, 0), Vector2.one, new Vector2(-thickness, 0), Vector2.zero, bronze);
    }

    private void Skin(RectTransform rect) {
        // Runs only once per slot, so the recorded state is always the one from before any
        // changes.
        if (saved.ContainsKey(rect)) return;
        var entry = new Slot { Rect = rect, Position = rect.localPosition, Scale = rect.localScale };
        entry.Background = rect.GetComponent<Image>();
        if (entry.Background != null) {
            entry.BackgroundColor = entry.Background.color;
            entry.Background.color = new Color(0.10f, 0.105f, 0.085f, 0.95f);
        }
        var child = new GameObject("Saga bronze slot frame", typeof(RectTransform));
        var borderRect = child.GetComponent<RectTransform>();
        borderRect.SetParent(rect, false);
        borderRect.anchorMin = Vector2.zero;
        borderRect.anchorMax = Vector2.one;
        borderRect.offsetMin = borderRect.offsetMax = Vector2.zero;
        Border(borderRect, 1.5f);
        entry.Skin = child;
        saved.Add(rect, entry);
    }

    private static Camera UICamera(RectTransform rect) {
        var canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the screen-to-local conversion.
        return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    }

    /// <summary>
    /// Fits rect onto a bottom-left-origin screen rectangle by scaling it instead of resizing it.
    /// For a 64-wide rect, a 48-wide target and a parent lossy scale of 1, localScale.x is 0.75.
    /// Dividing by the parent scale cancels any inherited scaling, and the 0.001 floor prevents
    /// division by zero. Zero-sized rects and rects without a RectTransform parent are left alone.
    /// </summary>
    private static void Position(RectTransform rect, Rect screen) {
        var parent = rect.parent as RectTransform;
        if (parent == null || rect.rect.width <= 0f || rect.rect.height <= 0f) return;
        var parentScale = parent.lossyScale;
        rect.localScale = new Vector3(
            screen.width / rect.rect.width / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)),
            screen.height / rect.rect.height / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)), 1f);
        // The pivot point inside the target. Pivot (0.5, 0.5) with target (100, 20, 48, 48) gives
        // (124, 44).
        var center = new Vector2(screen.x + screen.width * rect.pivot.x, screen.y + screen.height * rect.pivot.y);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, center, UICamera(rect), out var local))
            rect.localPosition = new Vector3(local.x, local.y, rect.localPosition.z);
    }

    private void MakeFrame() {
        var parent = hud.transform.Find("hudroot");
        if (parent == null) parent = hud.transform;
        var go = new GameObject("SagaHotbarPro strip", typeof(RectTransform));
        frame = go.GetComponent<RectTransform>();
        frame.SetParent(parent, false);
        frame.anchorMin = frame.anchorMax = Vector2.zero;
        frame.pivot = Vector2.zero;
        frame.sizeDelta = new Vector2(800, 76);
        // As the first sibling it renders behind the other HUD children.
        frame.SetAsFirstSibling();
        Box(frame, "Dark panel", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
            new Color(0.035f, 0.04f, 0.035f, 0.88f));
        Border(frame, 1f);
        frameImages = frame.GetComponentsInChildren<Image>(true);
    }

    private void LateUpdate() {
        // The flag is cleared every frame and set true again only after the strip has been laid
        // out.
        SagaPanelUI.HotbarVisible = false;
        SagaPanelUI.PowerOnHotbar = show.Value;
        if (!show.Value || Hud.instance == null || Player.m_localPlayer == null) { Restore(); return; }
        // Saved entries belong to the previous HUD, so they are restored before the new HUD is
        // adopted.
        if (hud != Hud.instance) { Restore(); hud = Hud.instance; }

        visibleSlots.Clear();
        var bars = hud.GetComponentsInChildren<HotkeyBar>(true);
        // Bars where IsQuick is false sort before bars where it is true, so native bar slots take
        // the left columns.
        System.Array.Sort(bars, (a, b) => IsQuick(a).CompareTo(IsQuick(b)));
        foreach (var bar in bars) {
            if (!bar.gameObject.activeInHierarchy) continue;
            var elements = elementsField.GetValue(bar) as System.Collections.IEnumerable;
            if (elements == null) continue;
            foreach (var element in elements) {
                // The m_go field is looked up on each element's runtime type.
                var go = element.GetType().GetField("m_go", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(element) as GameObject;
                if (go == null || !go.activeInHierarchy) continue;
                if (!(go.transform is RectTransform rect)) continue;
                visibleSlots.Add(rect);
            }
        }
        expired.Clear();
        foreach (var entry in saved) if (entry.Key == null) expired.Add(entry.Key);
        foreach (var key in expired) saved.Remove(key);

        // When this is false, only the strip is hidden; the slots keep their skins and last layout
        // until Restore runs.
        bool inventoryOpen = visibleSlots.Count > 0 && appearance.InventoryVisible &&
            (SagaConfigPreview.HudVisible(hud) || InventoryGui.IsVisible()) && !Player.m_localPlayer.IsDead();
        if (!inventoryOpen) {
            if (frame != null) frame.gameObject.SetActive(false);
            return;
        }
        if (frame == null) MakeFrame();
        frame.gameObject.SetActive(true);
        Player.m_localPlayer.GetGuardianPowerHUD(out var power, out var cooldown);
        // lead reserves column 0 for the power slot.
        int lead = power != null ? 1 : 0, columns = visibleSlots.Count + lead;
        // With 10 slots, no power and size 64: max = 10 × 68 + 16 = 696. On a 1920-wide screen the
        // scale is 1. On a 600-wide screen it is 576 / 696 ≈ 0.83.
        float max = columns * (size.Value + 4f) + 16f;
        float scale = Mathf.Min(1f, (Screen.width - 24) / max);
        float scaled = size.Value * scale, gap = 4f * scale, width = max * scale, height = (size.Value + 12f) * scale;
        // Passes the preferred size together with a minimum width of columns × 24 + 16 (capped at
        // screen width) and a minimum height of 40 plus the header; the result's width and height
        // are used from here on.
        Vector2 panelSize = appearance.Size(new Vector2(width, height + appearance.HeaderHeight), Mathf.Min(columns * 24 + 16, Screen.width), 40f + appearance.HeaderHeight);
        width = panelSize.x; height = panelSize.y;
        // The slot size is refitted to the final panel. For a 696 × 76 panel with no header and 10
        // columns: min(64, 680 / 10 − 4) = 64. The gap is then (680 − 640) / 9 ≈ 4.44.
        scaled = Mathf.Min(Mathf.Max(12f, height - 12f - appearance.HeaderHeight), Mathf.Max(12f, (width - 16) / columns - 4));
        gap = columns > 1 ? Mathf.Max(0f, (width - 16 - columns * scaled) / (columns - 1)) : 0f;

        foreach (var image in frameImages) {
            bool dark = image.name == "Dark panel";
            // The dark panel is always drawn; the border images are hidden in ToolWindow mode.
            image.enabled = dark || !appearance.ToolWindow;
            image.color = dark ? appearance.Background(0.88f) : appearance.Border;
        }
        // The rectangle is built in top-left-origin coordinates; stripY converts the adjusted y
        // back to the bottom-left origin that Position expects.
        Rect bounds = appearance.Position(new Rect((Screen.width - width) * .5f, Screen.height - bottom.Value - height, width, height));
        float stripX = bounds.x, stripY = Screen.height - bounds.y - height;
        frame.sizeDelta = new Vector2(width, height);
        Position(frame, new Rect(stripX, stripY, width, height));
        panelBounds = new Rect(stripX, Screen.height - stripY - height, width, height);
        SagaPanelUI.HotbarRect = panelBounds; SagaPanelUI.HotbarVisible = true;
        // Slots sit 8 px in from the left and are centred vertically in the space below the
        // header, never closer than 6 px to the bottom.
        UpdatePowerSlot(power, cooldown, new Rect(stripX + 8f, stripY + Mathf.Max(6f, (height - appearance.HeaderHeight - scaled) * .5f), scaled, scaled));
        for (int i = 0; i < visibleSlots.Count; i++) {
            var rect = visibleSlots[i];
            Skin(rect);
            Position(rect, new Rect(stripX + 8f + (i + lead) * (scaled + gap), stripY + Mathf.Max(6f, (height - appearance.HeaderHeight - scaled) * .5f), scaled, scaled));
        }
    }

    private void OnGUI() {
        // The header is drawn with IMGUI, 29 px tall and 1 px inside the panel edge.
        if (!SagaPanelUI.HotbarVisible || appearance.ToolWindow) return;
        var old = GUI.color;
        GUI.color = appearance.Header;
        GUI.DrawTexture(new Rect(panelBounds.x + 1, panelBounds.y + 1, panelBounds.width - 2, 29), Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(panelBounds.x + 8, panelBounds.y + 3, panelBounds.width - 16, 24), "Hotbar", SagaPanelUI.TextStyle(16, TextAnchor.MiddleLeft));
        GUI.color = old;
    }

    /// <summary>
    /// Matches by bar name, ignoring case.
    /// </summary>
    private static bool IsQuick(HotkeyBar bar) {
        return bar.name.IndexOf("Quick", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
               bar.name.IndexOf("Azu", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Restore() {
        foreach (var slot in saved.Values) {
            if (slot.Rect != null) {
                slot.Rect.localPosition = slot.Position;
                slot.Rect.localScale = slot.Scale;
            }
            if (slot.Background != null) slot.Background.color = slot.BackgroundColor;
            if (slot.Skin != null) Destroy(slot.Skin);
        }
        saved.Clear();
        // The power slot is a child of frame and is destroyed with it, so these references are
        // cleared to let UpdatePowerSlot rebuild them.
        powerSlot = null; powerIcon = powerWipe = null; powerKey = powerTimer = null;
        if (frame != null) Destroy(frame.gameObject);
        frame = null;
        // A null hud makes the next LateUpdate adopt Hud.instance again.
        hud = null;
    }

    private void OnDestroy() {
        SagaPanelUI.PowerOnHotbar = false;
        Restore();
    }

    private TMP_Text PowerLabel(string name, Vector2 min, Vector2 max, TextAlignmentOptions align) {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(powerSlot, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = new Vector2(3, 0);
        rect.offsetMax = new Vector2(-3, 0);
        var text = go.GetComponent<TextMeshProUGUI>();
        // Borrows the font from the first docked slot's text, or from the HUD's power cooldown
        // text when no slot is docked.
        var source = visibleSlots.Count > 0 ? visibleSlots[0].GetComponentInChildren<TMP_Text>(true) : hud.m_gpCooldown;
        if (source != null) { text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial; }
        text.fontSize = 16;
        text.color = Color.white;
        text.alignment = align;
        text.raycastTarget = false;
        text.enableAutoSizing = true;
        text.fontSizeMin = 8;
        text.fontSizeMax = 16;
        return text;
    }

    private void UpdatePowerSlot(StatusEffect power, float cooldown, Rect screen) {
        // Without a power the slot is only deactivated, not destroyed.
        if (power == null) { if (powerSlot != null) powerSlot.gameObject.SetActive(false); return; }
        if (powerSlot == null) {
            var go = new GameObject("Forsaken power hotbar slot", typeof(RectTransform));
            powerSlot = go.GetComponent<RectTransform>();
            powerSlot.SetParent(frame, false);
            powerSlot.sizeDelta = new Vector2(64, 64); powerSlot.pivot = Vector2.zero;
            Box(powerSlot, "Background", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(.1f,.105f,.085f,.95f));
            powerIcon = Box(powerSlot, "Native power icon", Vector2.zero, Vector2.one, new Vector2(6,6), new Vector2(-6,-6), Color.white);
            powerIcon.preserveAspect = true;
            powerWipe = Box(powerSlot, "Cooldown reverse wipe", Vector2.zero, Vector2.one, new Vector2(6,6), new Vector2(-6,-6), new Color(.42f,.42f,.42f,.85f));
            // The grey copy of the icon is filled radially, counter-clockwise from the top, to
            // show the remaining cooldown.
            powerWipe.preserveAspect = true; powerWipe.type = Image.Type.Filled; powerWipe.fillMethod = Image.FillMethod.Radial360;
            powerWipe.fillOrigin = 2; powerWipe.fillClockwise = false;
            Border(powerSlot, 1.5f);
            powerKey = PowerLabel("Bound power key", new Vector2(0, .65f), Vector2.one, TextAlignmentOptions.TopRight);
            powerTimer = PowerLabel("Power cooldown", Vector2.zero, new Vector2(1, .35f), TextAlignmentOptions.BottomLeft);
        }
        powerSlot.gameObject.SetActive(true);
        Position(powerSlot, screen);
        powerIcon.sprite = power.m_icon; powerWipe.sprite = power.m_icon;
        powerWipe.enabled = cooldown > 0f;
        // The fraction of cooldown left, for example 300 of 1200 gives 0.25. Max(1, …) guards
        // against a zero cooldown.
        powerWipe.fillAmount = Mathf.Clamp01(cooldown / Mathf.Max(1, power.m_cooldown));
        // Over 60 seconds the value is shown as whole minutes rounded up (61 gives "2m"),
        // otherwise as seconds (60 gives "60s"), and as empty when ready.
        powerTimer.text = cooldown <= 0f ? "" : cooldown > 60 ? Mathf.CeilToInt(cooldown / 60f) + "m" : Mathf.CeilToInt(cooldown) + "s";
        // The bound key text is refreshed at most twice per second.
        if (Time.unscaledTime >= nextKeyRefresh) {
            nextKeyRefresh = Time.unscaledTime + .5f;
            powerKey.text = ZInput.instance == null ? "" : ZInput.instance.GetBoundKeyString("GP", false);
        }
    }
}
