/*
 * Shows a panel listing the local player's skills with level, progress and an estimate of the time
 * or number of actions left until the next level. A Harmony prefix and postfix around Skill.Raise
 * record each raise on the player's own skills as an XP gain in SagaSkillRate, which keeps a
 * sliding 60-second window per skill. Update rebuilds the sorted row list at most every half
 * second, or on the next frame after nextRefresh is zeroed. OnGUI then fits the rows into columns
 * and draws them. SagaConfigPreview reports whether the configuration manager window is open, and
 * while it is, the menu checks give way so the panel stays drawable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("local.daltelix.skillspanel", "SagaSkillsPro", "3.0.0")]
[BepInDependency("local.daltelix.panelui", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("Azumatt.AzuClock", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
public sealed class LanvaRel : BaseUnityPlugin
{
    /// <summary>
    /// Both are written only by OnGUI. ScreenRect is the rect returned by window.Place, or default
    /// while hidden. PanelVisible is reset on each Repaint and set true only once drawing is
    /// reached.
    /// </summary>
    public Rect ScreenRect;
    public bool PanelVisible;
    private ConfigEntry<bool> enabledPanel, hideMenus, actionMode;
    private ConfigEntry<float> rowSpacing, opacity, maxHeight;
    private ConfigEntry<int> leftMargin, bottomMargin, fontSize;
    /// <summary>
    /// Holds one config entry per skill type, so each Bind happens once. Awake fills it for the
    /// enum values, and any other type met later is bound lazily by SkillVisibility.
    /// </summary>
    private readonly Dictionary<Skills.SkillType, ConfigEntry<bool>> visibleSkills = new Dictionary<Skills.SkillType, ConfigEntry<bool>>();
    private readonly SagaSkillRate rate = new SagaSkillRate();
    private FieldInfo clockStyle;
    private List<Row> rows = new List<Row>();
    private GUIStyle label, rightLabel, heading, etaLabel;
    private SagaPanelWindow window;
    /// <summary>
    /// These are reflection handles to members that are not public. skillData checks that a raised
    /// Skill is the instance stored on the player, and nextRequirement gives the XP needed for the
    /// next level.
    /// </summary>
    private static readonly FieldInfo skillData = AccessTools.Field(typeof(Skills), "m_skillData");
    private static readonly MethodInfo nextRequirement = AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement");
    /// <summary>
    /// Holds one shadow copy per source style, keyed by reference and reused across frames.
    /// </summary>
    private static readonly Dictionary<GUIStyle, GUIStyle> shadowStyles = new Dictionary<GUIStyle, GUIStyle>();
    private Vector2 contentScroll;
    /// <summary>
    /// Update may not rebuild before this unscaled time. Setting it to 0 forces a rebuild on the
    /// next Update.
    /// </summary>
    private float nextRefresh;
    private Player lastPlayer;
    private static LanvaRel instance;
    private Harmony harmony;
    private Player ratePlayer;

    /// <summary>
    /// Returns the cached entry, or binds a "Show &lt;id&gt;" entry that defaults to true. Its
    /// SettingChanged handler zeroes nextRefresh so a toggle shows up at once.
    /// </summary>
    private ConfigEntry<bool> SkillVisibility(Skills.SkillType type)
    {
        ConfigEntry<bool> entry;
        if (visibleSkills.TryGetValue(type, out entry)) return entry;
        string id = type.ToString();
        entry = Config.Bind("Skill Visibility", "Show " + id, true, "Show " + id + " in the skills panel once it has XP. Right-click its row while inventory is open to hide it; enable this setting to restore it. Skill ID: " + (int)type);
        entry.SettingChanged += delegate { nextRefresh = 0f; };
        visibleSkills.Add(type, entry);
        return entry;
    }
    /// <summary>
    /// Clears every rate sample when the local player reference changes, including to null, so
    /// gains from one character never feed another. It is called from both Update and BeforeRaise,
    /// so a raise that comes before the next Update still sees a cleared rate.
    /// </summary>
    private void EnsureRatePlayer() { if ((UnityEngine.Object)ratePlayer != (UnityEngine.Object)Player.m_localPlayer) { rate.Clear(); ratePlayer = Player.m_localPlayer; } }
    /// <summary>
    /// Harmony carries this from the prefix to the postfix through __state. If Valid is false, the
    /// postfix ignores the raise.
    /// </summary>
    public struct XPSnapshot { public bool Valid; public float Level, XP, Requirement; }
    /// <summary>
    /// Records a snapshot only when the m_skillData lookup by type returns this exact Skill
    /// instance, which excludes any Skill not stored on the local player. The requirement is read
    /// before the raise because a level-up changes it.
    /// </summary>
    private static void BeforeRaise(Skills.Skill __instance, out XPSnapshot __state)
    {
        __state = new XPSnapshot();
        if (instance == null || Player.m_localPlayer == null || __instance.m_info == null) return;
        instance.EnsureRatePlayer();
        Skills skills = Player.m_localPlayer.GetSkills();
        if (skills == null) return;
        var data = skillData.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>;
        Skills.Skill active;
        if (data == null || !data.TryGetValue(__instance.m_info.m_skill, out active) || !ReferenceEquals(active, __instance)) return;
        __state.Valid = true;
        __state.Level = __instance.m_level;
        __state.XP = __instance.m_accumulator;
        __state.Requirement = (float)nextRequirement.Invoke(__instance, null);
    }
    /// <summary>
    /// Turns the before and after values into a gain, counting XP consumed by a level-up. The gain
    /// is timestamped with realtimeSinceStartup, the same clock Update passes to the rate queries.
    /// </summary>
    private static void AfterRaise(Skills.Skill __instance, XPSnapshot __state)
    {
        if (instance == null || !__state.Valid) return;
        double gain = SagaSkillRate.RetainedGain(__state.Level, __state.XP, __state.Requirement, __instance.m_level, __instance.m_accumulator);
        instance.rate.Add((int)__instance.m_info.m_skill, Time.realtimeSinceStartup, gain);
    }

    private void Awake()
    {
        instance = this;
        harmony = new Harmony("local.daltelix.skillspanel.eta");
        var before = new HarmonyMethod(typeof(LanvaRel), "BeforeRaise");
        // With Priority.Last, the prefix snapshots after other prefixes have run and the postfix
        // reads the final values after other postfixes.
        before.priority = Priority.Last;
        var after = new HarmonyMethod(typeof(LanvaRel), "AfterRaise");
        after.priority = Priority.Last;
        harmony.Patch(AccessTools.Method(typeof(Skills.Skill), "Raise"), before, after);
        actionMode = Config.Bind("Estimates", "Show Actions Instead Of Time", false, "Estimate remaining XP-gaining skill uses instead of time. Both use the last 60 seconds of observations; passive skills count XP ticks as uses.");
        // Binds visibility entries up front so they exist in the config before any skill has XP.
        foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
            if (type != Skills.SkillType.None && (int)type != 999) SkillVisibility(type);
        window = new SagaPanelWindow(Config, "SagaSkillsPro");
        window.MinimumWidth = 230f;
        window.MinimumHeight = 100f;
        rowSpacing = Config.Bind("Display", "Row Spacing", 8f, new ConfigDescription("Empty buffer in pixels between skill entries.", new AcceptableValueRange<float>(0f, 48f)));
        enabledPanel = Config.Bind("Display", "Enabled", true, "Show the skills panel.");
        opacity = Config.Bind("Display", "Background Opacity", 0.6f, new ConfigDescription("Background opacity; text remains fully opaque.", new AcceptableValueRange<float>(0f, 1f)));
        maxHeight = Config.Bind("Display", "Maximum Height", 0.85f, new ConfigDescription("Maximum fraction of screen height. Font and columns fit automatically.", new AcceptableValueRange<float>(0.25f, 0.95f)));
        leftMargin = Config.Bind("Display", "Left Margin", 12, "Distance from left screen edge in pixels.");
        bottomMargin = Config.Bind("Display", "Bottom Margin", 12, "Distance from bottom screen edge in pixels.");
        fontSize = Config.Bind("Display", "Font Size", 20, new ConfigDescription("Preferred font size; shrinks to fit when necessary.", new AcceptableValueRange<int>(12, 32)));
        hideMenus = Config.Bind("Display", "Hide In Menus", true, "Hide while full map, store or pause menu is open. Inventory stays visible for dragging.");
        // Reads the static Style field of the clock plugin's type through reflection. OnGUI
        // handles a null field or a null value by falling back to the skin's label font.
        clockStyle = BepInEx.Bootstrap.Chainloader.PluginInfos["Azumatt.AzuClock"].Instance.GetType().GetField("Style", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Logger.LogInfo("Bottom-left skills panel enabled. Background opacity 60%; AzuClock font with italic text.");
    }

    private void Update()
    {
        EnsureRatePlayer();
        Player player = Player.m_localPlayer;
        if (player == null) { rows.Clear(); lastPlayer = null; return; }
        // Skips the rebuild unless the player changed or the half-second throttle has run out.
        if (player == lastPlayer && Time.unscaledTime < nextRefresh) return;
        lastPlayer = player; nextRefresh = Time.unscaledTime + 0.5f;
        Skills skills = player.GetSkills();
        if (skills == null) return;
        // Skill definitions are merged with the active skills, and active entries overwrite so
        // their m_info wins. Rows are built only for visible skills that have a level or
        // accumulated XP above zero.
        var active = new Dictionary<Skills.SkillType, Skills.Skill>();
        foreach (Skills.Skill skill in skills.GetSkillList())
            if (skill != null && skill.m_info != null) active[skill.m_info.m_skill] = skill;
        var all = new Dictionary<Skills.SkillType, Skills.SkillDef>();
        foreach (Skills.SkillDef skill in skills.m_skills)
            if (skill != null && skill.m_skill != Skills.SkillType.None && (int)skill.m_skill != 999) all[skill.m_skill] = skill;
        foreach (var entry in active) all[entry.Key] = entry.Value.m_info;
        rows.Clear();
        foreach (var pair in all)
        {
            if (!SkillVisibility(pair.Key).Value) continue;
            Skills.Skill value;
            active.TryGetValue(pair.Key, out value);
            if (value == null || (value.m_level <= 0f && value.m_accumulator <= 0f)) continue;
            float level = value == null ? 0f : value.m_level;
            // At level 100 the ratio is forced to 1 so the bar shows full.
            float ratio = level >= 100f ? 1f : (value == null ? 0f : value.GetLevelPercentage());
            string key = "$skill_" + pair.Key.ToString().ToLowerInvariant();
            string name = Localization.instance.Localize(key);
            // Falls back to the enum name when localization returns the key unchanged or in
            // bracketed form. For example, "$skill_swords" gives the bracketed form
            // "[skill_swords]".
            if (name == key || name == "[" + key.Substring(1) + "]") name = pair.Key.ToString();
            // Remaining XP is the requirement minus the accumulator, floored at 0.
            double req = value == null ? 1d : Math.Max(0f, (float)nextRequirement.Invoke(value, null) - value.m_accumulator);
            string result = level >= 100f ? "Maximum level" : (actionMode.Value ? SagaSkillRate.FormatActions(rate.Actions((int)pair.Key, Time.realtimeSinceStartup, req)) : SagaSkillRate.Format(rate.Seconds((int)pair.Key, Time.realtimeSinceStartup, req)));
            // For example, level 23.7 with a ratio of 0.456 gives "Lv 23   45%".
            rows.Add(new Row { SkillType = pair.Key, Name = name, ETA = result, Progress = Mathf.Clamp01(ratio), Value = "Lv " + Mathf.FloorToInt(level) + "   " + (level >= 100f ? "MAX" : Mathf.FloorToInt(ratio * 100f) + "%") });
        }
        rows.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));
    }

    private void OnGUI()
    {
        if (Event.current.type == EventType.Repaint) PanelVisible = false;
        if (!enabledPanel.Value || Player.m_localPlayer == null || rows.Count == 0) { ScreenRect = default; PanelVisible = false; window.Hide(); return; }
        // The panel is drawn only when the window's inventory flag is set and either the HUD is
        // visible or the inventory is open.
        bool inventory = window.Appearance.InventoryVisible && Hud.instance != null && (SagaConfigPreview.HudVisible(Hud.instance) || SagaConfigPreview.InventoryHidesHud());
        if (!inventory) { window.Hide(); return; }
        if (hideMenus.Value && (SagaConfigPreview.MapVisible() || SagaConfigPreview.StoreVisible() || SagaConfigPreview.MenuVisible())) { window.Hide(); return; }
        GUIStyle clock = clockStyle == null ? null : clockStyle.GetValue(null) as GUIStyle;
        // The styles are created lazily here because GUI.skin can only be read inside OnGUI.
        if (label == null) { label = new GUIStyle(GUI.skin.label); label.padding = new RectOffset(0, 0, 0, 0); label.wordWrap = false; label.richText = false; rightLabel = new GUIStyle(label); heading = new GUIStyle(label); etaLabel = new GUIStyle(label); }
        // The margins are clamped so at least 180 by 100 pixels remain. For example, on a
        // 1920-pixel-wide screen, a left margin of 5000 becomes 1740.
        float x = Mathf.Clamp(leftMargin.Value, 0, Mathf.Max(0, Screen.width - 180));
        float y = Mathf.Clamp(bottomMargin.Value, 0, Mathf.Max(0, Screen.height - 100));
        // The available height is the smaller of the screen fraction and the space above the
        // bottom margin minus 8, but never under 60. For example, at 1080 height, 0.85 and y = 12,
        // it is min(918, 1060) = 918.
        float maxAvailable = Mathf.Max(60f, Mathf.Min(Screen.height * maxHeight.Value, Screen.height - y - 8f));
        int size = fontSize.Value;
        while (size > 12 && 40 + rows.Count * (size + size + 14) > maxAvailable) size--;
        GUIStyle[] styles = { label, rightLabel, heading, etaLabel };
        foreach (GUIStyle style in styles) { style.font = clock == null ? GUI.skin.label.font : clock.font; style.fontSize = size; style.fontStyle = FontStyle.Normal; Color c = Color.white; c.a = 1f; style.normal.textColor = c; style.alignment = TextAnchor.MiddleLeft; }
        // Each entry has two text lines, the name and the estimate, plus 8 pixels. With size 14
        // and spacing 8, entryHeight is 36 and rowHeight is 44.
        float etaSize = size; float entryHeight = size + etaSize + 8f; float rowHeight = entryHeight + rowSpacing.Value;
        etaLabel.fontSize = (int)etaSize;
        etaLabel.fontStyle = FontStyle.Normal;
        etaLabel.normal.textColor = Color.white;
        rightLabel.alignment = TextAnchor.MiddleRight;
        heading.fontStyle = FontStyle.Bold;
        heading.fontSize = 19;
        heading.normal.textColor = new Color(1f, 0.76f, 0.4f);
        // Continuing the example, floor((918 - 40) / 44) = 19 rows per column, so 20 rows take
        // ceil(20 / 19) = 2 columns.
        int maxRowsPerColumn = Mathf.Max(1, Mathf.FloorToInt((maxAvailable - 40f) / rowHeight));
        int rowsPerColumn = Math.Min(rows.Count, maxRowsPerColumn);
        int numberOfColumns = (rows.Count + rowsPerColumn - 1) / rowsPerColumn;
        float maxLabel = 0f; foreach (Row row in rows) maxLabel = Mathf.Max(maxLabel, label.CalcSize(new GUIContent(row.Name)).x);
        float rightWidth = rightLabel.CalcSize(new GUIContent("Lv 100   100%")).x;
        // The column fits the widest name plus the value column plus 36, with a minimum of 230. It
        // then shrinks so all columns fit within the screen to the right of x, less 8.
        float columnWidth = Mathf.Max(230f, maxLabel + rightWidth + 36f);
        columnWidth = Mathf.Min(columnWidth, (Screen.width - x - 8f) / numberOfColumns);
        float width = columnWidth * numberOfColumns; float height = 40f + rowsPerColumn * rowHeight;
        // GUI y grows downward, so the top is derived from the bottom margin.
        float top = Screen.height - y - height;
        ScreenRect = window.Place(new Rect(x, top, width, height), 74f);
        if (window.Minimized) { PanelVisible = false; return; }
        // The layout below is recomputed from the rect window.Place returned rather than from the
        // rect requested.
        x = ScreenRect.x; top = ScreenRect.y; width = ScreenRect.width; height = ScreenRect.height;
        numberOfColumns = Mathf.Max(1, Mathf.FloorToInt(width / Mathf.Max(230f, columnWidth)));
        rowsPerColumn = Mathf.Max(1, Mathf.CeilToInt((float)rows.Count / numberOfColumns));
        // Subtracting 18 matches the width of the scroll view's content rect.
        columnWidth = (width - 18f) / numberOfColumns;
        float headerBottom = window.HeaderHeight + 1f;
        PanelVisible = true;
        Color oldGui = GUI.color; GUI.color = Color.white;
        try {
        Fill(new Rect(x, top, width, height), window.Appearance.Background(opacity.Value));
        Color border = window.Appearance.Border; Fill(new Rect(x,top,width,1), border); Fill(new Rect(x,top+height-1,width,1), border); Fill(new Rect(x,top,1,height), border); Fill(new Rect(x+width-1,top,1,height), border);
        if (!window.ToolWindow) Fill(new Rect(x + 2, top + 2f, width - 4, 29), window.Appearance.Header);
        // Header text is drawn by the shared panel window.
        if (!window.ToolWindow && GUI.Button(new Rect(x + width - 102f, top + 5f, 62f, 21f), actionMode.Value ? "Actions" : "Time", SagaPanelUI.ButtonStyle())) { actionMode.Value = !actionMode.Value; nextRefresh = 0f; }
        contentScroll = GUI.BeginScrollView(new Rect(x, top + headerBottom, width, Mathf.Max(1f, height - headerBottom - 4f)), contentScroll, new Rect(0f,0f,width - 18f, rowsPerColumn * rowHeight), false, false);
        // Rows fill column-major: index / rowsPerColumn picks the column and index % rowsPerColumn
        // the row. With 19 rows per column, index 20 lands in column 1, row 1.
        for (int index = 0; index < rows.Count; index++) { Row row = rows[index]; float gx = (index / rowsPerColumn) * columnWidth + 12f; float gy = (index % rowsPerColumn) * rowHeight; float w = columnWidth - 24f;
            Rect hitRect = new Rect(gx - 4f, gy, w + 8f, entryHeight);
            // Right-clicking a row while the inventory is shown and the configuration manager
            // window is closed hides that skill and saves the config. The event is then consumed
            // so nothing else handles the click.
            if (!SagaConfigPreview.Open && InventoryGui.IsVisible() && Event.current.type == EventType.MouseDown && Event.current.button == 1 && hitRect.Contains(Event.current.mousePosition)) { SkillVisibility(row.SkillType).Value = false; Config.Save(); nextRefresh = 0f; Event.current.Use(); }
            // The progress bar covers only the name line, and its width is scaled by Progress.
            Fill(new Rect(gx-4,gy,w+8,entryHeight), new Color(.05f,.055f,.05f,.35f)); Fill(new Rect(gx-4,gy,(w+8)*row.Progress,size + 5), new Color(.72f,.47f,.16f,.42f));
            Label(new Rect(gx, gy, Mathf.Max(0f, w - rightWidth - 10f), size + 3), row.Name, label);
            Label(new Rect(gx + w - rightWidth, gy, rightWidth, size + 3), row.Value, rightLabel);
            Label(new Rect(gx, gy + size + 3f, w, etaSize + 3f), row.ETA, etaLabel);
        }
        GUI.EndScrollView();
        } finally { GUI.color = oldGui; }
        // The header is drawn after the content so it sits on top.
        window.DrawHeader();
    }

    /// <summary>
    /// Draws a black copy offset one pixel right and down, then the text, to give a drop shadow.
    /// The shadow is resynced on each call because OnGUI changes the source style's font, size and
    /// alignment every pass.
    /// </summary>
    private static void Label(Rect rect, string text, GUIStyle style)
    {
        GUIStyle shadow;
        if (!shadowStyles.TryGetValue(style, out shadow))
        {
            shadow = new GUIStyle(style);
            shadowStyles.Add(style, shadow);
        }
        shadow.font = style.font;
        shadow.fontSize = style.fontSize;
        shadow.fontStyle = style.fontStyle;
        shadow.alignment = style.alignment;
        shadow.normal.textColor = Color.black;
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, shadow);
        GUI.Label(rect, text, style);
    }
    /// <summary>
    /// Removes only the patches made under this Harmony id. The static instance is cleared only if
    /// it is this one, after which the patch methods return early.
    /// </summary>
    private void OnDestroy() { if (window != null) window.Dispose(); if (harmony != null) harmony.UnpatchSelf(); if (instance == this) instance = null; }
    /// <summary>
    /// Tints the white texture with the given color, then restores GUI.color.
    /// </summary>
    private static void Fill(Rect rect, Color color) { Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
    private sealed class Row { public string Name, Value, ETA; public Skills.SkillType SkillType; public float Progress; }
}

/// <summary>
/// While the configuration manager window is open, the map, menu, store and inventory checks return
/// false and HudVisible returns true.
/// </summary>
internal static class SagaConfigPreview
{
    private static BaseUnityPlugin manager;
    private static PropertyInfo displaying;
    private static float retry;
    private static bool open;
    internal static bool Open
    {
        get
        {
            // The result is cached for each frame. Because frame starts at -1, the first call
            // always evaluates.
            if (frame == Time.frameCount) return open;
            frame = Time.frameCount; open = false;
            // The plugin lookup is retried at most every 2 seconds until it succeeds, and never
            // again afterwards.
            if (manager == null && Time.unscaledTime >= retry)
            {
                retry = Time.unscaledTime + 2f;
                BepInEx.PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out info))
                {
                    manager = info.Instance;
                    displaying = manager.GetType().GetProperty("DisplayingWindow", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            if (manager != null && displaying != null)
            {
                // A reflection failure is treated as the window being closed.
                try { open = (bool)displaying.GetValue(manager, null); } catch { open = false; }
            }
            return open;
        }
    }
    internal static bool HudVisible(Hud hud) { return hud != null && (Open || hud.IsVisible()); }
    internal static bool MenuVisible() { return !Open && Menu.IsVisible(); }
    internal static bool MapVisible() { return !Open && Minimap.IsOpen(); }
    internal static bool StoreVisible() { return !Open && StoreGui.IsVisible(); }
    internal static bool InventoryHidesHud() { return !Open && InventoryGui.IsVisible(); }
    private static int frame = -1;
}

/// <summary>
/// Keeps a queue of time and XP-gain samples for each skill id, and derives estimates from the last
/// 60 seconds of them.
/// </summary>
public sealed class SagaSkillRate
{
    private struct Sample { public double Time, XP; }
    private readonly Dictionary<int, Queue<Sample>> samples = new Dictionary<int, Queue<Sample>>();
    public void Clear() { samples.Clear(); }
    public void Add(int skill, double now, double xp)
    {
        // Only finite, positive gains are stored, so each queued sample adds to the sum.
        if (xp <= 0d || double.IsNaN(xp) || double.IsInfinity(xp)) return;
        Queue<Sample> queue;
        if (!samples.TryGetValue(skill, out queue)) { queue = new Queue<Sample>(); samples.Add(skill, queue); }
        Trim(queue, now);
        queue.Enqueue(new Sample { Time = now, XP = xp });
    }
    /// <summary>
    /// Samples 60 seconds old or older are dropped from the front. The queue stays in time order as
    /// long as callers pass non-decreasing times.
    /// </summary>
    private static void Trim(Queue<Sample> queue, double now) { while (queue.Count > 0 && queue.Peek().Time <= now - 60d) queue.Dequeue(); }
    public double Seconds(int skill, double now, double remaining)
    {
        Queue<Sample> queue;
        if (!samples.TryGetValue(skill, out queue)) return double.PositiveInfinity;
        Trim(queue, now);
        double sample = 0d; foreach (Sample value in queue) sample += value.XP;
        if (!(sample > 0d)) return double.PositiveInfinity;
        // The window's XP sum is treated as a per-minute rate, even when the samples span less
        // than a minute. For example, 150 XP remaining with 30 gained gives 300 seconds.
        return Math.Max(0d, remaining) * 60d / sample;
    }
    public double Actions(int skill, double now, double remaining)
    {
        Queue<Sample> queue;
        if (!samples.TryGetValue(skill, out queue)) return double.PositiveInfinity;
        Trim(queue, now);
        double sample = 0d; foreach (Sample value in queue) sample += value.XP;
        if (!(sample > 0d) || queue.Count <= 0) return double.PositiveInfinity;
        // The action count is the remaining XP divided by the average gain per sample, rounded up.
        // For example, 10 remaining with 4 samples totaling 3 gives ceil(13.33) = 14.
        return Math.Ceiling(Math.Max(0d, remaining) * queue.Count / sample);
    }
    public static string FormatActions(double count)
    {
        // No data gives an empty string, so the row shows no estimate.
        if (double.IsInfinity(count) || double.IsNaN(count)) return "";
        return "Next level: ~" + count.ToString("0", CultureInfo.InvariantCulture) + (count == 1d ? " action" : " actions");
    }
    public static double RetainedGain(double oldLevel, double oldXP, double requirement, double level, double xp)
    {
        // The gain is 0 at level 100, when the level drops or when it jumps more than one level.
        // On a single level-up the old requirement is added back. For example, old XP 9.5,
        // requirement 10 and new XP 0 give 0.5.
        if (oldLevel >= 100d || level < oldLevel || level > oldLevel + 1.001d) return 0d;
        return Math.Max(0d, xp - oldXP + (level > oldLevel ? requirement : 0d));
    }
    /// <summary>
    /// Under 1 second prints "&lt;1s", and a day or more prints days with one decimal in the
    /// current culture. Otherwise the value is rounded up to whole seconds: 3725.2 becomes 3726,
    /// which prints "1h 2m", and 125 prints "2m 5s".
    /// </summary>
    public static string Format(double seconds)
    {
        if (double.IsInfinity(seconds) || double.IsNaN(seconds)) return "";
        if (seconds < 1d) return "Next level: <1s";
        if (seconds >= 86400d) return "Next level: ~" + (seconds / 86400d).ToString("0.0") + "d";
        int s = (int)Math.Ceiling(seconds);
        return "Next level: ~" + (s >= 3600 ? (s / 3600) + "h " + ((s % 3600) / 60) + "m" : s >= 60 ? (s / 60) + "m " + (s % 60) + "s" : s + "s");
    }
}
