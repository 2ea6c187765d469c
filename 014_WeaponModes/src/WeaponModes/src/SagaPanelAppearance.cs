/*
 * Binds a panel's visibility, placement, size and color settings and turns them into per-frame
 * answers: whether the panel shows, where its rect lands, how big it is and how its frame is
 * painted. Callers size a rect with Size, place it with Position and paint it with Draw.
 * SavePosition and ResetPosition write back the pixel anchor that Position reads. Tool Window mode
 * also applies when panel management is off or ForceToolWindow is set. It removes the header and
 * border from both the reported height and the drawing.
 */
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// Selects whether combat state decides visibility; InventoryVisible ignores it while preview or
/// inventory is open.
/// </summary>
public enum SagaVisibilityTrigger { Always, InCombat, OutOfCombat }

public sealed class SagaPanelAppearance
{
    private readonly ConfigEntry<float> width, height, x, y, scale;
    /// <summary>
    /// Set from code rather than config; it forces header-less drawing alongside the Tool Window
    /// setting.
    /// </summary>
    public bool ForceToolWindow;
    private readonly ConfigEntry<SagaVisibilityTrigger> trigger;
    private readonly ConfigEntry<float> visibilityDelay;
    private readonly ConfigEntry<bool> tool, persistInventory;
    private readonly ConfigEntry<Color> background, border;

    public SagaPanelAppearance(ConfigFile config, bool toolDefault, float backgroundAlpha = 1f)
    {
        trigger = config.Bind("Visibility", "Trigger", SagaVisibilityTrigger.Always, "Always, only during combat, or only outside combat. Inventory/F1 reveal it for layout.");
        visibilityDelay = config.Bind("Visibility", "Combat Hide Delay", 5f, new ConfigDescription("Seconds after the latest combat activity before combat visibility ends.", new AcceptableValueRange<float>(0f, 300f)));
        x = config.Bind("Window Appearance", "X", -1f, "Horizontal position in screen pixels from the left. -1 uses the default/saved drag position.");
        y = config.Bind("Window Appearance", "Y", -1f, "Vertical position in screen pixels from the top. -1 uses the default/saved drag position.");
        scale = config.Bind("Window Appearance", "Scale", 1f, new ConfigDescription("Independent layout scale.", new AcceptableValueRange<float>(.25f, 3f)));
        persistInventory = config.Bind("Window Appearance", "Persist Through Inventory", true, "Keep this panel visible while Tab/inventory is open. Disable to hide it during inventory. F1 preview remains visible; enable this to drag the panel with Tab.");
        width = config.Bind("Window Appearance", "Width", 0f, new ConfigDescription("Window width in screen pixels. 0 uses the existing automatic size. Content-safe minimums and screen bounds apply.", new AcceptableValueRange<float>(0f, 7680f)));
        height = config.Bind("Window Appearance", "Height", 0f, new ConfigDescription("Window height in screen pixels. 0 uses the existing automatic size. Content-safe minimums and screen bounds apply.", new AcceptableValueRange<float>(0f, 4320f)));
        tool = config.Bind("Window Appearance", "Tool Window", toolDefault, "Hide the window header and border. Content remains visible; drag while inventory is open. Turn this off to restore the header controls.");
        // The default alpha comes from the constructor argument, so each owner can start with its
        // own opacity.
        background = config.Bind("Window Appearance", "Background Color", new Color(.035f, .04f, .035f, backgroundAlpha), "Panel background color. Alpha multiplies the existing opacity; alpha 0 gives a transparent background.");
        border = config.Bind("Window Appearance", "Border Color", new Color(.38f, .26f, .13f, 1f), "Panel border and header accent color. Does not recolor health, stamina, rarity, or damage indicators.");
    }

    public bool InventoryVisible
    {
        get
        {
            // Checks run in order: preview always shows, an open inventory defers only to Persist
            // Through Inventory, and only after that does the trigger apply.
            if (SagaConfigPreview.Open) return true;
            if (InventoryGui.IsVisible()) return persistInventory.Value;
            if (trigger.Value == SagaVisibilityTrigger.Always) return true;
            // Combat means the local player is sensed or the latest combat fell within the delay.
            // With no local player it is false, so InCombat hides and OutOfCombat shows.
            bool combat = Player.m_localPlayer && (Player.m_localPlayer.IsSensed() || Time.unscaledTime - SagaPanelUI.LastCombatAt <= visibilityDelay.Value);
            return trigger.Value == SagaVisibilityTrigger.InCombat ? combat : !combat;
        }
    }
    public float Scale => scale.Value;
    public Rect Position(Rect rect)
    {
        if (x.Value >= 0f) rect.x = x.Value;
        if (y.Value >= 0f) rect.y = y.Value;
        // Max(0, …) pins a rect wider or taller than the screen to the left or top edge instead of
        // giving Clamp an inverted range.
        rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width - rect.width));
        rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height - rect.height));
        return rect;
    }
    /// <summary>
    /// Stores raw pixels; Position clamps them later, so a saved value beyond the current screen is
    /// pulled back in.
    /// </summary>
    public void SavePosition(Vector2 value) { x.Value = value.x; y.Value = value.y; }
    /// <summary>
    /// -1 on both axes makes Position keep the incoming rect's coordinates and only clamp them.
    /// </summary>
    public void ResetPosition() { x.Value = y.Value = -1f; }
    public bool ToolWindow => !SagaPanelUI.ManagementEnabled || ForceToolWindow || tool.Value;
    /// <summary>
    /// Zero in Tool Window mode lets callers start content at the very top of the rect.
    /// </summary>
    public float HeaderHeight => ToolWindow ? 0 : 31;
    /// Border color; Tool Window intentionally has no border.
    public Color Border => ToolWindow ? Color.clear : border.Value;
    /// Header overlay derived from the same border color.
    public Color Header { get { var value = border.Value; return new Color(value.r * .45f, value.g * .45f, value.b * .45f, value.a); } }
    /// Background color; its alpha multiplies panel opacity.
    public Color Background(float opacity) { var value = background.Value; value.a *= opacity; return value; }
    public void Draw(Rect rect, float opacity, string title)
    {
        // GUI.color is global state, so it is saved here and restored in finally even if a draw
        // call throws.
        var originalColor = GUI.color;
        try
        {
            GUI.color = Background(opacity);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Tool windows get only the background fill; the four one-pixel edges, the 29-pixel
            // header strip and the title are skipped.
            if (ToolWindow) return;
            GUI.color = Border;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.color = Header;
            GUI.DrawTexture(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, 29f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(rect.x + 8f, rect.y + 3f, rect.width - 16f, 24f), title, SagaPanelUI.TextStyle(16, TextAnchor.MiddleLeft));
        }
        finally { GUI.color = originalColor; }
    }
    /// Width/Height are scaled by Scale; zero retains the panel's automatic size.
    public Vector2 Size(Vector2 automatic, float minWidth, float minHeight) => new Vector2(Mathf.Min(Screen.width, Mathf.Max(minWidth, (width.Value > 0f ? width.Value : automatic.x) * scale.Value)), Mathf.Min(Screen.height, Mathf.Max(minHeight, (height.Value > 0f ? height.Value : automatic.y) * scale.Value)));
}
