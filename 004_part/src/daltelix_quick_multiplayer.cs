/*
 * Adds a menu button that joins the first saved favorite server directly. A Harmony postfix on
 * FejdStartup.Start records the menu and, while the config entry is on, clones the button whose
 * click handler is OnStartGame, places the clone after it, shifts lower siblings if no layout
 * group positions them, and adds it to the menu's private button array. Cleanup undoes each of
 * these changes; it runs before every rebuild, when the setting is turned off and on destroy. A
 * click takes the favorites from the server list GUI or loads them from disk, then hands the first
 * entry to the private join method.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[BepInPlugin("local.daltelix.quickmultiplayer", "Saga Quick Multiplayer", "3.0.0")]
public sealed class ElteTra : BaseUnityPlugin {
    private const string Title = "Start Multiplayer Game";
    /// <summary>
    /// Reflection handles to private game members, looked up once when the type loads.
    /// </summary>
    private static readonly FieldInfo menuButtons = AccessTools.Field(typeof(FejdStartup), "m_menuButtons");
    private static readonly FieldInfo favoritesField = AccessTools.Field(typeof(ServerListGui), "m_favoriteServersList");
    private static readonly MethodInfo locations = AccessTools.Method(typeof(ServerListGui), "GetServerListLocations");
    private static readonly MethodInfo proceed = AccessTools.Method(typeof(FejdStartup), "ProceedJoinRequest");
    /// <summary>
    /// Lets the static Harmony postfix reach the live plugin; null after OnDestroy.
    /// </summary>
    private static ElteTra instance;
    /// <summary>
    /// Original positions of shifted siblings. Build calls Cleanup first, which empties this, so
    /// Add never meets a key twice.
    /// </summary>
    private readonly Dictionary<RectTransform, Vector2> moved = new Dictionary<RectTransform, Vector2>();
    private Harmony harmony;
    private ConfigEntry<bool> enabledAddon;
    /// <summary>
    /// Not reset by Cleanup, so turning the setting back on can rebuild without waiting for another
    /// Start.
    /// </summary>
    private FejdStartup knownMenu;
    private Button button;
    private TMP_Text label;
    private FejdStartup startup;
    private Button[] originalButtons;

    private void Awake() {
        instance = this;
        enabledAddon = Config.Bind("Display", "Enabled", true, "Enable the Start Multiplayer Game shortcut.");
        enabledAddon.SettingChanged += delegate {
            try {
                // Stops any pending Notice before the button is torn down or rebuilt.
                StopAllCoroutines();
                if (!enabledAddon.Value) Cleanup();
                else if (knownMenu != null) Build(knownMenu);
            } catch (System.Exception error) {
                Logger.LogWarning("Could not refresh multiplayer shortcut: " + error.GetType().Name);
                Cleanup();
            }
        };
        harmony = new Harmony("local.daltelix.quickmultiplayer");
        harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Start"), postfix: new HarmonyMethod(typeof(ElteTra), "MenuReady"));
    }

    /// <summary>
    /// Harmony supplies the menu that just finished Start; the menu is recorded even when disabled.
    /// </summary>
    private static void MenuReady(FejdStartup __instance) {
        if (instance == null) return;
        instance.knownMenu = __instance;
        if (!instance.enabledAddon.Value) return;
        try { instance.Build(__instance); }
        catch (System.Exception error) {
            instance.Logger.LogError("Could not add multiplayer shortcut: " + error.GetType().Name);
            instance.Cleanup();
        }
    }

    private void Build(FejdStartup menu) {
        // Clearing first keeps a repeated Start from adding a second button or shifting siblings
        // twice.
        Cleanup(); startup = menu;
        GameObject buttonList = (GameObject)AccessTools.Field(typeof(FejdStartup), "m_menuList").GetValue(menu);
        Button startButton = null;
        // Matched by persistent handler name; the first match in hierarchy order wins, and
        // inactive buttons count.
        foreach (Button candidate in buttonList.GetComponentsInChildren<Button>(true)) {
            for (int i = 0; i < candidate.onClick.GetPersistentEventCount(); i++)
                if (candidate.onClick.GetPersistentMethodName(i) == "OnStartGame") { startButton = candidate; break; }
            if (startButton != null) break;
        }
        if (startButton == null) throw new System.InvalidOperationException("Native Start Game button unavailable");
        RectTransform original = startButton.transform as RectTransform;
        button = UnityEngine.Object.Instantiate(startButton, startButton.transform.parent, false);
        button.name = Title;
        // A fresh event drops the cloned OnStartGame listener so the copy only runs
        // JoinFirstFavorite.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(JoinFirstFavorite);
        button.transform.SetSiblingIndex(startButton.transform.GetSiblingIndex() + 1);
        label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null) {
            label.text = Title;
            label.enableAutoSizing = true;
            label.fontSizeMin = 16;
            // Max equals the current size, so auto-sizing can only shrink the longer text, down to
            // 16.
            label.fontSizeMax = label.fontSize;
            label.textWrappingMode = TextWrappingModes.NoWrap;
        }
        button.gameObject.SetActive(true);
        if (startButton.transform.parent.GetComponent<LayoutGroup>() == null && original != null) {
            // Starts at height plus 8 and narrows to any sibling gap between 1 and twice the
            // current spacing: height 40 gives 48, a sibling 52 units below makes it 52.
            float spacing = original.rect.height + 8f;
            foreach (Transform sibling in startButton.transform.parent) {
                RectTransform rect = sibling as RectTransform;
                if (rect == null || rect == original || rect == button.transform) continue;
                float gap = original.anchoredPosition.y - rect.anchoredPosition.y;
                if (gap > 1f && gap < spacing * 2f) spacing = gap;
            }
            foreach (Transform sibling in startButton.transform.parent) {
                // Only siblings more than 1 unit below the original move down by spacing.
                RectTransform rect = sibling as RectTransform; if (rect == null || rect == original || rect == button.transform || rect.anchoredPosition.y > original.anchoredPosition.y - 1f) continue;
                moved.Add(rect, rect.anchoredPosition);
                rect.anchoredPosition -= new Vector2(0f, spacing);
            }
            (button.transform as RectTransform).anchoredPosition = original.anchoredPosition - new Vector2(0f, spacing);
        }
        originalButtons = menuButtons.GetValue(menu) as Button[];
        if (originalButtons != null) {
            // Inserted after the native button, or appended if it is missing from the array.
            List<Button> buttons = new List<Button>(originalButtons); int index = buttons.IndexOf(startButton); buttons.Insert(index < 0 ? buttons.Count : index + 1, button); menuButtons.SetValue(menu, buttons.ToArray());
        }
        // Automatic mode lets Unity pick neighbours from position, whatever mode the clone copied.
        Navigation navigation = button.navigation; navigation.mode = Navigation.Mode.Automatic; button.navigation = navigation;
    }

    private void JoinFirstFavorite() {
        if (!enabledAddon.Value || startup == null) return;
        LocalServerList ownedFavorites = null;
        try {
            ServerListGui gui = startup.GetComponentInChildren<ServerListGui>(true);
            // Prefers the list the server list GUI already holds.
            LocalServerList favorites = gui == null ? null : favoritesField.GetValue(gui) as LocalServerList;
            if (favorites == null) {
                // Otherwise loads the favorite locations through the static method into a list
                // owned here, disposed in finally.
                FileHelpers.FileLocation[] locationsList = (FileHelpers.FileLocation[])locations.Invoke(null, new object[] { "favorite" });
                ownedFavorites = new LocalServerList("$menu_favorite", locationsList);
                favorites = ownedFavorites;
            }
            if (favorites.Count == 0) { StartCoroutine(Notice("No favorites — add a server first")); return; }
            ServerJoinData data = favorites[0];
            if (!data.IsValid) { StartCoroutine(Notice("First favorite is unavailable")); return; }
            proceed.Invoke(startup, new object[] { data });
        } catch (System.Exception error) {
            Logger.LogWarning("Multiplayer shortcut could not start: " + error.GetType().Name);
            StartCoroutine(Notice("Could not open first favorite"));
        } finally {
            if (ownedFavorites != null) ownedFavorites.Dispose();
        }
    }

    private IEnumerator Notice(string message) {
        if (label != null) label.text = message;
        // Realtime wait keeps working while time scale is zero.
        yield return new WaitForSecondsRealtime(4f);
        if (label != null) label.text = Title;
    }

    private void Cleanup() {
        if (startup != null && originalButtons != null) menuButtons.SetValue(startup, originalButtons);
        foreach (KeyValuePair<RectTransform, Vector2> pair in moved) if (pair.Key != null) pair.Key.anchoredPosition = pair.Value;
        moved.Clear();
        // Only Destroy depends on the null check; the resets after it always run.
        if (button != null) Destroy(button.gameObject); button = null; label = null; startup = null; originalButtons = null;
    }

    private void OnDestroy() { StopAllCoroutines(); Cleanup(); if (harmony != null) harmony.UnpatchSelf(); instance = null; }
}
