/*
 * Reads one config section's anchor, size, scale and inventory settings for an overlay and applies
 * them while drawing in immediate-mode GUI. Visible decides whether to draw at all. Anchor then
 * shifts the draw point, and ScaleAt sets a GUI scale matrix that pivots on that point, so both
 * take the same coordinates.
 */
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// Per-overlay visual layout: X/Y anchor and W/H/Scale are independent.
/// Zero width/height retains native proportions.
/// </summary>
public sealed class SagaEffectLayout
{
    private readonly ConfigEntry<float> x;
    private readonly ConfigEntry<float> y;
    private readonly ConfigEntry<float> width;
    private readonly ConfigEntry<float> height;
    private readonly ConfigEntry<float> scale;
    private readonly ConfigEntry<bool> inventory;

    public SagaEffectLayout(ConfigFile config, string section)
    {
        x = config.Bind(section, "X", -1f, "Screen X anchor in pixels; -1 follows its usual target.");
        y = config.Bind(section, "Y", -1f, "Screen Y anchor in pixels; -1 follows its usual target.");
        width = config.Bind(section, "Width", 0f, new ConfigDescription("Visual width; 0 retains native proportions.", new AcceptableValueRange<float>(0f, 2000f)));
        height = config.Bind(section, "Height", 0f, new ConfigDescription("Visual height; 0 retains native proportions.", new AcceptableValueRange<float>(0f, 2000f)));
        scale = config.Bind(section, "Scale", 1f, new ConfigDescription("Visual scale; existing font asset is retained.", new AcceptableValueRange<float>(.25f, 3f)));
        inventory = config.Bind(section, "Show In Inventory", true, "Show this effect while inventory is open. F1 preview overrides hiding.");
    }

    /// <summary>
    /// Preview open wins; otherwise a closed inventory always shows the overlay, and an open one
    /// shows it only when Show In Inventory is set.
    /// </summary>
    public bool Visible => SagaConfigPreview.Open || !InventoryGui.IsVisible() || inventory.Value;
    public void Anchor(ref float px, ref float py, float originX, float originY)
    {
        // A negative X or Y leaves the point alone; otherwise the offset moves the origin onto the
        // configured pixel, e.g. origin 500 and X 300 shift px by -200.
        if (x.Value >= 0f) px += x.Value - originX;
        if (y.Value >= 0f) py += y.Value - originY;
    }
    /// <summary>
    /// Each axis factor is Scale times configured size over native size, e.g. Scale 1.5, Width 200,
    /// native 100 gives 3; Max(1, …) guards against a zero native size.
    /// </summary>
    public void ScaleAt(float px, float py, float originalWidth, float originalHeight) =>
        GUIUtility.ScaleAroundPivot(new Vector2(scale.Value * (width.Value > 0f ? width.Value / Mathf.Max(1f, originalWidth) : 1f), scale.Value * (height.Value > 0f ? height.Value / Mathf.Max(1f, originalHeight) : 1f)), new Vector2(px, py));
}
