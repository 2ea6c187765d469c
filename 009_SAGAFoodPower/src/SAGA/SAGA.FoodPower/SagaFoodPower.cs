/*
 * Shows the three food slots and the selected forsaken power in a panel window, and hides them
 * while a menu, the map, death or, optionally, a build tool would cover them. LateUpdate works out
 * visibility and asks the window for bounds. It then scales the food slots from WelneLor.FoodSlots
 * into the first three cells, and a cloned status-effect entry into the fourth. OnGUI uses the
 * bounds that LateUpdate stored to place the window and draw its frame. SagaConfigPreview reports
 * whether the configuration manager window is open, so the panel stays visible as a preview while
 * settings are edited.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Looks up the configuration manager plugin by reflection and reads its DisplayingWindow property,
/// then caches the answer for the current frame.
/// </summary>
internal static class SagaConfigPreview {
    internal static bool Open {
        get {
            // Only the first call in a frame does the work; later calls in the same frame return
            // the cached value.
            if (frame == Time.frameCount) return open;
            frame = Time.frameCount;
            open = false;
            // The lookup is retried at most every two seconds of unscaled time while the plugin is
            // missing. Once it is found, no further lookups happen, even if the property was not
            // found.
            if (manager == null && Time.unscaledTime >= retry) {
                retry = Time.unscaledTime + 2f;
                PluginInfo item;
                if (Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out item)) {
                    manager = item.Instance;
                    displaying = manager.GetType().GetProperty("DisplayingWindow",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            if (manager != null && displaying != null) {
                // Any exception from the reflected getter counts as "not open".
                try { open = (bool)displaying.GetValue(manager, null); }
                catch { open = false; }
            }
            return open;
        }
    }
    /// <summary>
    /// While the preview is open this returns true even if the HUD itself is hidden.
    /// </summary>
    internal static bool HudVisible(Hud hud) { return hud != null && (Open || hud.IsVisible()); }
    /// <summary>
    /// These checks return false while the preview is open, so an open menu, map, store or
    /// inventory does not hide the panel during a preview.
    /// </summary>
    internal static bool MenuVisible() { return !Open && Menu.IsVisible(); }
    internal static bool MapVisible() { return !Open && Minimap.IsOpen(); }
    internal static bool StoreVisible() { return !Open && StoreGui.IsVisible(); }
    internal static bool InventoryHidesHud() { return !Open && InventoryGui.IsVisible(); }
    static BaseUnityPlugin manager;
    static PropertyInfo displaying;
    static float retry;
    static bool open;
    static int frame = -1;
}

[BepInPlugin("local.daltelix.foodpower", "Saga Food and Power", "3.0.0")]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("local.daltelix.skilldrainclock", BepInDependency.DependencyFlags.HardDependency)]
[DefaultExecutionOrder(12000)]
public sealed class SagaFoodPower : BaseUnityPlugin {
    SagaPanelWindow window;
    ConfigEntry<bool> show, vertical, hideBuildTools;
    ConfigEntry<float> buildHideDelay, slotSize, gap;
    Rect bounds;
    RectTransform power;
    Image wipe;
    bool visible;
    /// <summary>
    /// buildSince is -1 while not in placement mode, otherwise the unscaled time placement mode
    /// began.
    /// </summary>
    float keyAt, buildSince = -1;
    string key = "";

    void Awake() {
        window = new SagaPanelWindow(Config, "Food and Power");
        window.MinimumWidth = 40f;
        window.MinimumHeight = 40f;
        show = Config.Bind("Display", "Enabled", true, "Display three food slots and selected forsaken power.");
        hideBuildTools = Config.Bind("Display", "Hide While Using Build Tools", true,
            "Hide food and selected power while a hammer, hoe, cultivator or other native placement tool is equipped. F1 still previews it.");
        buildHideDelay = Config.Bind("Display", "Build Tool Hide Delay", 0f,
            new ConfigDescription("Seconds before hiding while using a build tool.", new AcceptableValueRange<float>(0, 30)));
        vertical = Config.Bind("Layout", "Vertical", false, "Vertical column when enabled; otherwise horizontal row.");
        slotSize = Config.Bind("Layout", "Slot Size", 64f, new ConfigDescription("Slot size before layout scale.", new AcceptableValueRange<float>(32, 160)));
        gap = Config.Bind("Layout", "Gap", 10f, new ConfigDescription("Space between slots.", new AcceptableValueRange<float>(0, 80)));
    }

    /// <summary>
    /// Returns null for overlay canvases, which is what RectTransformUtility expects for
    /// screen-space overlay.
    /// </summary>
    static Camera CameraFor(RectTransform rt) {
        Canvas canvas = rt.GetComponentInParent<Canvas>();
        return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    }

    /// <summary>
    /// Scales rt uniformly so its content bounds fit inside a GUI-space rect (y measured from the
    /// top), then shifts it so the top centre of the content lands on the top centre of the rect.
    /// </summary>
    static void Fit(RectTransform rt, Rect screen) {
        // The scale is reset before measuring so the size is unscaled; otherwise scales from
        // earlier frames would compound.
        rt.localScale = Vector3.one;
        Bounds local = RectTransformUtility.CalculateRelativeRectTransformBounds(rt);
        Camera camera = CameraFor(rt);
        Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, rt.TransformPoint(local.min));
        Vector2 max = RectTransformUtility.WorldToScreenPoint(camera, rt.TransformPoint(local.max));
        // Example: content 100×50 px at scale 1 fitted into a 64×64 cell gives min(0.64, 1.28) =
        // 0.64. Max(1) keeps a zero-size measure from dividing by zero.
        float scale = Mathf.Min(screen.width / Mathf.Max(1f, max.x - min.x), screen.height / Mathf.Max(1f, max.y - min.y));
        rt.localScale = Vector3.one * scale;
        min = RectTransformUtility.WorldToScreenPoint(camera, rt.TransformPoint(local.min));
        max = RectTransformUtility.WorldToScreenPoint(camera, rt.TransformPoint(local.max));
        Vector2 from, to;
        RectTransform parent = rt.parent as RectTransform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2((min.x + max.x) * .5f, max.y), camera, out from);
        // Screen.height - screen.y flips the GUI top edge into bottom-up screen coordinates.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(screen.center.x, Screen.height - screen.y), camera, out to);
        rt.anchoredPosition += to - from;
    }

    void LateUpdate() {
        Player player = Player.m_localPlayer;
        Hud hud = Hud.instance;
        List<RectTransform> slots = WelneLor.FoodSlots;
        bool building = player != null && player.InPlaceMode();
        if (!building) buildSince = -1; else if (buildSince < 0) buildSince = Time.unscaledTime;
        // With a delay of 2, the panel hides two seconds after placement mode starts. An open
        // configuration preview cancels the hiding.
        bool buildHidden = hideBuildTools.Value && building && Time.unscaledTime - buildSince >= buildHideDelay.Value &&
            !SagaConfigPreview.Open;
        visible = !buildHidden && show.Value && player != null && hud != null && (SagaConfigPreview.HudVisible(hud) || InventoryGui.IsVisible()) &&
            !player.IsDead() && window.Appearance.InventoryVisible && !SagaConfigPreview.MenuVisible() &&
            !SagaConfigPreview.MapVisible();
        // Written every frame, whether the panel is visible or not.
        SagaPanelUI.PowerOnHotbar = show.Value;
        if (slots != null) foreach (RectTransform slot in slots) if (slot != null) slot.gameObject.SetActive(visible);
        if (!visible) {
            if (power != null) power.gameObject.SetActive(false);
            window.Hide();
            return;
        }
        // Four cells and three gaps; the defaults 64 and 10 give 286. This default rect,
        // horizontally centred, goes to window.Resolve, which returns the bounds used below.
        float span = 4f * slotSize.Value + 3f * gap.Value;
        bounds = window.Resolve(new Rect(Screen.width * .5f - span * .5f, Screen.height - 340,
            vertical.Value ? slotSize.Value : span, vertical.Value ? span : slotSize.Value));
        if (window.Minimized) {
            if (slots != null) foreach (RectTransform slot in slots) slot.gameObject.SetActive(false);
            if (power != null) power.gameObject.SetActive(false);
            return;
        }
        float header = window.HeaderHeight;
        // Horizontal example: bounds width 286 and gap 10 give (286 - 30) / 4 = 64 per cell, and
        // the full height minus the header.
        float width = vertical.Value ? bounds.width : (bounds.width - 3f * gap.Value) / 4f;
        float height = vertical.Value ? (bounds.height - header - 3f * gap.Value) / 4f : bounds.height - header;
        if (slots != null) for (int i = 0; i < slots.Count; i++) {
            // Only the first three food slots are shown; any extra slot is deactivated.
            if (i >= 3) { slots[i].gameObject.SetActive(false); continue; }
            Fit(slots[i], Slot(i, width, height, header));
        }

        StatusEffect effect;
        float remaining;
        player.GetGuardianPowerHUD(out effect, out remaining);
        // The power entry is built once from the HUD's status-effect template. Its animators and
        // raycasts are turned off, its Cooldown child is hidden, and a radial fill image is
        // stretched over its Icon.
        if (power == null) {
            power = Instantiate(hud.m_statusEffectTemplate, hud.m_statusEffectListRoot);
            power.name = "Selected forsaken power";
            foreach (Animator animator in power.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (Graphic graphic in power.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            Transform cooldown = power.Find("Cooldown");
            if (cooldown != null) cooldown.gameObject.SetActive(false);
            GameObject wipeObject = new GameObject("Power reverse wipe", typeof(RectTransform), typeof(Image));
            RectTransform wipeRect = wipeObject.GetComponent<RectTransform>();
            wipeRect.SetParent(power.Find("Icon"), false);
            wipeRect.anchorMin = Vector2.zero; wipeRect.anchorMax = Vector2.one;
            wipeRect.offsetMin = wipeRect.offsetMax = Vector2.zero;
            wipe = wipeObject.GetComponent<Image>();
            wipe.raycastTarget = false;
            wipe.color = new Color(.42f, .42f, .42f, .85f);
            wipe.type = Image.Type.Filled;
            wipe.fillMethod = Image.FillMethod.Radial360;
            // In Unity, origin 2 for Radial360 is the top, so the wipe runs counter-clockwise from
            // the top.
            wipe.fillOrigin = 2;
            wipe.fillClockwise = false;
        }
        power.gameObject.SetActive(true);
        Image icon = power.Find("Icon").GetComponent<Image>();
        icon.sprite = effect == null ? null : effect.m_icon;
        // With no power selected, the icon is blank and dimmed.
        icon.color = effect == null ? new Color(.2f, .2f, .2f, .5f) : Color.white;
        wipe.enabled = effect != null && remaining > 0;
        if (wipe.enabled) {
            wipe.sprite = effect.m_icon;
            // Example: 30 s remaining of a 120 s cooldown fills 0.25. Max(1) guards against a zero
            // cooldown.
            wipe.fillAmount = Mathf.Clamp01(remaining / Mathf.Max(1f, effect.m_cooldown));
        }
        // The bound key text is refreshed at most twice per second, and is empty if ZInput does
        // not exist yet.
        if (Time.unscaledTime >= keyAt) {
            keyAt = Time.unscaledTime + .5f;
            key = ZInput.instance == null ? "" : ZInput.instance.GetBoundKeyString("GP", false);
        }
        // The key label goes into the first TMP_Text found under the clone.
        power.GetComponentInChildren<TMP_Text>().text = key;
        TMP_Text text = power.Find("TimeText").GetComponent<TMP_Text>();
        text.gameObject.SetActive(true);
        // Examples: 125 s gives ceil(2.08) = "3m", 45.2 s gives "46s", exactly 60 s gives "60s",
        // and 0 gives "Ready".
        text.text = effect == null ? "" : remaining > 0f
            ? remaining > 60f ? Mathf.CeilToInt(remaining / 60f) + "m" : Mathf.CeilToInt(remaining) + "s"
            : "Ready";
        Fit(power, Slot(3, width, height, header));
    }

    /// <summary>
    /// Cell i is offset along the layout axis by whole cells plus gaps, below the header; each side
    /// is at least 8 px.
    /// </summary>
    Rect Slot(int i, float width, float height, float header) {
        return new Rect(bounds.x + (vertical.Value ? 0f : i * (width + gap.Value)),
            bounds.y + header + (vertical.Value ? i * (height + gap.Value) : 0f),
            Mathf.Max(8f, width), Mathf.Max(8f, height));
    }

    void OnGUI() {
        if (!visible) return;
        // Place may change the rect, and the result is stored; the next LateUpdate replaces bounds
        // with the result of Resolve.
        bounds = window.Place(bounds, 0f);
        if (window.Minimized) return;
        window.Appearance.Draw(bounds, .4f, "Food and Power");
    }

    /// <summary>
    /// Removes the cloned power entry, disposes the window and clears PowerOnHotbar.
    /// </summary>
    void OnDestroy() { if (power != null) Destroy(power.gameObject); if (window != null) window.Dispose(); SagaPanelUI.PowerOnHotbar = false; }
}
