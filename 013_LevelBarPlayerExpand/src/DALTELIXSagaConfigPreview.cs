/*
 * Reports whether the BepInEx Configuration Manager window is showing and uses that to bend
 * visibility checks. While it is open, the HUD counts as visible and the other game screens count
 * as hidden. Open looks up the plugin by its GUID, reads its DisplayingWindow property through
 * reflection and caches the answer for the rest of the frame.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>Config Manager's draggable editor is an IMGUI overlay and can
/// otherwise be imperceptibly smaller than the HUD layers it edits.</summary>
internal static class SagaConfigPreview {
    private static BaseUnityPlugin manager;
    private static PropertyInfo displaying;
    private static float retry;

    private static int frame = -1;
    private static bool open;

    internal static bool Open {
        get {
            if (frame == Time.frameCount) return open;
            frame = Time.frameCount;
            open = false;
            // While the plugin has not been found, the lookup is retried at most once every two
            // seconds of unscaled time.
            if (manager == null && Time.unscaledTime >= retry) {
                retry = Time.unscaledTime + 2f;
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out info)) {
                    manager = info.Instance;
                    displaying = manager.GetType().GetProperty("DisplayingWindow",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            if (manager != null && displaying != null) {
                try {
                    open = (bool)displaying.GetValue(manager, null);
                } catch { open = false; }
            }
            return open;
        }
    }

    internal static bool HudVisible(Hud hud) {
        return hud != null && (Open || hud.IsVisible());
    }
    internal static bool MenuVisible() { return !Open && Menu.IsVisible(); }
    internal static bool MapVisible() { return !Open && Minimap.IsOpen(); }
    internal static bool StoreVisible() { return !Open && StoreGui.IsVisible(); }
    internal static bool InventoryHidesHud() { return !Open && InventoryGui.IsVisible(); }
}
