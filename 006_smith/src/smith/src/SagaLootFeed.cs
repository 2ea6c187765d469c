/*
 * Shows a stacked on-screen feed of items the local player gains, for a BepInEx plugin that uses
 * EpicLoot rarities. Harmony patches on Inventory mark the tracked inventory dirty, count nested
 * loads, and wrap transfers in before and after snapshots. Update then waits for a short settle
 * delay and compares a fresh snapshot with the stored baseline, pushing any reported gains as Drop
 * entries. OnGUI places an anchor clear of other panels and draws each drop with a fade, a slide
 * and per-rarity colors and effects. Dragging the feed while the inventory is open rewrites the
 * position settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Crafting;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The EpicLoot and panel UI plugins are hard dependencies. The real clock plugin is a soft
/// dependency, which only orders loading so that Awake can find its fields when it is installed.
/// </summary>
[BepInPlugin("local.daltelix.lootfeed", "Saga Loot Feed", "3.0.3")]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("local.daltelix.realclock", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class SagaLootFeed : BaseUnityPlugin
{
    /// <summary>
    /// Lets the static Harmony patch methods reach the live plugin. It is null before Awake and
    /// after OnDestroy, and every patch checks for that.
    /// </summary>
    private static SagaLootFeed instance;
    private Harmony harmony;
    private ConfigEntry<bool> enabledFeed, effects;
    private ConfigEntry<float> lifetime, right, bottom;
    private ConfigEntry<int> rows;
    private Inventory tracked;
    private Player player;
    /// <summary>
    /// Item counts per ItemView key from the last settled snapshot. New gains are measured against
    /// these counts.
    /// </summary>
    private Dictionary<string, int> baseline = new Dictionary<string, int>();
    /// <summary>
    /// Rebuilt by every Snapshot call, so it describes the most recent snapshot only. Update looks
    /// up gained keys here right after taking its snapshot.
    /// </summary>
    private readonly Dictionary<string, ItemView> views = new Dictionary<string, ItemView>();
    private readonly List<Drop> drops = new List<Drop>();
    /// <summary>
    /// dirty means a change is waiting to settle. addition means an AddItem call happened since the
    /// last settle, so removals alone never produce notifications.
    /// </summary>
    private bool dirty, addition;
    /// <summary>
    /// due is the settle time for the pending change. warmup is the time before which settled gains
    /// only rebase the baseline.
    /// </summary>
    private float due, warmup;
    /// <summary>
    /// Depth of Inventory.Load calls on the local inventory that are still running. While it is
    /// above zero, Update does not settle.
    /// </summary>
    private int loading;
    private GUIStyle text, small, shadow;
    /// <summary>
    /// Fields read through reflection from other plugins. They stay null when the plugin is absent,
    /// and every use checks for that. They are read with GetValue(null), so they are static fields.
    /// </summary>
    private FieldInfo clockStyle, realClockRect, realClockVisible, dockRect, dockVisible;
    private SagaPanelAppearance appearance;
    private ConfigEntry<Color> commonColor, quantityColor;
    private readonly Dictionary<int, ConfigEntry<Color>> rarityColors = new Dictionary<int, ConfigEntry<Color>>();
    private ConfigEntry<LootEffect> commonEffect;
    private readonly Dictionary<int, ConfigEntry<LootEffect>> rarityEffects = new Dictionary<int, ConfigEntry<LootEffect>>();
    private ConfigEntry<float> motionStrength;
    private ConfigEntry<bool> manualPosition;
    private bool dragging;
    private Vector2 dragOffset;
    private int dragControl;
    /// <summary>
    /// Nesting depth of transfer calls, so that only the outermost transfer takes and settles a
    /// snapshot.
    /// </summary>
    private int transferDepth;
    private Dictionary<string, int> beforeTransfer;
    private void Awake()
    {
        // Appearance settings and rarity options are bound before the display settings. The
        // Harmony patches are applied last, after all config entries they read exist.
        appearance = new SagaPanelAppearance(Config, true, 1f);
        instance = this;
        BindLootOptions();
        enabledFeed = Config.Bind("Display", "Enabled", true, "Stack item acquisition notifications in the bottom-right corner.");
        effects = Config.Bind("Display", "Rarity Effects", true, "Enable the per-rarity effects configured below.");
        lifetime = Config.Bind("Display", "Duration", 6f,
            new ConfigDescription("Seconds each acquisition stays visible.", new AcceptableValueRange<float>(2f, 15f)));
        rows = Config.Bind("Display", "Maximum Rows", 6,
            new ConfigDescription("Maximum visible notifications per stack (regular feed and center highlights).", new AcceptableValueRange<int>(1, 10)));
        right = Config.Bind("Position", "Right Margin", 20f,
            new ConfigDescription("Pixels from screen right.", new AcceptableValueRange<float>(0f, 10000f)));
        bottom = Config.Bind("Position", "Bottom Margin", 24f,
            new ConfigDescription("Pixels above screen bottom; entries grow upward.", new AcceptableValueRange<float>(0f, 10000f)));
        BepInEx.PluginInfo clock;
        // Takes only the clock's font style. EnsureStyles reuses its font when the field holds a
        // GUIStyle.
        if (Chainloader.PluginInfos.TryGetValue("Azumatt.AzuClock", out clock))
            clockStyle = AccessTools.Field(clock.Instance.GetType(), "Style");
        if (Chainloader.PluginInfos.TryGetValue("local.daltelix.realclock", out clock))
        {
            realClockRect = AccessTools.Field(clock.Instance.GetType(), "ScreenRect");
            realClockVisible = AccessTools.Field(clock.Instance.GetType(), "ScreenVisible");
        }
        if (Chainloader.PluginInfos.TryGetValue("local.daltelix.panelui", out clock))
        {
            dockRect = AccessTools.Field(clock.Instance.GetType(), "DockRect");
            dockVisible = AccessTools.Field(clock.Instance.GetType(), "DockVisible");
        }
        harmony = new Harmony("local.daltelix.lootfeed");
        // The prefix returns false to skip the game's own pickup message, but only for the local
        // player while the feed is enabled.
        harmony.Patch(AccessTools.Method(typeof(Character), "ShowPickupMessage"), prefix: new HarmonyMethod(typeof(SagaLootFeed), "NativePickupMessage"));
        harmony.Patch(AccessTools.Method(typeof(Inventory), "Changed"), postfix: new HarmonyMethod(typeof(SagaLootFeed), "Changed"));
        // Scans every overload by name, so every MoveAll, MoveItemToThis, AddItem and Load variant
        // gets the same prefix. Transfers and loads also get a finalizer, which runs even when the
        // original throws.
        foreach (var method in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (method.Name == "MoveAll" || method.Name == "MoveItemToThis")
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(SagaLootFeed), "BeforeTransfer"),
                    finalizer: new HarmonyMethod(typeof(SagaLootFeed), "AfterTransfer"));
            if (method.Name == "AddItem")
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(SagaLootFeed), "Adding"));
            if (method.Name == "Load")
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(SagaLootFeed), "Loading"),
                    finalizer: new HarmonyMethod(typeof(SagaLootFeed), "Loaded"));
        }
    }
    private static bool NativePickupMessage(Character __instance)
    {
        // Returning true lets the original message run. This happens when the plugin is gone, the
        // feed is off, or the character is not the local player.
        return instance == null || !instance.enabledFeed.Value || __instance != Player.m_localPlayer;
    }
    private static bool IsLocal(Inventory inventory)
    {
        // Only the inventory of the current local player counts. Chests and other characters are
        // ignored.
        return instance != null && Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
    }
    private static void Changed(Inventory __instance)
    {
        if (IsLocal(__instance))
        {
            // The settle time is set only by the first change after a settle, so a burst settles
            // 0.12 s after it starts. Changes at 10.00 and 10.05 both settle at 10.12.
            if (!instance.dirty) instance.due = Time.unscaledTime + 0.12f;
            instance.dirty = true;
        }
    }
    private static void Adding(Inventory __instance)
    {
        if (IsLocal(__instance))
        {
            // Marks the pending settle as a possible gain and also counts as a change, even if the
            // later Changed postfix never fires.
            instance.addition = true;
            Changed(__instance);
        }
    }
    // Loading may pass through several AddItem calls. Keep those bookkeeping
    // mutations separate from gameplay gains.
    private static void Loading(Inventory __instance, out bool __state)
    {
        // The result is passed to Loaded as __state, so only loads of the local inventory are
        // counted.
        __state = IsLocal(__instance);
        if (__state) instance.loading++;
    }

    // A load discovers the complete retained contents once its additions end.
    private static Exception Loaded(Exception __exception, bool __state)
    {
        if (__state && instance != null)
        {
            // Clamped at zero, so an unmatched finalizer cannot leave the counter negative.
            // Clearing addition makes the pending load settle into the baseline without
            // notifications. The 0.5 s warmup also mutes any gains that follow right after.
            instance.loading = Math.Max(0, instance.loading - 1);
            instance.warmup = Time.unscaledTime + 0.5f;
            instance.addition = false;
        }
        // Returning the exception unchanged lets it propagate as if nothing was patched.
        return __exception;
    }

    // Take a snapshot before the outermost transfer and settle the baseline
    // once afterward.
    private static void BeforeTransfer(Inventory __instance, Inventory __0, out bool __state)
    {
        // __0 is the method's first argument, the other inventory. A transfer counts in either
        // direction, into or out of the player's inventory.
        __state = IsLocal(__instance) || IsLocal(__0);
        if (!__state) return;
        // Snapshot needs tracked, which may still be unset if a transfer runs before the first
        // Update.
        if (instance.tracked == null) instance.tracked = Player.m_localPlayer.GetInventory();
        // The post-increment makes only the outermost call take a snapshot. A nested
        // MoveItemToThis inside MoveAll reuses it.
        if (instance.transferDepth++ == 0) instance.beforeTransfer = instance.Snapshot();
    }
    private static Exception AfterTransfer(Exception __exception, bool __state)
    {
        // Runs as a finalizer, so the depth is restored even when the transfer throws.
        if (!__state || instance == null) return __exception;
        if (--instance.transferDepth == 0 && instance.beforeTransfer != null)
        {
            var after = instance.Snapshot();
            // Takes the union of both key sets, so items that appeared or vanished completely are
            // included. A key missing on one side reads as 0 through TryGetValue.
            var items = new HashSet<string>(instance.beforeTransfer.Keys);
            items.UnionWith(after.Keys);
            foreach (var key in items)
            {
                int before, remaining;
                instance.beforeTransfer.TryGetValue(key, out before);
                after.TryGetValue(key, out remaining);
                int baseline;
                instance.baseline.TryGetValue(key, out baseline);
                // Each key's stored baseline is replaced by SagaTransferAccounting's result,
                // computed from the old baseline and the counts before and after the transfer.
                instance.baseline[key] = SagaTransferAccounting.Baseline(baseline, before, remaining);
            }
            instance.beforeTransfer = null;
        }
        return __exception;
    }
    private ItemView Describe(ItemDrop.ItemData item)
    {
        // Every item starts as Common with tier -1 and a grey color. Only an EpicLoot rarity found
        // below changes that.
        var v = new ItemView();
        v.Name = Localization.instance.Localize(item.m_shared.m_name);
        v.Rarity = "Common"; v.Color = new Color(0.82f, 0.82f, 0.79f); v.Tier = -1;
        v.Icon = item.GetIcon();
        var m = item.GetMagicItem();
        EpicLoot.ItemRarity rarity = EpicLoot.ItemRarity.Magic;
        bool found = false;
        // The checks run in order, so a magic item's rarity wins over the crafting material,
        // runestone and chisel checks. Only a magic item can replace the localized name with its
        // display name.
        if (m != null) { rarity = m.Rarity; found = true; if (!string.IsNullOrEmpty(m.DisplayName)) v.Name = Localization.instance.Localize(m.DisplayName); }
        else if (item.IsMagicCraftingMaterial()) { rarity = item.GetCraftingMaterialRarity(); found = true; }
        else if (item.IsRunestone()) { rarity = item.GetRunestoneRarity(); found = true; }
        else if (item.IsShardSlotChisel()) { rarity = item.GetShardSlotChiselRarity(); found = true; }
        if (found)
        {
            v.Tier = (int)rarity;
            v.Rarity = Localization.instance.Localize(EpicLoot.EpicLoot.GetRarityDisplayName(rarity));
            // EpicLoot's rarity color has its alpha forced to opaque.
            v.Color = EpicLoot.EpicLoot.GetRarityColorARGB(rarity); v.Color.a = 1f;
        }
        // The key joins the shared name, quality, variant, tier and display name. Two stacks that
        // match on all five are added together. The same base item at another rarity or under
        // another magic name is counted separately.
        v.Key = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_variant + "|" + v.Tier + "|" + v.Name;
        return v;
    }
    /// <summary>
    /// Requires tracked to be non-null. Returns the total stack count per key and refills views as
    /// a side effect.
    /// </summary>
    private Dictionary<string, int> Snapshot()
    {
        var counts = new Dictionary<string, int>();
        views.Clear();
        foreach (var item in tracked.GetAllItems())
        {
            // Null entries, entries without shared data and empty stacks are skipped, so they
            // never appear as gains.
            if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
            var view = Describe(item);
            int existing; counts.TryGetValue(view.Key, out existing);
            counts[view.Key] = existing + item.m_stack; views[view.Key] = view;
        }
        return counts;
    }
    private void Update()
    {
        var current = Player.m_localPlayer;
        // Resets when a different player spawns, the player leaves, or the inventory object
        // changes. The new contents become the baseline, and a 1 s warmup mutes the first settle.
        if (current != player || (current != null && tracked != current.GetInventory()))
        {
            player = current;
            tracked = current == null ? null : current.GetInventory();
            drops.Clear(); baseline.Clear(); dirty = addition = false;
            loading = 0; warmup = Time.unscaledTime + 1f;
            if (tracked != null) baseline = Snapshot();
            return;
        }
        float now = Time.unscaledTime;
        // Iterates backwards, so RemoveAt does not skip the element that follows.
        for (int i = drops.Count - 1; i >= 0; i--) if (now - drops[i].Born >= lifetime.Value) drops.RemoveAt(i);
        // Settles only when a change is pending, its delay has passed and no load is running.
        if (tracked == null || !dirty || now < due || loading > 0) return;
        var snapshot = Snapshot();
        // When the feed is off, there was no addition or warmup is active, the snapshot still
        // becomes the baseline. Those changes are then absorbed and never reported later.
        if (enabledFeed.Value && addition && now >= warmup)
            foreach (var entry in SagaLootDelta.Gains(baseline, snapshot)) Push(views[entry.Key], entry.Value, now);
        baseline = snapshot; dirty = addition = false;
    }
    private void Push(ItemView item, int quantity, float now)
    {
        // The same item gained again within 1.2 s merges into the existing row and restarts its
        // lifetime. A gain of +3 followed 0.5 s later by +2 shows one row with +5.
        foreach (var existing in drops)
            if (existing.Item.Key == item.Key && now - existing.Born < 1.2f)
            { existing.Quantity += quantity; existing.Born = now; return; }
        // Center-glow items form their own lane. Each lane, regular or centered, is capped at
        // rows.Value separately.
        bool centered = effects.Value && LootVisual(item) == LootEffect.CenterGlow;
        int centeredCount = 0, oldestCentered = -1;
        for (int i = 0; i < drops.Count; i++)
            if (drops[i].Centered == centered)
            {
                centeredCount++;
                if (oldestCentered < 0) oldestCentered = i;
            }
        // Drops are appended in time order, so the first match is the oldest in the lane. With 6
        // rows and 6 regular drops, the earliest regular drop is removed first.
        if (centeredCount >= rows.Value && oldestCentered >= 0) drops.RemoveAt(oldestCentered);
        drops.Add(new Drop { Item = item, Quantity = quantity, Born = now, Centered = centered });
    }
    private void EnsureStyles()
    {
        // Styles are built lazily on the first OnGUI call, because GUI.skin is only usable inside
        // OnGUI. They are then reused.
        if (text != null) return;
        text = new GUIStyle(GUI.skin.label);
        text.fontSize = 18;
        text.fontStyle = FontStyle.Normal;
        text.padding = new RectOffset();
        text.alignment = TextAnchor.MiddleLeft;
        text.richText = false; text.wordWrap = false; text.clipping = TextClipping.Clip;
        var clock = clockStyle == null ? null : clockStyle.GetValue(null) as GUIStyle;
        if (clock != null) text.font = clock.font;
        small = new GUIStyle(text);
        small.fontSize = 13;
        // The shadow style is a copy that Label retunes to match whatever style it shadows.
        shadow = new GUIStyle(text);
    }

    private static void Fill(Rect r, Color c)
    {
        // Leaves GUI.color changed. OnGUI restores it in its finally block.
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
    }

    private void Label(Rect r, string value, GUIStyle style, Color color, float alpha)
    {
        // Scales the fade by the color's own alpha. Draws a black copy offset by one pixel first,
        // so the colored text sits on a shadow.
        alpha *= color.a;
        shadow.font = style.font; shadow.fontSize = style.fontSize; shadow.alignment = style.alignment;
        shadow.normal.textColor = new Color(0f, 0f, 0f, alpha);
        GUI.color = Color.white;
        GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), value, shadow);
        color.a = alpha; style.normal.textColor = color; GUI.Label(r, value, style);
    }

    private string Fit(string value, float width)
    {
        // Always measures with the main text style. Trims one character at a time until the text
        // plus an ellipsis fits, and never goes below one character.
        if (text.CalcSize(new GUIContent(value)).x <= width) return value;
        while (value.Length > 1 && text.CalcSize(new GUIContent(value + "…")).x > width)
            value = value.Substring(0, value.Length - 1);
        return value + "…";
    }

    private void OnGUI()
    {
        // Draws nothing while the inventory panel is hidden by the appearance setting, the feed is
        // off, there is no player or HUD, the HUD is hidden, or a menu or the map is open.
        if (!appearance.InventoryVisible || !enabledFeed.Value || player == null || Hud.instance == null || (!SagaConfigPreview.HudVisible(Hud.instance) && !SagaConfigPreview.InventoryHidesHud()) || SagaConfigPreview.MenuVisible() || SagaConfigPreview.MapVisible()) return;
        EnsureStyles();
        // Saves GUI color, matrix and depth, so the wobble rotation and tint changes never leak to
        // other GUI code.
        Color color = GUI.color; Matrix4x4 matrix = GUI.matrix; int depth = GUI.depth;
        GUI.depth = -150;
        try
        {
        var size = appearance.Size(new Vector2(350f, 52f + appearance.HeaderHeight), 180f, 52f + appearance.HeaderHeight);
        // The width is capped at the screen width minus 16 px.
        float height = size.y, width = Mathf.Min(size.x, Screen.width - 16f);
        // Places the panel from its right and bottom margins, then clamps it to keep 8 px from the
        // edges. On a 1920 px screen with a right margin of 20 and a width of 350, x is 1550.
        float x = Mathf.Clamp(Screen.width - right.Value - width, 8f, Mathf.Max(8f, Screen.width - width - 8f));
        float y = Mathf.Clamp(Screen.height - bottom.Value - height, 8f, Mathf.Max(8f, Screen.height - height - 8f));
        // Two passes, because moving clear of one panel can push the feed into the other. Skipped
        // once the user has placed the feed by hand.
        for (int pass = 0; !manualPosition.Value && pass < 2; pass++)
        {
            y = ClearObstacle(x, width, y, height, realClockRect, realClockVisible);
            y = ClearObstacle(x, width, y, height, dockRect, dockVisible);
        }
        var anchor = appearance.Position(new Rect(x, y, width, height));
        x = anchor.x; y = anchor.y;
        // Runs for every event type, so mouse events reach the drag logic. Only Repaint goes on to
        // draw.
        HandlePlacement(anchor);
        if (Event.current.type != EventType.Repaint) return;
        // Shows a placeholder panel to drag while no regular drops are showing and the inventory
        // or config preview is open.
        if (!drops.Exists(item => !item.Centered) && (InventoryGui.IsVisible() || SagaConfigPreview.Open))
        {
            appearance.Draw(anchor, 0.8f, "Item feed");
            Label(new Rect(x + 12f, y + appearance.HeaderHeight + 8f, width - 24f, 30f), "Item feed - drag to move", text, Color.white, 1f);
        }
        int regularCount = 0, centeredRows = 0, centeredCount = 0;
        foreach (var item in drops) if (item.Centered) centeredCount++;
        // Counts how many rows fit between the anchor and the top of the screen, at least 1 and at
        // most rows.Value. With y 976 and height 80, (1056)/85 is 12, which is capped to 6.
        int regularVisible = Mathf.Min(rows.Value, Mathf.Max(1, Mathf.FloorToInt((y + height) / (height + 5f))));
        int centeredVisible = Mathf.Min(rows.Value, Mathf.Max(1, Mathf.FloorToInt((Screen.height - 16) / (height + 5f))));
        // The centered stack starts at 35% of the screen height. It is clamped so that its visible
        // rows still end 8 px above the bottom.
        float centerTop = Mathf.Clamp(Screen.height * 0.35f, 8f, Mathf.Max(8f, Screen.height - 8 - Mathf.Min(centeredCount, centeredVisible) * (height + 5f)));
        for (int i = 0; i < drops.Count; i++)
        {
            // Walks from newest to oldest, so the newest drop takes row 0. Regular rows stack
            // upward from the anchor, and centered rows stack downward from centerTop.
            var drop = drops[drops.Count - 1 - i];
            float age = Time.unscaledTime - drop.Born;
            int row = drop.Centered ? centeredRows++ : regularCount++;
            // Rows past the visible count are skipped but still counted, so they stay hidden until
            // they expire.
            if (row >= (drop.Centered ? centeredVisible : regularVisible)) continue;
            // Fades in over 0.18 s and out over the last 0.8 s of the lifetime. With a lifetime of
            // 6 and an age of 5.6, alpha is 0.5.
            float alpha = Mathf.Min(Mathf.Clamp01(age / 0.18f), Mathf.Clamp01((lifetime.Value - age) / 0.8f));
            float targetY = drop.Centered ? centerTop + row * (height + 5f) : y - row * (height + 5f);
            // A new drop appears at its target row. Afterwards it eases toward the target as rows
            // shift, moving about 21% of the gap per frame at 60 fps.
            if (!drop.Placed)
            {
                drop.Y = targetY;
                drop.Placed = true;
            }
            drop.Y = Mathf.Lerp(drop.Y, targetY, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
            // Slides in from 18 px to the right over the first 0.25 s. Centered drops are centered
            // horizontally.
            float panelX = (drop.Centered ? (Screen.width - width) * 0.5f : x) + 18f * (1f - Mathf.Clamp01(age / 0.25f));
            var panel = new Rect(panelX, drop.Y, width, height);
            var tint = LootColor(drop.Item);
            var visual = effects.Value ? LootVisual(drop.Item) : LootEffect.None;
            // Wobble rotates GUI.matrix around the panel center. The matrix is reset at the end of
            // each iteration so the next drop is upright.
            if (visual == LootEffect.Wobble) GUIUtility.RotateAroundPivot(Mathf.Sin(age * 7f) * motionStrength.Value, panel.center);
            if (visual == LootEffect.Shake)
            {
                // The shake fades out with exp(-age). panelX is updated so the stripe, icon and
                // labels move with the panel.
                panel.x += Mathf.Sin(age * 39f) * motionStrength.Value * Mathf.Exp(-age);
                panel.y += Mathf.Cos(age * 31f) * motionStrength.Value * 0.6f * Mathf.Exp(-age);
                panelX = panel.x;
            }
            DrawLootGlow(panel, tint, alpha, age, visual);
            appearance.Draw(panel, 0.78f * alpha, "Item acquired");
            float itemY = panel.y + appearance.HeaderHeight;
            Fill(new Rect(panelX, itemY, 3f, height - appearance.HeaderHeight), new Color(tint.r, tint.g, tint.b, alpha * tint.a));
            if (visual != LootEffect.None)
            {
                float pulse = 0.06f + 0.025f * Mathf.Sin(age * 4f);
                Fill(new Rect(panelX + 3f, itemY + 1f, width - 3f, 50f), new Color(tint.r, tint.g, tint.b, pulse * alpha * tint.a));
                // The tier is EpicLoot's rarity cast to int, and common items use -1. Tiers of 2
                // and above add a moving sweep line, and tiers of 3 and above also add three
                // sparkles.
                if (drop.Item.Tier >= 2)
                {
                    float phase = Mathf.Repeat(age * 0.32f, 1f);
                    float swipeX = panelX + 5f + phase * (width - 10f);
                    Fill(new Rect(swipeX, itemY + 1f, 2f, 50f), new Color(tint.r, tint.g, tint.b, alpha * 0.14f * tint.a));
                }
                if (drop.Item.Tier >= 3)
                {
                    for (int star = 0; star < 3; star++)
                    {
                        float sx = panelX + width - 22f - star * 20, sy = itemY + 34f + Mathf.Sin(age * 3f + star) * 3f;
                        float sparkle = alpha * (0.35f + 0.3f * Mathf.Sin(age * 5f + star));
                        Fill(new Rect(sx - 2f, sy, 5f, 1f), new Color(tint.r, tint.g, tint.b, sparkle));
                        Fill(new Rect(sx, sy - 2f, 1f, 5f), new Color(tint.r, tint.g, tint.b, sparkle));
                    }
                }
            }
            if (drop.Item.Icon != null)
            {
                var icon = drop.Item.Icon; var uv = icon.textureRect;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // Draws only the sprite's region of its atlas texture, turning the pixel rectangle
                // into normalized texture coordinates.
                GUI.DrawTextureWithTexCoords(new Rect(panelX + 10f, itemY + 8f, 36f, 36f), icon.texture,
                    new Rect(uv.x / icon.texture.width, uv.y / icon.texture.height, uv.width / icon.texture.width, uv.height / icon.texture.height));
            }
            // Caches the quantity text, its width and the fitted name. They are rebuilt only when
            // the quantity or panel width changes, so text is not measured every frame. A quantity
            // of 1234 reads "+1,234".
            if (drop.QuantityText == null || drop.MeasuredQuantity != drop.Quantity || drop.MeasuredWidth != width)
            {
                drop.QuantityText = "+" + drop.Quantity.ToString("N0", CultureInfo.InvariantCulture);
                drop.QuantityWidth = text.CalcSize(new GUIContent(drop.QuantityText)).x;
                drop.DisplayName = Fit(drop.Item.Name, width - drop.QuantityWidth - 78f);
                drop.MeasuredQuantity = drop.Quantity; drop.MeasuredWidth = width;
            }
            float quantityWidth = drop.QuantityWidth;
            Label(new Rect(panelX + 56f, itemY + 5f, width - quantityWidth - 78f, 24f), drop.DisplayName, text, tint, alpha);
            Label(new Rect(panelX + width - quantityWidth - 12f, itemY + 5f, quantityWidth, 24f), drop.QuantityText, text, quantityColor.Value, alpha);
            Label(new Rect(panelX + 56f, itemY + 29f, width - 70f, 18f), drop.Item.Rarity, small, tint, alpha);
            GUI.matrix = matrix;
        }
        }
        finally
        {
            GUI.matrix = matrix; GUI.color = color; GUI.depth = depth;
        }
    }
    private static float ClearObstacle(float x, float width, float y, float height, FieldInfo rectField, FieldInfo visibleField)
    {
        // Leaves y unchanged when the other plugin is missing or its panel is hidden. Otherwise
        // SagaLootLayout computes the new y from the panel rectangle.
        if (rectField == null || visibleField == null || !(bool)visibleField.GetValue(null)) return y;
        Rect r = (Rect)rectField.GetValue(null);
        return SagaLootLayout.ClearBottomRow(x, width, y, r.x, r.y, r.width, r.height, height);
    }
    private void OnDestroy()
    {
        // Removes this plugin's patches and clears instance, so any patch still called lets the
        // game's behaviour through.
        if (harmony != null) harmony.UnpatchSelf();
        drops.Clear(); instance = null;
    }

    private void BindLootOptions()
    {
        commonColor = Config.Bind("Rarity Colors", "Common", new Color(0.82f, 0.82f, 0.79f, 1f), "Common item name, rarity stripe and effect color.");
        quantityColor = Config.Bind("Rarity Colors", "Quantity", Color.white, "Acquired quantity text color.");
        commonEffect = Config.Bind("Rarity Effects", "Common", LootEffect.None, "Animation for common items.");
        // Binds one color and one effect per EpicLoot rarity, keyed by its int value, to match the
        // Tier values that Describe produces.
        foreach (EpicLoot.ItemRarity rarity in Enum.GetValues(typeof(EpicLoot.ItemRarity)))
        {
            int tier = (int)rarity;
            Color color = EpicLoot.EpicLoot.GetRarityColorARGB(rarity); color.a = 1f;
            rarityColors[tier] = Config.Bind("Rarity Colors", rarity.ToString(), color, "Item name, rarity stripe and effect color.");
            // Default effects by tier: 3 and above use CenterGlow, 2 uses Wobble, 1 uses Shake,
            // and anything else uses Glow.
            LootEffect fallback = tier >= 3 ? LootEffect.CenterGlow : tier == 2 ? LootEffect.Wobble : tier == 1 ? LootEffect.Shake : LootEffect.Glow;
            rarityEffects[tier] = Config.Bind("Rarity Effects", rarity.ToString(), fallback,
                "Choose no effect, glow, wobble, shake, or a center-screen glow. Centered acquisitions stack there until their normal Display Duration expires; changes affect the location of new acquisitions.");
        }
        motionStrength = Config.Bind("Rarity Effects", "Motion Strength", 1.5f,
            new ConfigDescription("Maximum wobble degrees or shake pixels.", new AcceptableValueRange<float>(0f, 8f)));
        manualPosition = Config.Bind("Position", "Manual Placement", false,
            "Enabled by dragging. Turn off to restore automatic clock and dock avoidance; margins still apply.");
    }

    private Color LootColor(ItemView item)
    { ConfigEntry<Color> entry; return rarityColors.TryGetValue(item.Tier, out entry) ? entry.Value : commonColor.Value; }

    private LootEffect LootVisual(ItemView item)
    { ConfigEntry<LootEffect> entry; return rarityEffects.TryGetValue(item.Tier, out entry) ? entry.Value : commonEffect.Value; }

    private void DrawLootGlow(Rect panel, Color tint, float alpha, float age, LootEffect effect)
    {
        if (effect == LootEffect.None) return;
        // The pulse swings between 0.3 and 1.0.
        float pulse = 0.65f + 0.35f * Mathf.Sin(age * 4f);
        // Draws three rectangles growing by 2, 4 and 6 px, outermost first. Their low alphas
        // overlap, so the glow is strongest next to the panel.
        for (int ring = 3; ring >= 1; ring--)
        {
            float spread = ring * 2f;
            Color glow = new Color(tint.r, tint.g, tint.b, alpha * tint.a * pulse * 0.055f);
            Fill(new Rect(panel.x - spread, panel.y - spread, panel.width + spread * 2f, panel.height + spread * 2f), glow);
        }
    }

    private void HandlePlacement(Rect anchor)
    {
        var e = Event.current;
        int id = GUIUtility.GetControlID(5459014, FocusType.Passive);
        // Dragging is possible only while the inventory is open and neither the config preview nor
        // a store is showing.
        bool shown = InventoryGui.IsVisible() && !SagaConfigPreview.Open && !StoreGui.IsVisible();
        if (!shown)
        {
            // If the inventory closes mid-drag, the mouse capture is released and the position
            // changed so far is saved.
            if (dragging && GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
            if (dragging) Config.Save();
            dragging = false;
            return;
        }
        int regular = 0;
        foreach (var item in drops) if (!item.Centered) regular++;
        regular = Mathf.Min(regular, rows.Value);
        // The grab area covers the anchor plus the regular rows stacked above it, up to rows.Value
        // and clipped at the top of the screen.
        var visible = new Rect(anchor.x, Mathf.Max(0f, anchor.y - Mathf.Max(0, regular - 1) * (anchor.height + 5f)),
            anchor.width, anchor.height + Mathf.Max(0, regular - 1) * (anchor.height + 5f));
        // Starts a drag on a left click only when no other control holds the mouse. It records the
        // click offset so the panel does not jump to the cursor.
        if (e.type == EventType.MouseDown && e.button == 0 && visible.Contains(e.mousePosition) && GUIUtility.hotControl == 0)
        {
            dragging = true; dragControl = id; GUIUtility.hotControl = id;
            dragOffset = e.mousePosition - anchor.position; e.Use(); return;
        }
        if (dragging && e.type == EventType.MouseDrag)
        {
            var desired = e.mousePosition - dragOffset;
            bool save = Config.SaveOnConfigSet;
            // Automatic saving is turned off while margins change on every drag event. The file is
            // written once on MouseUp, and the finally block restores the previous setting.
            Config.SaveOnConfigSet = false;
            try
            {
                // Turns the desired top-left corner back into margins. On a 1920 px screen with a
                // width of 350 and desired x of 1000, the right margin becomes 570.
                right.Value = Mathf.Clamp(Screen.width - anchor.width - desired.x, 0f, Mathf.Max(0f, Screen.width - anchor.width));
                bottom.Value = Mathf.Clamp(Screen.height - anchor.height - desired.y, 0f, Mathf.Max(0f, Screen.height - anchor.height));
                manualPosition.Value = true;
                appearance.SavePosition(new Vector2(Screen.width - anchor.width - right.Value, Screen.height - anchor.height - bottom.Value));
            }
            finally { Config.SaveOnConfigSet = save; }
            // Clears Placed so every drop snaps to its new row instead of easing across the
            // screen.
            foreach (var drop in drops) drop.Placed = false;
            e.Use(); return;
        }
        if (dragging && e.type == EventType.MouseUp)
        {
            dragging = false; GUIUtility.hotControl = 0; Config.Save(); e.Use();
        }
    }

    /// <summary>
    /// Key identifies an item variant across snapshots. A Tier of -1 means no EpicLoot rarity was
    /// found.
    /// </summary>
    private sealed class ItemView { public string Key, Name, Rarity; public Color Color; public int Tier; public Sprite Icon; }
    /// <summary>
    /// A class, so changes made through list iteration, such as merges, easing and cached text,
    /// stay on the stored drop. The Measured fields record the inputs the cached text was built
    /// from.
    /// </summary>
    private sealed class Drop { public ItemView Item; public int Quantity; public float Born, Y; public bool Placed, Centered; public string QuantityText, DisplayName; public int MeasuredQuantity; public float MeasuredWidth, QuantityWidth; }
}
