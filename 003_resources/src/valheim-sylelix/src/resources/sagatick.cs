/*
 * Shows a small square that flashes between white and a dark fill on a steady beat, with
 * alternating clicks, while the local player is in combat. Harmony patches on targeting and damage
 * stamp a combat timestamp. Update compares that timestamp against the grace time, advances
 * CombatBeat, plays the click and sets the shared showing flag. OnGUI reads that flag and draws
 * the square through SagaTickWindow, which handles placement, dragging while the inventory is
 * open, and saving the position. SagaConfigPreview keeps the square visible while the
 * configuration manager window is open, so settings can be previewed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Schedules alternating beats on a caller-supplied clock and reports when one is due.
/// </summary>
public sealed class CombatBeat
{
    /// <summary>
    /// Due time of the next beat, or 0 while idle.
    /// </summary>
    private double next;

    public bool Active { get; private set; }
    public bool White { get; private set; }
    /// <summary>
    /// Returns true at most once per call, even when several beats were missed. Example: interval
    /// 0.6, next 10.0, now 11.3 gives beats = floor(1.3/0.6)+1 = 3, which is odd, so White flips
    /// and next becomes 11.8. The parity check leaves the colour where it would be if each beat had
    /// toggled separately.
    /// </summary>
    public bool Advance(double now, bool engaged, double interval)
    {
        if (!engaged)
        {
            Active = false;
            White = false;
            next = 0;
            return false;
        }

        // The 0.15 floor keeps the beat-count division finite for zero or negative config values.
        interval = Math.Max(0.15, interval);
        // The first engaged call fires a white beat immediately.
        if (!Active)
        {
            Active = true;
            White = true;
            next = now + interval;
            return true;
        }

        if (now < next)
            return false;

        var beats = (long)Math.Floor((now - next) / interval) + 1;
        if ((beats & 1L) != 0)
            White = !White;

        next += beats * interval;
        return true;
    }
}

/// <summary>
/// Reports whether the configuration manager window is open. While it is, the menu, map, store and
/// inventory checks below report false.
/// </summary>
internal static class SagaConfigPreview
{
    private static BaseUnityPlugin manager;
    private static PropertyInfo displaying;
    private static float retry;
    /// <summary>
    /// -1 never matches a frame count, so the first read always computes.
    /// </summary>
    private static int frame = -1;
    private static bool open;

    internal static bool Open
    {
        get
        {
            // The result is cached per frame because Update and OnGUI query it several times.
            if (frame == Time.frameCount)
                return open;

            frame = Time.frameCount;
            open = false;
            // While the plugin is not found, lookup is retried at most every 2 seconds of unscaled
            // time. Once found, the instance is kept.
            if (manager == null && Time.unscaledTime >= retry)
            {
                retry = Time.unscaledTime + 2f;
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out info))
                {
                    manager = info.Instance;
                    displaying = manager.GetType().GetProperty("DisplayingWindow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }

            if (manager != null && displaying != null)
            {
                try
                {
                    // Reflection failures count as closed.
                    open = (bool)displaying.GetValue(manager, null);
                }
                catch
                {
                    open = false;
                }
            }

            return open;
        }
    }

    internal static bool HudVisible(Hud hud)
    {
        // The HUD counts as visible while the preview window is open, even if the game hides it.
        return hud != null && (Open || hud.IsVisible());
    }

    internal static bool MenuVisible()
    {
        return !Open && Menu.IsVisible();
    }

    internal static bool MapVisible()
    {
        return !Open && Minimap.IsOpen();
    }

    internal static bool StoreVisible()
    {
        return !Open && StoreGui.IsVisible();
    }

    internal static bool InventoryHidesHud()
    {
        return !Open && InventoryGui.IsVisible();
    }
}

/// <summary>
/// Places the panel rectangle, lets it be dragged while the inventory is open, and stores the
/// position as a 0 to 1 fraction of the free screen space, with -1 meaning automatic.
/// </summary>
internal sealed class SagaTickWindow
{
    private readonly ConfigEntry<float> x;
    private readonly ConfigEntry<float> y;
    private SagaPanelAppearance appearance;
    private readonly int hint;
    private bool dragging;
    private int control;
    private Vector2 offset;
    private Vector2 position;
    private GameObject blocker;
    private RectTransform blockRect;

    public SagaTickWindow(ConfigFile config, string name)
    {
        // The name's hash seeds the IMGUI control ID used for dragging.
        hint = name.GetHashCode();
        appearance = new SagaPanelAppearance(config, true, 1f);
        x = config.Bind("Window", "Position X", -1f, "Saved horizontal position, 0 to 1. Set both positions to -1 to restore automatic placement.");
        y = config.Bind("Window", "Position Y", -1f, "Saved vertical position, 0 to 1. Drag the square while inventory is open to move it.");
    }

    /// <summary>
    /// Example: screen width 1920, rect width 40 and x 940 give 940/1880 = 0.5. Max(1, …) avoids
    /// dividing by zero when the rect fills the screen.
    /// </summary>
    private void Save(Rect rect)
    {
        appearance.SavePosition(rect.position);
        x.Value = Mathf.Clamp01(rect.x / Mathf.Max(1, Screen.width - rect.width));
        y.Value = Mathf.Clamp01(rect.y / Mathf.Max(1, Screen.height - rect.height));
    }

    /// <summary>
    /// Position order is: the saved fraction first, then appearance.Position, and during a drag the
    /// tracked position overrides both. The rightmost reservedRight pixels are excluded from the
    /// drag handle.
    /// </summary>
    public Rect Place(Rect rect, float reservedRight)
    {
        // Dragging can only begin while the inventory is open and the preview window is closed.
        var adjust = InventoryGui.IsVisible() && !SagaConfigPreview.Open;
        if (!dragging && x.Value >= 0 && y.Value >= 0)
            rect.position = new Vector2(x.Value * Mathf.Max(0, Screen.width - rect.width), y.Value * Mathf.Max(0, Screen.height - rect.height));
        if (!dragging)
            rect = appearance.Position(rect);
        if (dragging)
            rect.position = position;

        var current = Event.current;
        // IMGUI control IDs must be requested on every event in the same order, so this runs
        // before any branching.
        var id = GUIUtility.GetControlID(hint, FocusType.Passive);
        var handle = new Rect(rect.x, rect.y, Mathf.Max(0, rect.width - reservedRight), rect.height);
        if (adjust && current.type == EventType.MouseDown && current.button == 0 && handle.Contains(current.mousePosition))
        {
            dragging = true;
            control = id;
            // Taking hotControl keeps the drag events routed here.
            GUIUtility.hotControl = id;
            offset = current.mousePosition - rect.position;
            position = rect.position;
            current.Use();
        }

        if (dragging && GUIUtility.hotControl == control && current.type == EventType.MouseDrag)
        {
            rect.position = current.mousePosition - offset;
            current.Use();
        }

        // The rect is clamped so it stays fully on screen.
        rect.x = Mathf.Clamp(rect.x, 0, Mathf.Max(0, Screen.width - rect.width));
        rect.y = Mathf.Clamp(rect.y, 0, Mathf.Max(0, Screen.height - rect.height));

        if (dragging)
        {
            position = rect.position;
            // A drag ends on left mouse up, or as soon as adjusting is no longer allowed, and the
            // final position is saved either way.
            if (!adjust || (current.type == EventType.MouseUp && current.button == 0))
            {
                dragging = false;
                if (GUIUtility.hotControl == control)
                    GUIUtility.hotControl = 0;
                Save(rect);
                if (current.type == EventType.MouseUp)
                    current.Use();
            }
        }

        SetBlocker(rect, adjust);

        return rect;
    }

    /// <summary>
    /// Lazily builds an invisible overlay canvas with a high sorting order. Its transparent image
    /// catches clicks over the panel so they don't reach the inventory UI behind it.
    /// </summary>
    private void SetBlocker(Rect rect, bool active)
    {
        if (active && blocker == null)
        {
            blocker = new GameObject("Saga panel inventory click shield", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            var canvas = blocker.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32760;
            var child = new GameObject("Panel area", typeof(RectTransform), typeof(Image));
            blockRect = child.GetComponent<RectTransform>();
            blockRect.SetParent(blocker.transform, false);
            // Top-left anchors and pivot match IMGUI's origin. IMGUI y grows downward, hence the
            // negated y below.
            blockRect.anchorMin = blockRect.anchorMax = blockRect.pivot = new Vector2(0, 1);
            var image = child.GetComponent<Image>();
            image.color = Color.clear;
            image.raycastTarget = true;
        }

        if (blocker == null)
            return;

        blocker.SetActive(active);
        blockRect.anchoredPosition = new Vector2(rect.x, -rect.y);
        blockRect.sizeDelta = rect.size;
    }

    /// <summary>
    /// If a drag is interrupted, the last drag position is saved using the shield's size, or zero
    /// size if no shield exists.
    /// </summary>
    public void Hide()
    {
        if (blocker != null)
            blocker.SetActive(false);
        if (dragging)
        {
            Save(new Rect(position.x, position.y, blockRect == null ? 0 : blockRect.rect.width, blockRect == null ? 0 : blockRect.rect.height));
            dragging = false;
            if (GUIUtility.hotControl == control)
                GUIUtility.hotControl = 0;
        }
    }

    public void Dispose()
    {
        Hide();
        if (blocker != null)
            UnityEngine.Object.Destroy(blocker);
    }
}

/// <summary>
/// Plugin entry point; owns the configuration, the audio and the patches, and connects combat
/// detection to the beat and the window.
/// </summary>
[BepInPlugin("local.daltelix.sagatick", "Saga Combat Metronome", "3.0.0")]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency)]
public sealed class SagaTickPro : BaseUnityPlugin
{
    /// <summary>
    /// Static handle used by the Harmony callbacks; cleared on destroy.
    /// </summary>
    private static SagaTickPro instance;
    private readonly CombatBeat beat = new CombatBeat();
    private Harmony harmony;
    private ConfigEntry<bool> enabledPanel, soundEnabled;
    private ConfigEntry<int> size;
    private ConfigEntry<float> interval, volume, linger;
    private SagaTickWindow window;
    private SagaPanelAppearance appearance;
    private AudioSource source;
    private AudioClip tick, tock;
    private Player player;
    /// <summary>
    /// Negative infinity keeps combat disengaged until the first combat event.
    /// </summary>
    private float lastCombat = float.NegativeInfinity;
    /// <summary>
    /// Written in Update and read in OnGUI.
    /// </summary>
    private bool showing;

    private void Awake()
    {
        instance = this;
        appearance = new SagaPanelAppearance(Config, true, 1f);
        enabledPanel = Config.Bind("Display", "Enabled", true, "Show the square only during local combat.");
        size = Config.Bind("Display", "Size", 24, new ConfigDescription("Square size with 1px black border. Drag it while inventory is open during combat.", new AcceptableValueRange<int>(12, 64)));
        interval = Config.Bind("Timing", "Beat Interval Seconds", 0.6f, new ConfigDescription("Practice rhythm, not an enemy attack predictor or a server tick. Seconds between alternating beats.", new AcceptableValueRange<float>(0.15f, 3f)));
        linger = Config.Bind("Timing", "Combat Grace Seconds", 5f, new ConfigDescription("Hide after this long without alerted targeting or hits involving you.", new AcceptableValueRange<float>(1f, 30f)));
        soundEnabled = Config.Bind("Audio", "Enabled", true, "Play a quiet alternating tick and tock during combat.");
        volume = Config.Bind("Audio", "Volume", 0.08f, new ConfigDescription("Tick volume, 0 to 1.", new AcceptableValueRange<float>(0f, 1f)));
        window = new SagaTickWindow(Config, "Combat metronome");

        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.volume = 1f;
        tick = MakeClick("Combat tick", 1250f);
        tock = MakeClick("Combat tock", 850f);

        harmony = new Harmony("local.daltelix.sagatick");
        // All three patches only update lastCombat. Targeting runs after the original method; both
        // damage paths run before it.
        harmony.Patch(AccessTools.Method(typeof(Player), "RPC_OnTargeted"), postfix: new HarmonyMethod(typeof(SagaTickPro), "Targeted"));
        harmony.Patch(AccessTools.Method(typeof(Character), "Damage"), prefix: new HarmonyMethod(typeof(SagaTickPro), "Hit"));
        harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(SagaTickPro), "Received"));
    }

    /// <summary>
    /// Builds a 0.04 s mono click (882 samples at 22050 Hz): a 2 ms linear attack, exponential
    /// decay, a linear fade to zero at the end, and a 0.65 peak. Tick uses 1250 Hz and tock 850 Hz.
    /// </summary>
    private static AudioClip MakeClick(string name, float frequency)
    {
        var samples = new float[882];
        const int rate = 22050;
        for (var index = 0; index < samples.Length; index++)
        {
            var time = (double)index / rate;
            var decay = Math.Min(1, time / 0.002) * Math.Exp(-time * 130) * (1 - (double)index / samples.Length);
            samples[index] = (float)(Math.Sin(Math.PI * 2 * frequency * time) * decay * 0.65);
        }

        var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
        typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { samples, 0 });
        return clip;
    }

    /// <summary>
    /// __2 is the original method's third argument. The timestamp is only stamped for the local
    /// player when it is true.
    /// </summary>
    private static void Targeted(Player __instance, bool __2)
    {
        if (instance != null && __instance == Player.m_localPlayer && __2)
            instance.lastCombat = Time.unscaledTime;
    }

    /// <summary>
    /// Forwards the second argument so received damage is judged the same way as direct damage.
    /// </summary>
    private static void Received(Character __instance, HitData __1)
    {
        Hit(__instance, __1);
    }

    /// <summary>
    /// Counts hits in either direction between the local player and a character that is neither
    /// tamed nor a player.
    /// </summary>
    private static void Hit(Character __instance, HitData __0)
    {
        if (instance == null || Player.m_localPlayer == null || __0 is null)
            return;

        var attacker = __0.GetAttacker();
        if (attacker == null)
            return;

        var player = Player.m_localPlayer;
        // other is the attacker when the player is hit, the victim when the player attacks, and
        // null otherwise.
        var other = __instance == player ? attacker : attacker == player ? __instance : null;
        if (other != null && other != player && !other.IsTamed() && !other.IsPlayer())
            instance.lastCombat = Time.unscaledTime;
    }

    private void Update()
    {
        var current = Player.m_localPlayer;
        // A change of player resets both the combat timer and the beat.
        if (player != current)
        {
            player = current;
            lastCombat = float.NegativeInfinity;
            beat.Advance(0, false, interval.Value);
        }
        var visible = appearance.InventoryVisible && enabledPanel.Value && player != null && !player.IsDead() && Hud.instance != null && (SagaConfigPreview.HudVisible(Hud.instance) || InventoryGui.IsVisible()) && !SagaConfigPreview.MenuVisible() && !SagaConfigPreview.MapVisible() && Time.timeScale > 0;
        var engaged = Time.unscaledTime - lastCombat < linger.Value;
        // Outside combat the square still shows while the inventory or preview is open, so it can
        // be moved or previewed. The beat stays reset then, so the square does not flash.
        showing = visible && (engaged || SagaConfigPreview.Open || InventoryGui.IsVisible());

        // Passing visible && engaged resets the beat whenever the panel is hidden, so the next
        // combat starts on white.
        var changed = beat.Advance(Time.unscaledTime, visible && engaged, interval.Value);
        if (!showing)
        {
            if (source.isPlaying)
                source.Stop();
            window.Hide();
            return;
        }

        // A white beat plays tick and a dark beat plays tock.
        if (changed && soundEnabled.Value && volume.Value > 0 && Application.isFocused)
            source.PlayOneShot(beat.White ? tick : tock, volume.Value);

        if (!soundEnabled.Value || !Application.isFocused)
        {
            if (source.isPlaying)
                source.Stop();
        }
    }

    private void OnGUI()
    {
        if (!showing)
        {
            window.Hide();
            return;
        }

        var old = GUI.depth;
        // A lower depth draws this GUI above GUI at the default depth; the old value is restored
        // in finally.
        GUI.depth = -100;
        try
        {
            var chrome = appearance.Size(new Vector2(size.Value, size.Value + appearance.HeaderHeight), 12, 12 + appearance.HeaderHeight);
            // Place runs for every event so drag input is handled. Drawing happens only on
            // Repaint.
            var rect = window.Place(appearance.Position(new Rect(Screen.width * 0.5f + 230, 110, chrome.x, chrome.y)), 0);
            if (Event.current.type != EventType.Repaint)
                return;
            appearance.Draw(rect, 1, "Combat");
            rect.y += appearance.HeaderHeight;
            rect.height -= appearance.HeaderHeight;
            // Fills the inset interior, then draws four one-pixel border edges around it.
            Fill(new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2), beat.White ? Color.white : appearance.Background(0.5f));
            Fill(new Rect(rect.x, rect.y, rect.width, 1), appearance.Border);
            Fill(new Rect(rect.x, rect.yMax - 1, rect.width, 1), appearance.Border);
            Fill(new Rect(rect.x, rect.y, 1, rect.height), appearance.Border);
            Fill(new Rect(rect.xMax - 1, rect.y, 1, rect.height), appearance.Border);
        }
        finally
        {
            GUI.depth = old;
        }
    }

    /// <summary>
    /// Draws a tinted solid rectangle and restores GUI.color afterwards.
    /// </summary>
    private static void Fill(Rect rect, Color color)
    {
        var old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Removes the patches, the window shield and the audio objects, then clears the static handle
    /// so the callbacks stop.
    /// </summary>
    private void OnDestroy()
    {
        if (!ReferenceEquals(harmony, null))
            harmony.UnpatchSelf();
        if (!ReferenceEquals(window, null))
            window.Dispose();
        if (source != null) { source.Stop(); Destroy(source); }
        if (tick != null) Destroy(tick);
        if (tock != null) Destroy(tock);
        instance = null;
    }
}
