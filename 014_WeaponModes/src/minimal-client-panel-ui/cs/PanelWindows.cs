/*
 * BepInEx plugin that backs up every loaded plugin's config entries to a per-install archive under
 * local application data and restores them at startup or on request. It also hides selected
 * vanilla health and food HUD indicators and draws minimized panel windows as a dock of tabs
 * beside the hotbar. Awake binds settings and hooks canvas rendering. Start loads the archive,
 * subscribes to config changes, optionally restores and then saves. LateUpdate runs the debounced
 * backup tick, indicator suppression, and a HUD preview while the configuration manager or
 * inventory is open. OnGUI sorts the minimized windows and places them with SagaDockLayout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[BepInPlugin("local.daltelix.panelui", "Saga Panel Windows", "3.0.3")]
public sealed class SagaPanelUI : BaseUnityPlugin
{
    public static float LastCombatAt = float.NegativeInfinity;
    /// <summary>
    /// Read by OnGUI each frame; only windows that are Available and Minimized become dock tabs.
    /// </summary>
    internal static readonly List<SagaPanelWindow> Windows = new List<SagaPanelWindow>();
    public static readonly Color TextColor = new Color(0.92f, 0.89f, 0.81f, 1f);
    /// <summary>
    /// Files already subscribed to, so rediscovery every 30 seconds attaches each SettingChanged
    /// handler only once, and shutdown can detach them all.
    /// </summary>
    private readonly HashSet<ConfigFile> watchedConfigs = new HashSet<ConfigFile>();
    /// <summary>
    /// Keyed by SagaSavedSetting.Id. SaveConfigs overwrites only the ids it finds, so archived
    /// entries of plugins not loaded now survive every rewrite.
    /// </summary>
    private Dictionary<string, SagaSavedSetting> savedConfigs = new Dictionary<string, SagaSavedSetting>();
    private ConfigEntry<bool> backupEnabled, restoreUpdates, backupNow, restoreNow;
    private string backupPath;
    /// <summary>
    /// backupReady turns true only after Start succeeds; backupChanging mutes ConfigChanged while
    /// RestoreConfigs writes; backupBlocked stops all persistence after any error; backupDirty
    /// marks a pending save.
    /// </summary>
    private bool backupReady, backupChanging, backupBlocked, backupDirty;
    /// <summary>
    /// Both hold Time.unscaledTime deadlines in seconds.
    /// </summary>
    private float backupDue, discoverDue;

    private void BindConfigPersistence()
    {
        backupEnabled = Config.Bind("Config Persistence", "Enabled", true, "Back up recognized loaded mods outside BepInEx, separately per profile. Passwords and secret fields are excluded.");
        restoreUpdates = Config.Bind("Config Persistence", "Restore After Updates", true, "At startup restore saved settings when a mod version changes or a setting has reverted to its default. Non-default offline edits for unchanged versions are preserved.");
        backupNow = Config.Bind("Config Persistence", "Save Now", false, "Check to save recognized settings now; automatically resets.");
        restoreNow = Config.Bind("Config Persistence", "Restore Now", false, "Check to restore all compatible saved settings; automatically resets. Restart for mods that do not apply settings live.");
        // BepInEx's config folder sits two levels below the game folder. Its folder name plus the
        // first 12 hex digits of the hash of its lowercased full path keeps installs that share a
        // folder name in separate archives.
        string gameRoot = Path.GetFullPath(Path.Combine(Paths.ConfigPath, "..", ".."));
        backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SagaPro", "Valheim", "ConfigBackups", new DirectoryInfo(gameRoot).Name + "-" + SagaConfigArchive.Hash(gameRoot.ToLowerInvariant()).Substring(0, 12), "settings.saga");
    }

    private void Start()
    {
        try
        {
            // A checksum or format error throws into the catch and blocks persistence, so a
            // damaged archive is never overwritten.
            if (File.Exists(backupPath)) savedConfigs = SagaConfigArchive.Parse(File.ReadAllText(backupPath));
            DiscoverConfigs();
            // Restore runs before backupReady is set and before the first save, so restored values
            // are what get saved back. Changes made by the restore are muted by backupChanging.
            if (backupEnabled.Value && restoreUpdates.Value) RestoreConfigs(false);
            backupReady = true;
            // The first save records every loaded plugin's current values, including plugins the
            // archive did not yet contain.
            if (backupEnabled.Value) SaveConfigs();
            Logger.LogInfo("Config persistence ready: " + backupPath);
        }
        catch (Exception error)
        {
            backupBlocked = true;
            Logger.LogError("Config backup left untouched: " + error.Message);
        }
    }

    private void DiscoverConfigs()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (info.Instance == null) continue;
            ConfigFile file = info.Instance.Config;
            // HashSet.Add returns false for a file already watched.
            if (!watchedConfigs.Add(file)) continue;
            file.SettingChanged += ConfigChanged;
        }
        // TickConfigPersistence rescans when this deadline passes and marks a save after each
        // scan.
        discoverDue = Time.unscaledTime + 30f;
    }

    private void ConfigChanged(object sender, SettingChangedEventArgs e)
    {
        // Values written by RestoreConfigs are not counted as user edits.
        if (backupChanging) return;
        backupDirty = true;
        // Debounce: each change pushes the deadline 2 seconds out, so a burst of edits ends in one
        // write 2 seconds after the last.
        backupDue = Time.unscaledTime + 2f;
    }

    private void TickConfigPersistence()
    {
        // Nothing runs before Start succeeds, after any persistence error, or while backups are
        // disabled; re-enabling resumes ticking.
        if (!backupReady || backupBlocked || !backupEnabled.Value) return;
        try
        {
            if (Time.unscaledTime >= discoverDue) { DiscoverConfigs(); backupDirty = true; }
            // Each toggle is reset before it acts. A due time of 0 makes the save below run in
            // this same tick. A forced restore applies every saved value that differs, ignoring
            // version and default checks.
            if (restoreNow.Value) { restoreNow.Value = false; RestoreConfigs(true); backupDirty = true; backupDue = 0f; }
            if (backupNow.Value) { backupNow.Value = false; backupDirty = true; backupDue = 0f; }
            if (backupDirty && Time.unscaledTime >= backupDue) SaveConfigs();
        }
        catch (Exception error)
        {
            backupBlocked = true;
            Logger.LogError("Config persistence paused; existing backup preserved: " + error.Message);
        }
    }

    private bool KeepSetting(ConfigEntryBase entry)
    {
        // This plugin's own Config Persistence entries are never saved or restored, so Save Now
        // and Restore Now cannot be replayed from the archive.
        if (entry.ConfigFile == Config && entry.Definition.Section == "Config Persistence") return false;
        return !SagaConfigArchive.IsPrivate(entry.Definition.Section, entry.Definition.Key);
    }

    private void RestoreConfigs(bool force)
    {
        backupChanging = true;
        int restored = 0;
        try
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance == null) continue;
                ConfigFile file = info.Instance.Config;
                bool changed = false;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
                {
                    ConfigEntryBase entry = pair.Value;
                    if (!KeepSetting(entry)) continue;
                    // Built like SagaSavedSetting.Id so it matches archive keys.
                    string id = info.Metadata.GUID + "\n" + pair.Key.Section + "\n" + pair.Key.Key;
                    SagaSavedSetting saved;
                    if (!savedConfigs.TryGetValue(id, out saved)
                        || !SagaConfigArchive.ShouldRestore(force, saved.Version, info.Metadata.Version.ToString(), Equals(entry.BoxedValue, entry.DefaultValue)))
                        continue;
                    // Equal serialized text is skipped, avoiding needless SettingChanged events
                    // and file saves.
                    if (entry.GetSerializedValue() == saved.Value) continue;
                    // A saved value the entry fails to accept is logged and skipped, and the
                    // remaining entries still restore.
                    try { entry.SetSerializedValue(saved.Value); changed = true; restored++; }
                    catch (Exception) { Logger.LogWarning("Skipped incompatible saved setting: " + info.Metadata.GUID + " / " + pair.Key.Section + " / " + pair.Key.Key); }
                }
                // Each plugin's file is saved once, and only if at least one entry changed.
                if (changed) file.Save();
            }
        }
        finally { backupChanging = false; }
        Logger.LogInfo("Config persistence restored " + restored + " settings.");
    }

    private void SaveConfigs()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (info.Instance == null) continue;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config)
            {
                ConfigEntryBase entry = pair.Value;
                if (!KeepSetting(entry)) continue;
                // The plugin version is stored with each value, so a version change by the next
                // startup makes ShouldRestore reapply it.
                SagaSavedSetting value = new SagaSavedSetting { Guid = info.Metadata.GUID, Version = info.Metadata.Version.ToString(), Section = pair.Key.Section, Key = pair.Key.Key, Value = entry.GetSerializedValue() };
                savedConfigs[value.Id] = value;
            }
        }
        SagaConfigArchive.Write(backupPath, savedConfigs.Values);
        backupDirty = false;
    }

    private void StopConfigPersistence()
    {
        // Final save on shutdown; a failure only warns.
        if (backupReady && !backupBlocked && backupEnabled.Value)
        {
            try { SaveConfigs(); } catch (Exception error) { Logger.LogWarning("Config backup could not save: " + error.Message); }
        }
        foreach (ConfigFile file in watchedConfigs) file.SettingChanged -= ConfigChanged;
        watchedConfigs.Clear();
    }
    private ConfigEntry<bool> hideNative;
    private Hud nativeHud;
    /// <summary>
    /// Maps each suppressed graphic to its enabled state before suppression, so
    /// RestoreNativeIndicators can put back exactly that state.
    /// </summary>
    private readonly Dictionary<Graphic, bool> nativeGraphics = new Dictionary<Graphic, bool>();
    /// <summary>
    /// Original alpha of each indicator's CanvasGroup.
    /// </summary>
    private readonly Dictionary<CanvasGroup, float> indicatorAlphas = new Dictionary<CanvasGroup, float>();
    /// <summary>
    /// CanvasGroups this plugin added; restore destroys them so the HUD objects lose the extra
    /// component.
    /// </summary>
    private readonly List<CanvasGroup> addedIndicators = new List<CanvasGroup>();
    private GameObject nativeTemplate;
    private bool templateWasActive;
    private static ConfigEntry<bool> enabledSupport;
    /// <summary>
    /// A null setting, before Awake binds it, counts as enabled.
    /// </summary>
    public static bool ManagementEnabled { get { return enabledSupport == null || enabledSupport.Value; } }

    /// <summary>
    /// Also hooked to Canvas.willRenderCanvases, so suppression is reapplied just before each
    /// canvas render and not only in LateUpdate.
    /// </summary>
    private void BeforeHudRender() { if (ManagementEnabled) HideNativeIndicators(); }

    private void SuppressGraphicTree(Transform root)
    {
        if (root == null) return;
        Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
        foreach (Graphic graphic in graphics)
        {
            Transform transform = graphic.transform;
            // Graphics under the status-effect list or under m_gpRoot stay visible even inside a
            // suppressed tree.
            if (nativeHud.m_statusEffectListRoot != null && transform.IsChildOf(nativeHud.m_statusEffectListRoot)) continue;
            if (nativeHud.m_gpRoot != null && transform.IsChildOf(nativeHud.m_gpRoot.transform)) continue;
            // The first recorded enabled state is kept, so a later pass never records the false
            // that suppression set.
            if (nativeGraphics.ContainsKey(graphic)) continue;
            nativeGraphics.Add(graphic, graphic.enabled);
        }
    }

    private void Awake()
    {
        BindConfigPersistence();
        // Canvas.willRenderCanvases is static, so OnDestroy must remove this handler.
        Canvas.willRenderCanvases += BeforeHudRender;
        enabledSupport = Config.Bind("Display", "Enabled", true, "Enable shared dragging, headers, minimized-window dock and native HUD suppression. Other Saga addons retain their own enable settings.");
        hideNative = Config.Bind("Native HUD", "Hide Health And Fork", true, "Suppress vanilla health and food/fork indicators, including while inventory is open.");
    }

    private void HideNativeIndicators()
    {
        Hud current = Hud.instance;
        // When the Hud instance changes, the old one's objects are restored first and their stored
        // references cleared.
        if (current != nativeHud) { RestoreNativeIndicators(); nativeHud = current; }
        // With no HUD, or with the setting off, anything previously hidden is put back.
        if (current == null || !hideNative.Value) { RestoreNativeIndicators(); return; }

        // Capture happens once per Hud, because indicatorAlphas stays filled afterward. If none of
        // the indicator objects exist, the count stays zero and the capture repeats on each call.
        if (indicatorAlphas.Count == 0)
        {
            SuppressGraphicTree(current.m_healthPanel);
            SuppressGraphicTree(current.m_healthBarRoot);
            SuppressGraphicTree(current.m_foodBarRoot);
            SuppressGraphicTree(current.m_foodBaseBar);
            SuppressGraphicTree(current.m_foodIcon == null ? null : current.m_foodIcon.transform);

            RememberIndicator(current.m_healthBarRoot == null ? null : current.m_healthBarRoot.gameObject);
            RememberIndicator(current.m_healthText == null ? null : current.m_healthText.gameObject);
            RememberIndicator(current.m_foodIcon == null ? null : current.m_foodIcon.gameObject);
            RememberIndicator(current.m_foodText == null ? null : current.m_foodText.gameObject);
            RememberIndicator(current.m_foodBarRoot == null ? null : current.m_foodBarRoot.gameObject);
        }
        // Hiding is reapplied on every call, not only at capture, so the hidden state is
        // reasserted each frame.
        foreach (KeyValuePair<CanvasGroup, float> pair in indicatorAlphas) if (pair.Key != null) pair.Key.alpha = 0f;

        foreach (KeyValuePair<Graphic, bool> pair in nativeGraphics) if (pair.Key != null) pair.Key.enabled = false;

        if (current.m_statusEffectTemplate != null)
        {
            // The template's active state is captured only the first time, so restore returns it
            // to how it was before hiding.
            if (nativeTemplate == null) { nativeTemplate = current.m_statusEffectTemplate.gameObject; templateWasActive = nativeTemplate.activeSelf; }
            nativeTemplate.SetActive(false);
        }
    }

    private void RememberIndicator(GameObject obj)
    {
        if (obj == null) return;
        CanvasGroup group = obj.GetComponent<CanvasGroup>();
        // A CanvasGroup is added only when the object lacks one; added groups are destroyed on
        // restore, while existing ones just get their alpha back.
        if (group == null) { group = obj.AddComponent<CanvasGroup>(); addedIndicators.Add(group); }
        if (!indicatorAlphas.ContainsKey(group)) indicatorAlphas.Add(group, group.alpha);
    }

    private void RestoreNativeIndicators()
    {
        // Unity's null check also skips objects destroyed since capture.
        foreach (KeyValuePair<Graphic, bool> pair in nativeGraphics) if (pair.Key != null) pair.Key.enabled = pair.Value;
        nativeGraphics.Clear();
        if (nativeTemplate != null) nativeTemplate.SetActive(templateWasActive);
        nativeTemplate = null;
        foreach (KeyValuePair<CanvasGroup, float> pair in indicatorAlphas) if (pair.Key != null) pair.Key.alpha = pair.Value;
        foreach (CanvasGroup group in addedIndicators) if (group != null) UnityEngine.Object.Destroy(group);
        indicatorAlphas.Clear();
        addedIndicators.Clear();
    }

    public static TMP_FontAsset NativeFont(TMP_FontAsset fallback) { return fallback; }
    private static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();
    public static GUIStyle TextStyle(int size, TextAnchor alignment)
    {
        // TextAnchor has nine values, so multiplying the size by 16 keeps keys distinct; size 16
        // with MiddleLeft (3) gives 259.
        int cacheKey = size * 16 + (int)alignment;
        GUIStyle cached; if (styles.TryGetValue(cacheKey, out cached)) return cached;
        // The font lookup runs once per process. It copies the font of another plugin's static
        // GUIStyle field named Style if that plugin is loaded and has one; otherwise the label
        // skin's font stays.
        if (!fontResolved)
        {
            fontResolved = true;
            PluginInfo azuClock;
            if (Chainloader.PluginInfos.TryGetValue("Azumatt.AzuClock", out azuClock))
            {
                FieldInfo styleField = azuClock.Instance.GetType().GetField("Style", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                GUIStyle azuStyle = styleField == null ? null : styleField.GetValue(null) as GUIStyle;
                if (azuStyle != null) headerFont = azuStyle.font;
            }
        }
        // Cached styles are shared by every caller, so callers must not modify them.
        GUIStyle s = new GUIStyle(GUI.skin.label);
        if (headerFont != null) s.font = headerFont;
        s.fontSize = 16; s.fontStyle = FontStyle.Normal; s.normal.textColor = Color.white; s.alignment = alignment; s.padding = new RectOffset(0, 0, 0, 0); s.wordWrap = false;
        return styles[cacheKey] = s;
    }
    private static GUIStyle buttonStyle; public static GUIStyle ButtonStyle() { return buttonStyle ?? (buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Normal }); }
    /// <summary>
    /// Tints the white texture, then restores GUI.color so later GUI calls keep their color.
    /// </summary>
    internal static void Fill(Rect r, Color c) { Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }

    public static bool PowerOnHotbar;
    /// <summary>
    /// A HotbarRect width of 0 makes OnGUI use a default band at the bottom centre; DockRect ends
    /// each draw as the bounding box of all tabs.
    /// </summary>
    public static Rect DockRect, HotbarRect;
    public static bool DockVisible;
    public static bool HotbarVisible;
    private static Font headerFont;
    private static bool fontResolved;
    private Transform previewRoot;
    /// <summary>
    /// HUD root position and small-map active state captured before the preview changes them;
    /// RestorePreview puts them back.
    /// </summary>
    private Vector3 previousHudPosition;
    private GameObject previewMap; private bool previousMapActive;
    private readonly List<SagaPanelWindow> queue = new List<SagaPanelWindow>();

    /// <summary>
    /// Restores only what was captured, then clears the references so a second call does nothing.
    /// </summary>
    private void RestorePreview()
    {
        if (previewRoot != null) previewRoot.localPosition = previousHudPosition;
        if (previewMap != null) previewMap.SetActive(previousMapActive);
        previewRoot = null; previewMap = null;
    }

    private void LateUpdate()
    {
        TickConfigPersistence();
        // When management is off, everything this plugin changed is restored every frame.
        if (!ManagementEnabled) { RestorePreview(); RestoreNativeIndicators(); return; }
        HideNativeIndicators();
        // The preview applies only while the configuration manager window or the inventory is open
        // and a local player and HUD exist.
        if ((!SagaConfigPreview.Open && !InventoryGui.IsVisible()) || Player.m_localPlayer == null || Hud.instance == null) { RestorePreview(); return; }
        Transform root = Hud.instance.m_rootObject.transform;
        // The original position is captured once per root object; a new root first restores the
        // old one.
        if (previewRoot != root) { RestorePreview(); previewRoot = root; previousHudPosition = root.localPosition; }
        root.localPosition = Vector3.zero;
        // The small map is forced on only while the large map is closed; switching to a different
        // map object first restores the previous one.
        if (Minimap.instance != null && !Minimap.IsOpen())
        {
            GameObject map = Minimap.instance.m_smallRoot;
            if (previewMap != map) { if (previewMap != null) previewMap.SetActive(previousMapActive); previewMap = map; previousMapActive = map.activeSelf; }
            map.SetActive(true);
        }
    }
    private void OnDestroy()
    {
        StopConfigPersistence();
        Canvas.willRenderCanvases -= BeforeHudRender;
        RestorePreview(); RestoreNativeIndicators();
    }

    private void OnGUI()
    {
        // Reset every frame, so it reads false whenever drawing bails out early.
        DockVisible = false;
        if (!ManagementEnabled) return;
        // Tabs are skipped with no player or HUD, when the HUD is hidden for any reason but the
        // inventory, and when the map or menu is up. With the configuration manager open, these
        // helpers count the HUD as visible and the map and menu as closed.
        if (Player.m_localPlayer == null || Hud.instance == null ||
            (!SagaConfigPreview.HudVisible(Hud.instance) && !SagaConfigPreview.InventoryHidesHud()) ||
            SagaConfigPreview.MapVisible() || SagaConfigPreview.MenuVisible()) return;
        // Lower GUI.depth draws on top, so the dock goes behind other IMGUI while the
        // configuration manager is open and in front otherwise.
        GUI.depth = SagaConfigPreview.Open ? 1000 : -1000;
        queue.Clear();
        foreach (SagaPanelWindow w in Windows) if (w.Available && w.Minimized) queue.Add(w);
        if (queue.Count == 0) return;
        // Sorted by Order, with ordinal title comparison breaking ties so equal orders still draw
        // in a fixed sequence.
        queue.Sort(delegate(SagaPanelWindow a, SagaPanelWindow b) {
            int order = a.Order.CompareTo(b.Order);
            return order != 0 ? order : string.CompareOrdinal(a.Title, b.Title);
        });
        // Default band is half the screen wide and centred; at 1920x1080 it is x 480, y 1000,
        // width 960, height 64.
        Rect hotbar = HotbarRect.width > 0
            ? HotbarRect
            : new Rect(Screen.width * .25f, Screen.height - 80, Screen.width * .5f, 64);
        float[] widths = new float[queue.Count];
        // Each tab is its measured title width rounded up plus 70 pixels.
        for (int i = 0; i < queue.Count; i++) widths[i] = Mathf.Ceil(TextStyle(16, TextAnchor.MiddleLeft).CalcSize(new GUIContent(queue[i].Title)).x) + 70;
        SagaDockLayout.Slot[] slots = SagaDockLayout.Arrange(Screen.width, Screen.height, hotbar.xMax, hotbar.y, hotbar.yMax, widths);
        for (int i = 0; i < queue.Count; i++)
        {
            Rect r = new Rect(slots[i].X, slots[i].Y, slots[i].Width, 28);
            // DockRect grows to the union of every tab rectangle drawn so far.
            if (i == 0) DockRect = r;
            else DockRect = Rect.MinMaxRect(Mathf.Min(DockRect.xMin, r.xMin), Mathf.Min(DockRect.yMin, r.yMin), Mathf.Max(DockRect.xMax, r.xMax), Mathf.Max(DockRect.yMax, r.yMax));
            queue[i].DrawTab(r);
        }
        DockVisible = queue.Count > 0;
    }

}
/// <summary>
/// Caches once per frame whether the configuration manager window is showing. It reads that
/// plugin's DisplayingWindow property through reflection and retries the plugin lookup every 2
/// seconds until found. Any reflection failure counts as closed.
/// </summary>
static class SagaConfigPreview
{
    private static int frame = -1;
    private static BaseUnityPlugin manager;
    private static PropertyInfo displaying;
    private static float retry;
    private static bool open;
    internal static bool Open
    {
        get
        {
            // Repeat reads in the same frame return the cached value without reflection.
            if (frame == Time.frameCount) return open;
            frame = Time.frameCount; open = false;
            if (manager == null && Time.unscaledTime >= retry)
            {
                retry = Time.unscaledTime + 2f;
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out info))
                {
                    manager = info.Instance;
                    displaying = manager.GetType().GetProperty("DisplayingWindow", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            if (manager != null && displaying != null) { try { open = (bool)displaying.GetValue(manager, null); } catch { open = false; } }
            return open;
        }
    }
    /// <summary>
    /// While the configuration manager is open, the HUD counts as visible and the menu, map, store
    /// and inventory count as not showing.
    /// </summary>
    internal static bool HudVisible(Hud hud) { return hud != null && (Open || hud.IsVisible()); }
    internal static bool MenuVisible() { return !Open && Menu.IsVisible(); }
    internal static bool MapVisible() { return !Open && Minimap.IsOpen(); }
    internal static bool StoreVisible() { return !Open && StoreGui.IsVisible(); }
    internal static bool InventoryHidesHud() { return !Open && InventoryGui.IsVisible(); }
}
public static class SagaDockLayout
{
    /// <summary>
    /// Returns one more than the largest existing order, but never less than clock or 1; clock 5
    /// with orders 3 and 9 gives 10, and with orders 1 and 2 gives 5.
    /// </summary>
    public static long NextOrder(long clock, IEnumerable<long> existing)
    {
        long next = Math.Max(1, clock);
        foreach (long order in existing) next = Math.Max(next, order + 1);
        return next;
    }
    public struct Slot { public float X, Y, Width; public Slot(float x, float y, float w) { X = x; Y = y; Width = w; } }

    /// <summary>
    /// Places tabs right of the hotbar, level with its bottom, if the widest tab fits there;
    /// otherwise rows are right-aligned above the hotbar top. At 1920x1080 with hotbar right 1440,
    /// bottom 1064 and widths 200, 200: firstX 1448, y 1036, slots at x 1448 and 1653.
    /// </summary>
    public static Slot[] Arrange(float screenWidth, float screenHeight, float hotbarRight, float hotbarTop, float hotbarBottom, float[] widths)
    {
        Slot[] result = new Slot[widths.Length];
        if (widths.Length == 0) return result;
        float widest = 0;
        // Each width is capped at the screen width minus 8 before the widest is chosen, so one
        // very long title cannot force the fallback beyond the screen.
        foreach (float width in widths) { float fit = width; widest = Math.Max(widest, Math.Min(fit, screenWidth - 8)); }
        bool right = hotbarRight + 8 + widest <= screenWidth - 4;
        float firstX = right ? hotbarRight + 8 : Math.Max(4, screenWidth - widest - 4);
        float row = firstX;
        float y = Math.Max(4, Math.Min(screenHeight - 32, right ? hotbarBottom - 28 : hotbarTop - 32));
        for (int i = 0; i < widths.Length; i++)
        {
            float width = Math.Max(1, Math.Min(widths[i], screenWidth - 8));
            // A tab that would pass the right edge starts a new row 32 pixels higher, so rows
            // stack upward.
            if (row + width > screenWidth - 4) { row = firstX; y -= 32; }
            // y is clamped to 4, so rows that run out of room overlap at the top edge.
            result[i] = new Slot(row, Math.Max(4, y), width);
            // 5-pixel gap between tabs in a row.
            row += width + 5;
        }
        return result;
    }
}
