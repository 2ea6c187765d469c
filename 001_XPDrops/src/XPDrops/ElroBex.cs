/*
 * Shows floating "+XP skill" text to the left of the clock's buff icons whenever the local
 * player's skill gains experience. A Harmony prefix and postfix around the skill's Raise method
 * snapshot the skill before and after, turn the difference into an XP amount and hand it to the
 * plugin instance, which queues it per skill. Update releases queued gains one at a time into a
 * short list of visible drops, and OnGUI places them against the leftmost buff rectangle, read by
 * reflection from two other plugins. SagaConfigPreview keeps drops visible while the configuration
 * window is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Awake indexes Chainloader.PluginInfos directly for the clock and buff plugins, so both must be
/// loaded before this one.
/// </summary>
[BepInPlugin("local.daltelix.xpdrops", "Saga XP Drops", "3.0.0"), BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency), BepInDependency("Azumatt.AzuClock", BepInDependency.DependencyFlags.HardDependency), BepInDependency("local.daltelix.skilldrainclock", BepInDependency.DependencyFlags.HardDependency)]
public sealed class ElroBex : BaseUnityPlugin
{
    /// <summary>
    /// Static so the static Harmony patches can reach the live plugin; OnDestroy clears it, which
    /// makes the patches do nothing.
    /// </summary>
    private static ElroBex instance;
    private static readonly FieldInfo skillData = AccessTools.Field(typeof(Skills), "m_skillData");
    private static readonly MethodInfo nextRequirement = AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement");
    private Harmony harmony; private object buffs;
    /// <summary>
    /// Only clockRect, rested, corpse and powers are required by Awake; the rest may be null and
    /// are checked where they are used.
    /// </summary>
    private FieldInfo clockRect, clockStyle, rested, corpse, powers, foods, others, debuffs;
    private ConfigEntry<bool> show;
    private ConfigEntry<int> fontSize;
    private ConfigEntry<float> duration, distance, gap;
    private GUIStyle style, shadowStyle;
    /// <summary>
    /// Pending keeps at most one entry per skill and at most 64 entries; Update keeps active at no
    /// more than 6 drops.
    /// </summary>
    private readonly List<Drop> pending = new List<Drop>(), active = new List<Drop>();
    /// <summary>
    /// nextDrop is the earliest unscaled time the next pending drop may be released; lastPlayer
    /// detects a character change so queues can be reset.
    /// </summary>
    private float nextDrop; private Player lastPlayer;
    private SagaEffectLayout layout;

    /// <summary>
    /// Born is the enqueue time while pending and is reset to the release time once the drop
    /// becomes active.
    /// </summary>
    private sealed class Drop { public Skills.SkillType Skill; public float XP, Born; public string Text; }
    /// <summary>
    /// Valid stays false unless the prefix confirmed the skill belongs to the local player, which
    /// tells the postfix to ignore the call.
    /// </summary>
    public struct Snapshot { public bool Valid; public float Level, XP, Requirement; }

    private void Awake()
    {
        instance = this;
        layout = new SagaEffectLayout(Config, "XP Drops Layout");
        show = Config.Bind("Display", "Enabled", true, "Show scrolling skill XP gains.");
        fontSize = Config.Bind("Display", "Font Size", 18, new ConfigDescription("XP text size.", new AcceptableValueRange<int>(12, 32)));
        duration = Config.Bind("Display", "Duration", 3f, new ConfigDescription("Seconds each drop remains visible.", new AcceptableValueRange<float>(1, 8)));
        distance = Config.Bind("Display", "Scroll Distance", 90f, new ConfigDescription("Upward travel in pixels. Drops start below the clock and rise toward it.", new AcceptableValueRange<float>(20, 240)));
        gap = Config.Bind("Display", "Gap", 18f, new ConfigDescription("Pixels left of the leftmost clock buff.", new AcceptableValueRange<float>(0, 200)));
        var clockType = Chainloader.PluginInfos["Azumatt.AzuClock"].Instance.GetType();
        clockRect = AccessTools.Field(clockType, "_windowRect");
        clockStyle = AccessTools.Field(clockType, "Style");
        buffs = Chainloader.PluginInfos["local.daltelix.skilldrainclock"].Instance;
        var bt = buffs.GetType();
        rested = AccessTools.Field(bt, "restedTarget");
        corpse = AccessTools.Field(bt, "corpseRunTarget");
        powers = AccessTools.Field(bt, "powerTargets");
        foods = AccessTools.Field(bt, "foodTargets");
        others = AccessTools.Field(bt, "otherTargets");
        debuffs = AccessTools.Field(bt, "debuffTargets");
        // A missing required handle disables the component before any patch is applied, so Update
        // and OnGUI never run.
        if (skillData == null || nextRequirement == null || clockRect == null ||
            rested == null || corpse == null || powers == null)
        { Logger.LogError("XP drops could not find compatible game/clock fields."); enabled = false; return; }

        harmony = new Harmony("local.daltelix.xpdrops");
        var method = AccessTools.Method(typeof(Skills.Skill), "Raise");
        // Priority.Last runs these after other patches' prefixes and postfixes, so the snapshot
        // and the reading see the skill as other mods leave it.
        var before = new HarmonyMethod(typeof(ElroBex), "BeforeRaise") { priority = Priority.Last };
        var after = new HarmonyMethod(typeof(ElroBex), "AfterRaise") { priority = Priority.Last };
        harmony.Patch(method, prefix: before, postfix: after);
        Logger.LogInfo("Scrolling XP gains enabled to the left of the clock buffs.");
    }

    private static void BeforeRaise(Skills.Skill __instance, out Snapshot __state)
    {
        __state = default;
        if (instance == null || !instance.show.Value || Player.m_localPlayer == null || __instance.m_info == null) return;
        var set = Player.m_localPlayer.GetSkills(); if (set == null) return;
        var data = skillData.GetValue(set) as Dictionary<Skills.SkillType, Skills.Skill>;
        // Raise also runs for other characters' skills; only the exact instance stored in the
        // local player's dictionary passes.
        if (data == null || !data.TryGetValue(__instance.m_info.m_skill, out var owned) || !ReferenceEquals(owned, __instance)) return;
        __state.Valid = true; __state.Level = __instance.m_level; __state.XP = __instance.m_accumulator;
        __state.Requirement = (float)nextRequirement.Invoke(__instance, null);
    }

    // Read the vanilla result without modifying it. Level changes include crossed level requirements.
    private static void AfterRaise(Skills.Skill __instance, Snapshot __state)
    {
        // Gains at or above level 100 are not shown.
        if (!__state.Valid || instance == null || __state.Level >= 100f) return;
        float gained = __instance.m_accumulator - __state.XP;
        // For example, level 10 to 11 with 5 XP before and 2 after gives 2 - 5 + Requirement.
        // Level 10 to 12 also runs the loop once with level 11, adding 12^1.5 * 0.5 + 0.5, about
        // 21.28.
        if (__instance.m_level > __state.Level)
        {
            gained += __state.Requirement;
            for (float level = __state.Level + 1f; level < __instance.m_level; level++)
                gained += Mathf.Pow(Mathf.Floor(level + 1f), 1.5f) * 0.5f + 0.5f;
        }
        // A level drop, or a result that is not positive or not finite, is discarded rather than
        // shown.
        if (__instance.m_level < __state.Level || gained <= 0f || float.IsNaN(gained) || float.IsInfinity(gained)) return;
        instance.Enqueue(__instance.m_info.m_skill, gained);
    }

    private void Enqueue(Skills.SkillType skill, float xp)
    {
        if (lastPlayer != Player.m_localPlayer) { pending.Clear(); active.Clear(); lastPlayer = Player.m_localPlayer; }
        if (!CanDraw()) return;
        // Repeated gains for a skill still waiting are added to its existing entry instead of
        // creating a new line.
        for (int i = 0; i < pending.Count; i++) if (pending[i].Skill == skill) { pending[i].XP += xp; return; }
        if (pending.Count < 64) pending.Add(new Drop { Skill = skill, XP = xp, Born = Time.unscaledTime });
    }

    private bool CanDraw()
    {
        // Drops show only with the HUD or inventory up and no map, store or menu over it. While
        // the config window is open, those checks change as SagaConfigPreview describes.
        return show.Value && layout.Visible && Player.m_localPlayer != null && Hud.instance != null &&
            (SagaConfigPreview.HudVisible(Hud.instance) || InventoryGui.IsVisible()) &&
            !SagaConfigPreview.MapVisible() && !SagaConfigPreview.StoreVisible() && !SagaConfigPreview.MenuVisible();
    }

    private void Update()
    {
        // Anything queued while drawing is not possible is thrown away, so hidden gains never
        // appear later.
        if (!CanDraw() || lastPlayer != Player.m_localPlayer) { active.Clear(); pending.Clear(); lastPlayer = Player.m_localPlayer; return; }
        float now = Time.unscaledTime;
        active.RemoveAll(d => now - d.Born >= duration.Value);

        // The 0.25 s wait after a gain is queued lets rapid raises of the same skill merge into
        // one drop.
        if (pending.Count == 0 || now < nextDrop || now - pending[0].Born < 0.25f || active.Count >= 6) return;
        var drop = pending[0]; pending.RemoveAt(0); drop.Born = now;
        string key = "$skill_" + drop.Skill.ToString().ToLowerInvariant();
        string skillName = Localization.instance.Localize(key);
        // If localization returns the key itself or its bracketed form without the '$', the enum
        // name is used instead.
        if (skillName == key || skillName == "[" + key.Substring(1) + "]") skillName = drop.Skill.ToString();
        // Amounts below 0.01 keep four decimals, so 0.005 prints "0.005", while 1.2345 prints
        // "1.23".
        drop.Text = "+" + (drop.XP < 0.01f ? drop.XP.ToString("0.####", CultureInfo.InvariantCulture) : drop.XP.ToString("0.##", CultureInfo.InvariantCulture)) + " XP  " + skillName;
        active.Add(drop);
        // The spacing is the time a drop needs to rise one line. For example, font 18, duration 3
        // and distance 90 give 24 * 3 / 90 = 0.8 s, never less than 0.35 s.
        nextDrop = now + Mathf.Max(0.35f, (fontSize.Value + 6f) * duration.Value / distance.Value);
    }

    /// <summary>
    /// Lowers left to the screen x of the rect's left edge. Inactive or canvas-less rects are
    /// skipped, and overlay canvases use a null camera as the utility expects.
    /// </summary>
    private void IncludeBuff(RectTransform rect, ref float left)
    {
        if (rect == null || !rect.gameObject.activeInHierarchy) return;
        var canvas = rect.GetComponentInParent<Canvas>(); if (canvas == null) return;
        Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(rect);
        left = Mathf.Min(left, RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(bounds.min)).x);
    }

    private void OnGUI()
    {
        if (Event.current.type != EventType.Repaint || !CanDraw() || active.Count == 0) return;
        Rect clock = WelneLor.GetBuffAnchor();
        // A zero-width anchor means there is nothing to place the drops against this frame.
        if (clock.width <= 0f) return;
        float left = clock.xMin;
        IncludeBuff(rested.GetValue(buffs) as RectTransform, ref left);
        IncludeBuff(corpse.GetValue(buffs) as RectTransform, ref left);
        foreach (RectTransform r in powers.GetValue(buffs) as List<RectTransform> ?? new List<RectTransform>()) IncludeBuff(r, ref left);
        if (foods != null) foods.GetValue(buffs);
        // These lists are optional and treated as empty when their field or value is missing.
        foreach (FieldInfo field in new[] { others, debuffs })
            foreach (RectTransform r in (field == null ? null : field.GetValue(buffs) as List<RectTransform>) ?? new List<RectTransform>()) IncludeBuff(r, ref left);
        var source = clockStyle == null ? null : clockStyle.GetValue(null) as GUIStyle;
        // The style is built once; its font and size are refreshed each repaint so config and
        // clock style changes apply immediately.
        if (style == null) { style = new GUIStyle(GUI.skin.label) { padding = new RectOffset(), wordWrap = false, richText = false }; }
        style.font = source == null ? GUI.skin.label.font : source.font;
        style.fontStyle = FontStyle.Bold; style.fontSize = fontSize.Value; style.alignment = TextAnchor.UpperRight;
        if (shadowStyle == null) shadowStyle = new GUIStyle(style);
        shadowStyle.font = style.font; shadowStyle.fontSize = style.fontSize; shadowStyle.fontStyle = style.fontStyle; shadowStyle.alignment = style.alignment;
        shadowStyle.normal.textColor = Color.black; style.normal.textColor = Color.white;
        float width = 0f; foreach (var d in active) width = Mathf.Max(width, style.CalcSize(new GUIContent(d.Text)).x);
        float rightEdge = left - gap.Value;
        float bottom = Mathf.Max(4f, clock.yMin);
        if (rightEdge < width + 4f) { rightEdge = width + 4f; bottom += 110f; }  // compact clocks can occupy their whole top-right column
        // Starting far above the screen lets the first drop use its own scrolled position
        // unconstrained.
        float previousTop = -1000f;
        Color old = GUI.color; Matrix4x4 oldMatrix = GUI.matrix;
        try
        {
            foreach (var d in active)
            {
                // Alpha stays at 1 until 70% of the lifetime, then fades linearly; at t = 0.85 it
                // is 0.5.
                float t = (Time.unscaledTime - d.Born) / duration.Value, a = Mathf.Clamp01((1f - t) / 0.30f);
                // A drop starts distance pixels below bottom and rises to it; each later drop is
                // kept at least one line below the one before so lines never overlap.
                float top = Mathf.Max(previousTop + fontSize.Value + 6f, bottom + distance.Value * (1f - t));
                previousTop = top;
                // Restoring the saved matrix before each drop keeps per-drop layout changes from
                // carrying over to the next.
                GUI.matrix = oldMatrix;
                float x = rightEdge - width, y = top;
                layout.Anchor(ref x, ref y, rightEdge - width, bottom);
                layout.ScaleAt(x, y, width, fontSize.Value + 6);
                Rect r = new Rect(x, y, width, fontSize.Value + 6f);
                GUI.color = new Color(1f, 1f, 1f, a);
                // The black copy drawn one pixel down and right acts as a drop shadow under the
                // white text.
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), d.Text, shadowStyle);
                Color normal = Color.white; normal.a = 1f; style.normal.textColor = normal;
                GUI.Label(r, d.Text, style);
            }
        }
        finally { GUI.color = old; GUI.matrix = oldMatrix; }
    }

    /// <summary>
    /// Removes this plugin's patches so the static hooks stop firing after the plugin is gone.
    /// </summary>
    private void OnDestroy() { if (harmony != null) harmony.UnpatchSelf(); instance = null; }
}

/// <summary>
/// Reports whether the configuration manager window is open and adjusts the visibility checks so
/// HUD elements stay on screen as a preview while settings are edited.
/// </summary>
internal static class SagaConfigPreview
{
    private static BaseUnityPlugin manager;
    private static PropertyInfo displaying;
    private static float retry;
    private static int frame = -1;
    private static bool open;
    internal static bool Open
    {
        get
        {
            // The result is cached per frame so repeated checks in one frame cost a single
            // reflection call.
            if (frame == Time.frameCount) return open;
            frame = Time.frameCount; open = false;
            // While the manager is not found, lookup is retried at most every 2 seconds.
            if (manager == null && Time.unscaledTime >= retry)
            {
                retry = Time.unscaledTime + 2f;
                PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out info))
                { manager = info.Instance; displaying = manager.GetType().GetProperty("DisplayingWindow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            }
            // Any failure reading the property is treated as the window being closed.
            if (manager != null && displaying != null) { try { open = (bool)displaying.GetValue(manager, null); } catch { open = false; } }
            return open;
        }
    }
    /// <summary>
    /// While the window is open the HUD counts as visible, and the menu, map, store and inventory
    /// checks below report false.
    /// </summary>
    internal static bool HudVisible(Hud hud) { return hud != null && (Open || hud.IsVisible()); }
    internal static bool MenuVisible() { return !Open && Menu.IsVisible(); }
    internal static bool MapVisible() { return !Open && Minimap.IsOpen(); }
    internal static bool StoreVisible() { return !Open && StoreGui.IsVisible(); }
    internal static bool InventoryHidesHud() { return !Open && InventoryGui.IsVisible(); }
}
