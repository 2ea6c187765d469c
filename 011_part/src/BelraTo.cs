/*
 * Draws a real-world local clock in the bottom-right corner of the screen as a game plugin
 * overlay. BelraTo binds its display settings in Awake and flips a temporary visibility flag on
 * the Home key in Update. On repaint events, OnGUI checks the visibility gates, swaps in the
 * game's font once it can be found, rebuilds the text once per minute and draws it inside a panel
 * from SagaPanelAppearance. SagaConfigPreview finds the configuration manager plugin by reflection
 * and caches its window-open state once per frame. While that window is open, its menu, map, store
 * and inventory checks return false, so the clock stays on screen.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[BepInPlugin("local.daltelix.realclock", "Saga Real Clock", "3.0.0")]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency)]
public sealed class BelraTo : BaseUnityPlugin
{
  /// <summary>
  /// Last drawn panel rectangle, published together with ScreenVisible for other code to read.
  /// </summary>
  public static Rect ScreenRect;
  public static bool ScreenVisible;
  readonly GUIContent content = new GUIContent();
  ConfigEntry<int> fontSize;
  ConfigEntry<int> rightMargin, bottomMargin;
  ConfigEntry<bool> hideInMenus;
  Font font;
  bool ownsFont, foundGameFont;
  float nextFontCheck;
  GUIStyle style;
  /// <summary>
  /// DateTime ticks are never negative, so -1 forces the text to be built on the first repaint.
  /// </summary>
  long lastMinute = -1;
  bool visible = true;
  ConfigEntry<bool> enabledClock;
  SagaPanelAppearance appearance;
  void Awake()
  {
    appearance = new SagaPanelAppearance(Config, true, 0f);
    enabledClock = Config.Bind("Display", "Enabled", true, "Enable the real-world clock. The Home key remains a temporary visibility toggle.");
    fontSize = Config.Bind("Display", "Font Size", 32, new ConfigDescription("Clock font size.", new AcceptableValueRange<int>(12, 72)));
    rightMargin = Config.Bind("Display", "Right Margin", 28, new ConfigDescription("Distance from the right screen edge in pixels.", new AcceptableValueRange<int>(0, 400)));
    bottomMargin = Config.Bind("Display", "Bottom Margin", 24, new ConfigDescription("Distance from the bottom screen edge in pixels.", new AcceptableValueRange<int>(0, 400)));
    hideInMenus = Config.Bind("Display", "Hide In Menus", true, "Hide with the full map, inventory, store and pause menu.");

    // The OS font is only a fallback until the game font turns up, and ownsFont marks it as
    // created here so it can be destroyed.
    font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, fontSize.Value);
    ownsFont = true;
    Logger.LogInfo("Bottom-right local clock enabled: DDMMMYYYY hh:mm AM/PM, uppercase English month.");
  }

  void Update()
  {
    if (Input.GetKeyDown(KeyCode.Home)) visible = !visible;
  }

  void OnGUI()
  {
    // OnGUI runs for several event types each frame, but only repaint draws. Resetting
    // ScreenVisible here leaves it false whenever a check below returns early.
    if (Event.current.type != EventType.Repaint) return;
    ScreenVisible = false;
    if (!enabledClock.Value || !appearance.InventoryVisible || !visible || Player.m_localPlayer == null) return;
    if (!SagaConfigPreview.Open && hideInMenus.Value &&
        (SagaConfigPreview.MapVisible() || SagaConfigPreview.StoreVisible() ||
         SagaConfigPreview.MenuVisible())) return;
    // The scan over all loaded fonts is costly, so it runs at most every 2 seconds of unscaled
    // time, and it stops for good once the game font is found.
    if (!foundGameFont && Time.unscaledTime >= nextFontCheck)
    {
      nextFontCheck = Time.unscaledTime + 2f;
      foreach (var candidate in Resources.FindObjectsOfTypeAll<Font>())
        if (candidate.name == "AveriaSerifLibre-Bold")
        {
          if (ownsFont && font != null) Destroy(font);
          font = candidate;
          ownsFont = false;
          foundGameFont = true;
          // The style may already have been built with the fallback font, which was just
          // destroyed.
          if (style != null) style.font = font;
          Logger.LogInfo("Using Valheim Averia Serif Libre Bold font.");
          break;
        }
    }
    if (style == null)
    {
      style = new GUIStyle(GUI.skin.label)
      {
        font = font,
        fontStyle = FontStyle.Bold,
        alignment = TextAnchor.UpperRight,
        richText = false,
        wordWrap = false,
        padding = new RectOffset(0, 0, 0, 0)
      };
    }
    style.fontSize = fontSize.Value;
    var now = DateTime.Now;
    // A minute holds 600,000,000 ticks, so the bucket changes once per minute and the string is
    // only reformatted then.
    long bucket = now.Ticks / TimeSpan.TicksPerMinute;
    if (bucket != lastMinute)
    {
      // The invariant culture gives English month abbreviations, and the uppercasing turns "Mar"
      // into "MAR".
      content.text = now.ToString("ddMMMyyyy hh:mm tt", CultureInfo.InvariantCulture).ToUpperInvariant();
      lastMinute = bucket;
    }

    var size = style.CalcSize(content);
    // The text rectangle is clamped to stay at least 2 pixels inside the top and left edges.
    var rect = new Rect(
        Mathf.Max(2f, Screen.width - size.x - rightMargin.Value),
        Mathf.Max(2f, Screen.height - size.y - bottomMargin.Value),
        size.x + 1f, size.y + 1f);
    // The panel is sized around the text plus the header, then re-anchored by the same margins and
    // clamped at zero before Position may move it.
    var panel = appearance.Size(new Vector2(rect.width, rect.height + appearance.HeaderHeight), 100f, 24f + appearance.HeaderHeight);
    rect = new Rect(Mathf.Max(0f, Screen.width - panel.x - rightMargin.Value),
        Mathf.Max(0f, Screen.height - panel.y - bottomMargin.Value), panel.x, panel.y);
    rect = appearance.Position(rect);
    ScreenRect = rect;
    ScreenVisible = true;
    appearance.Draw(rect, 0.6f, "Clock");
    // Text is drawn in the area below the panel header.
    rect.y += appearance.HeaderHeight;
    rect.height -= appearance.HeaderHeight;
    var old = GUI.color;
    // A white GUI.color leaves the text colours untinted, and the old colour is restored
    // afterwards.
    GUI.color = Color.white;
    style.normal.textColor = Color.black;
    // Four black copies offset by (±1, ±1) form an outline under the orange text.
    for (int x = -1; x <= 1; x += 2)
      for (int y = -1; y <= 1; y += 2)
        GUI.Label(new Rect(rect.x + x, rect.y + y, rect.width, rect.height), content, style);
    style.normal.textColor = new Color(1f, 0.6413793f, 0f);
    GUI.Label(rect, content, style);
    GUI.color = old;
  }

  void OnDestroy()
  {
    ScreenVisible = false;
    // Only the font created in Awake is destroyed, never the game's own font.
    if (ownsFont && font != null) Destroy(font);
  }
}

internal static class SagaConfigPreview
{
  static BepInEx.BaseUnityPlugin manager;
  static PropertyInfo displaying;
  static float retry;
  internal static bool Open
  {
    get
    {
      // The result is computed once per frame and reused by every later call in that frame.
      if (frame == Time.frameCount) return open;
      frame = Time.frameCount; open = false;
      // Until the configuration manager is found, the lookup is retried every 2 seconds.
      if (manager == null && Time.unscaledTime >= retry)
      {
        retry = Time.unscaledTime + 2f;
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
            "com.bepis.bepinex.configurationmanager", out var info))
        {
          manager = info.Instance;
          displaying = manager.GetType().GetProperty("DisplayingWindow",
              BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
      }
      if (manager != null && displaying != null)
        try { open = (bool)displaying.GetValue(manager, null); }
        catch { open = false; }
      return open;
    }
  }
  /// <summary>
  /// Starting at -1, frame never matches the current frame count, so the first call always
  /// computes.
  /// </summary>
  static int frame = -1; static bool open;
  internal static bool HudVisible(Hud hud)
  { return hud != null && (Open || hud.IsVisible()); }
  internal static bool MenuVisible() { return !Open && Menu.IsVisible(); }
  internal static bool MapVisible() { return !Open && Minimap.IsOpen(); }
  internal static bool StoreVisible() { return !Open && StoreGui.IsVisible(); }
  internal static bool InventoryHidesHud() { return !Open && InventoryGui.IsVisible(); }
}
