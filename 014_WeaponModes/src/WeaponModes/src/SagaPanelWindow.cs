/*
 * Runs one configurable panel window: it registers in SagaPanelUI.Windows, sizes and positions its
 * rect each frame, and lets the user drag it while the inventory is open. It can be minimized and
 * reopened from a tab drawn by DrawTab. Place is the per-frame entry point and records the final
 * rect and reserved width that DrawHeader uses, so DrawHeader belongs after Place in the same
 * frame. Drag results are saved both as screen fractions here and as pixels in Appearance. A
 * transparent UI canvas absorbs clicks under the panel while it is editable. Dispose undoes font
 * sizes, alpha changes, added CanvasGroups, registration and that canvas.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed class SagaPanelWindow
{
    private readonly ConfigEntry<float> x, y;
    private readonly ConfigEntry<long> order;
    public readonly string Title;
    public readonly SagaPanelAppearance Appearance;
    /// <summary>
    /// sizedSource keeps the last automatic size, and sizedResult keeps the size produced from it.
    /// </summary>
    private Vector2 sizedSource, sizedResult;
    public bool Available { get; private set; }
    /// <summary>
    /// Tool windows never count as minimized, whatever the order holds.
    /// </summary>
    public bool Minimized => !ToolWindow && order.Value > 0;
    public bool ToolWindow => Appearance.ToolWindow;
    public float HeaderHeight => Appearance.HeaderHeight;
    public Rect Sized(Rect rect)
    {
        // A rect whose size equals the last result is treated as already sized, so scaling does
        // not compound. Automatic 200x100 at Scale 2 gives 400x200, and passing 400x200 back still
        // yields 400x200, not 800x400.
        if (rect.size != sizedResult) sizedSource = rect.size;
        rect.size = Appearance.Size(sizedSource, MinimumWidth, MinimumHeight);
        sizedResult = rect.size;
        return rect;
    }
    public long Order => order.Value;
    public void MatchText(TMP_Text text)
    {
        // The original size is stored once per text so Dispose can restore it; null or already
        // matched texts are skipped.
        if (!text || textSizes.ContainsKey(text)) return;
        textSizes.Add(text, text.fontSize);
        text.fontSize = 16;
    }

    public float MinimumWidth = 180f, MinimumHeight = 60f;
    public bool AllowDrag = true;
    private bool dragging;
    private Vector2 offset, position;
    private int control;
    private readonly Dictionary<TMP_Text, float> textSizes = new Dictionary<TMP_Text, float>();
    private readonly Dictionary<CanvasGroup, float> alphas = new Dictionary<CanvasGroup, float>();
    private readonly List<CanvasGroup> addedGroups = new List<CanvasGroup>();
    private Rect last;
    private float reserved;
    private GameObject blocker;
    private RectTransform blockRect;

    public SagaPanelWindow(ConfigFile config, string name)
    {
        Appearance = new SagaPanelAppearance(config, true);
        // For example "SagaMinimapPro" becomes "Minimap" after the first two replacements and then
        // "Map". Title also seeds the control ID and selects the mode handle in Place.
        Title = name.Replace("Saga", "").Replace("Pro", "").Replace("Minimap", "Map");
        x = config.Bind("Window", "Position X", -1f, "Saved horizontal position (0 to 1); -1 restores default.");
        y = config.Bind("Window", "Position Y", -1f, "Saved vertical position (0 to 1). Drag anywhere on the panel while inventory is open.");
        order = config.Bind("Window", "Minimized Order", 0L, "0 = open; positive values persist FIFO minimization order.");
        SagaPanelUI.Windows.Add(this);
    }
    public void Open() { order.Value = 0L; RestoreContent(); }
    private void Minimize()
    {
        // The orders of all registered windows, this one included, are passed with the current UTC
        // ticks to compute the new minimize order.
        var values = new List<long>();
        foreach (var window in SagaPanelUI.Windows) values.Add(window.Order);
        order.Value = SagaDockLayout.NextOrder(System.DateTime.UtcNow.Ticks, values);
        // Saves the position if the panel was mid-drag when minimized.
        StopDrag();
    }
    public void ResetPosition() { StopDrag(); x.Value = y.Value = -1f; Appearance.ResetPosition(); }
    public Rect Resolve(Rect rect)
    {
        rect = Sized(rect);
        // Saved fractions scale the free space: 0.5 on a 1920-wide screen with width 320 gives x
        // 800. When not dragging, Appearance.Position may then replace this with its saved pixels.
        if (dragging) rect.position = position;
        else if (x.Value >= 0f && y.Value >= 0f) rect.position = new Vector2(x.Value * Mathf.Max(0f, Screen.width - rect.width), y.Value * Mathf.Max(0f, Screen.height - rect.height));
        if (!dragging) rect = Appearance.Position(rect);
        // This final clamp also covers the drag path, which skips Appearance.Position.
        rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width - rect.width));
        rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height - rect.height));
        return rect;
    }
    public Rect Place(Rect rect, float reservedRight) => Place(rect, reservedRight, 31f);
    public Rect Place(Rect rect, float reservedRight, float unusedHeaderHeight)
    {
        // Hidden panels still return a resolved rect for callers' layout, but the drag and the
        // click shield are shut down.
        if (!SagaPanelUI.ManagementEnabled || !Appearance.InventoryVisible) { Hide(); return Resolve(rect); }
        Available = true;
        reserved = reservedRight;
        rect = Resolve(rect);
        last = rect;
        // Minimized windows skip drag handling and leave the click shield as it was.
        if (Minimized) return rect;
        bool editable = InventoryGui.IsVisible() && !SagaConfigPreview.Open && AllowDrag;
        var e = Event.current;
        int click = GUIUtility.GetControlID(Title.GetHashCode(), FocusType.Passive);
        // The right end of the header, reservedRight plus 34 pixels wide, holds the minimize
        // button and caller controls, so a press there must not start a drag.
        bool controlArea = !ToolWindow && new Rect(rect.xMax - reservedRight - 34f, rect.y, reservedRight + 34f, 31f).Contains(e.mousePosition);
        // Damage and Skills keep a 24-pixel strip at the right edge below the header for their own
        // mode control.
        bool modeHandle = (Title == "Damage" || Title == "Skills") && e.mousePosition.x > rect.xMax - 24f && e.mousePosition.y > rect.y + HeaderHeight;
        // Requiring hotControl 0 keeps a drag from starting while another control owns the mouse.
        if (editable && e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition) && !controlArea && !modeHandle && GUIUtility.hotControl == 0)
        {
            dragging = true;
            control = click;
            GUIUtility.hotControl = click;
            offset = e.mousePosition - rect.position;
            position = rect.position;
            e.Use();
        }
        // The position is clamped through Resolve and written back, so the panel stays on screen
        // while the grab offset is kept.
        if (dragging && e.type == EventType.MouseDrag) { position = e.mousePosition - offset; rect = Resolve(rect); position = rect.position; last = rect; e.Use(); }
        // Closing the inventory or opening the preview mid-drag ends the drag and saves the
        // position.
        if (dragging && (!editable || e.type == EventType.MouseUp)) { StopDrag(); if (e.type == EventType.MouseUp) e.Use(); }
        SetBlocker(rect, editable);
        return rect;
    }
    private void StopDrag()
    {
        if (!dragging) return;
        // Max(1, …) avoids dividing by zero when the panel fills the screen on that axis; Clamp01
        // keeps the fraction between 0 and 1.
        x.Value = Mathf.Clamp01(last.x / Mathf.Max(1f, Screen.width - last.width));
        y.Value = Mathf.Clamp01(last.y / Mathf.Max(1f, Screen.height - last.height));
        Appearance.SavePosition(last.position);
        dragging = false;
        // Hot control is released only if this window still owns it.
        if (GUIUtility.hotControl == control) GUIUtility.hotControl = 0;
    }
    public void DrawHeader()
    {
        if (!Appearance.InventoryVisible || Minimized || ToolWindow) return;
        var color = GUI.color;
        GUI.color = Color.white;
        try
        {
            // The width leaves room for reserved caller controls and the minimize button; Max(0,
            // …) prevents negative sizes on narrow panels.
            SagaPanelUI.Fill(new Rect(last.x + 2f, last.y + 2f, Mathf.Max(0f, last.width - reserved - 36f), 27f), Appearance.Header);
            GUI.Label(new Rect(last.x + 10f, last.y + 3f, Mathf.Max(0f, last.width - reserved - 48f), 24f), Title, SagaPanelUI.TextStyle(16, TextAnchor.MiddleLeft));
            if (GUI.Button(new Rect(last.xMax - 29f, last.y + 5f, 24f, 21f), "−", SagaPanelUI.ButtonStyle())) Minimize();
        }
        finally { GUI.color = color; }
    }
    internal void DrawTab(Rect rect)
    {
        var color = GUI.color;
        GUI.color = Color.white;
        try
        {
            SagaPanelUI.Fill(rect, Appearance.Border);
            SagaPanelUI.Fill(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f), Appearance.Background(.95f));
            GUI.Label(new Rect(rect.x + 8f, rect.y + 2f, rect.width - 64f, 24f), Title, SagaPanelUI.TextStyle(16, TextAnchor.MiddleLeft));
            if (GUI.Button(new Rect(rect.xMax - 52f, rect.y + 4f, 47f, 20f), "Open", SagaPanelUI.ButtonStyle())) Open();
            // The tab blocks clicks beneath it only while the inventory is open.
            SetBlocker(rect, InventoryGui.IsVisible());
        }
        finally { GUI.color = color; }
    }
    public void ContentVisible(GameObject obj, bool visible)
    {
        if (!obj) return;
        visible = visible && Appearance.InventoryVisible;
        var group = obj.GetComponent<CanvasGroup>();
        // A CanvasGroup is added only when content must be hidden, and added ones are tracked so
        // Dispose destroys them.
        if (!group)
        {
            if (visible) return;
            group = obj.AddComponent<CanvasGroup>();
            addedGroups.Add(group);
        }
        // The first alpha seen is kept as the original, so showing restores it rather than the
        // zero set while hidden.
        if (!alphas.ContainsKey(group)) alphas.Add(group, group.alpha);
        group.alpha = visible ? alphas[group] : 0f;
    }
    public void RestoreContent()
    {
        foreach (var pair in alphas) if (pair.Key) pair.Key.alpha = pair.Value;
    }
    private void SetBlocker(Rect rect, bool active)
    {
        // The shield is built on first activation and reused afterwards.
        if (active && !blocker)
        {
            blocker = new GameObject("Panel click shield", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            var canvas = blocker.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This high sorting order draws the shield above overlay canvases with lower orders.
            canvas.sortingOrder = 32760;
            var obj = new GameObject("Area", typeof(RectTransform), typeof(Image));
            blockRect = obj.GetComponent<RectTransform>();
            blockRect.SetParent(blocker.transform, false);
            // A top-left anchor and pivot let IMGUI coordinates map straight across; y is negated
            // below because IMGUI y grows downward.
            blockRect.anchorMin = blockRect.anchorMax = blockRect.pivot = new Vector2(0f, 1f);
            // A clear Image still receives raycasts, so it absorbs clicks without being seen.
            obj.GetComponent<Image>().color = Color.clear;
        }
        if (!blocker) return;
        blocker.SetActive(active);
        blockRect.anchoredPosition = new Vector2(rect.x, -rect.y);
        blockRect.sizeDelta = rect.size;
    }
    /// <summary>
    /// Stopping the drag here saves any in-progress position before the panel disappears.
    /// </summary>
    public void Hide() { Available = false; StopDrag(); if (blocker) blocker.SetActive(false); }
    public void Dispose()
    {
        Hide();
        RestoreContent();
        foreach (var pair in textSizes) if (pair.Key) pair.Key.fontSize = pair.Value;
        foreach (var group in addedGroups) if (group) Object.Destroy(group);
        // Removes the registration added in the constructor.
        SagaPanelUI.Windows.Remove(this);
        if (blocker) Object.Destroy(blocker);
    }
}
