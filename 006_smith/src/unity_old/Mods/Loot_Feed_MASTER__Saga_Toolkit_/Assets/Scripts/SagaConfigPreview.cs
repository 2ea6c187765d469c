using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>True while the central Configuration Manager shows its window.</summary>
internal static class SagaConfigPreview
{
    private static BaseUnityPlugin manager;
    private static PropertyInfo displaying;
    private static float retry;

    internal static bool Open
    {
        get
        {
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                open = false;
                if (manager == null && Time.unscaledTime >= retry)
                {
                    // The central manager may load before or after this mod.
                    retry = Time.unscaledTime + 2f;
                    PluginInfo info;
                    if (Chainloader.PluginInfos.TryGetValue(
                        "com.bepis.bepinex.configurationmanager", out info))
                    {
                        manager = info.Instance;
                        displaying = manager.GetType().GetProperty(
                            "DisplayingWindow", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                }
                if (manager != null && displaying != null) { try { open = (bool)displaying.GetValue(manager, null); } catch { open = false; } }
            }
            return open;
        }
    }

    private static int frame = -1;
    private static bool open;

    // HUD-owned groups are open while the manager shows the settings pane.
    internal static bool HudVisible(Hud hud) { return hud != null && (Open || hud.IsVisible()); }

    // While settings are open, Valheim's Menu, Map and Store count as closed.
    internal static bool MenuVisible() { return !Open && Menu.IsVisible(); }
    internal static bool MapVisible() { return !Open && Minimap.IsOpen(); }
    internal static bool StoreVisible() { return !Open && StoreGui.IsVisible(); }

    // The inventory hides the HUD only while settings are closed.
    internal static bool InventoryHidesHud() { return !Open && InventoryGui.IsVisible(); }
}
