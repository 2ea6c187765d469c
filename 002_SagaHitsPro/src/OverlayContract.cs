/// <summary>
/// Reports whether the BepInEx Configuration Manager window is open and caches that answer once per
/// frame. While the plugin is not found, the lookup is retried at most every 2 seconds of unscaled
/// time. The visibility helpers use the flag to keep the HUD showing and to treat the menu, map,
/// store and inventory as closed while that window is open.
/// </summary>
internal static class SagaConfigPreview
{
    internal static bool Open
    {
        get
        {
            // Repeat reads in the same frame reuse the cached value and skip the reflection call.
            if (frame == UnityEngine.Time.frameCount)
            {
                return open;
            }

            frame = UnityEngine.Time.frameCount;
            open = false;
            if (manager == null &&
                UnityEngine.Time.unscaledTime >= retry)
            {
                retry = UnityEngine.Time.unscaledTime + 2f;
                BepInEx.PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos
                    .TryGetValue(
                        "com.bepis.bepinex.configurationmanager",
                        out info))
                {
                    manager = info.Instance;
                    // The property is read by reflection, including non-public members. If it is
                    // not found, displaying stays null and open stays false; no later retry
                    // happens, because manager is already set.
                    displaying = manager.GetType().GetProperty(
                        "DisplayingWindow",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                }
            }

            if (manager != null && displaying != null)
            {
                try
                {
                    // A failing getter, or a value that cannot be cast to bool, is caught here and
                    // read as closed.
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

    private static BepInEx.BaseUnityPlugin manager;
    private static System.Reflection.PropertyInfo displaying;
    /// <summary>
    /// Starting at -1 means the first read never matches a frame count, so it always performs a
    /// fresh lookup.
    /// </summary>
    private static int frame = -1;
    private static float retry;
    private static bool open;
}
