// The example's core commands: each does what the player or the game would do, then runs the frames it needs.
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

public static partial class Commands
{
    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, so "2.5" and "-1e3" are read while
    /// "2,5" throws a FormatException, which the host prints as its message alone.
    /// </summary>
    private static float Number(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Only the exact lower-case words pass, so "Open" throws; the result is true for "open".
    /// </summary>
    private static bool Open(string s) { if (s != "open" && s != "close") throw new ArgumentException("expected open or close, got " + s); return s == "open"; }
    private static ConfigEntryBase Setting(string[] a)
    {
        // The checks run in order: enough words, then the plug-in GUID, then the section and key.
        // Each failing check throws an ArgumentException whose message names what was not found. A
        // section or key with invalid characters already throws in the ConfigDefinition
        // constructor.
        if (a.Length < 3) throw new ArgumentException("expected GUID SECTION KEY");
        if (!Chainloader.PluginInfos.TryGetValue(a[0], out BepInEx.PluginInfo info)) throw new ArgumentException("no plug-in " + a[0]);
        if (!info.Instance.Config.TryGetValue(new ConfigDefinition(a[1], a[2]), out ConfigEntryBase entry)) throw new ArgumentException("no setting [" + a[1] + "] " + a[2] + " in " + a[0]);
        return entry;
    }

    /// <summary>
    /// A command given too few words fails on a[...] with IndexOutOfRangeException, which the host
    /// reports as "missing argument".
    /// </summary>
    public static void menu(string[] a) { StandInGame.MainMenu(); Engine.RunFrames(1); }
    public static void world(string[] a) { StandInGame.EnterWorld(a[0]); Engine.RunFrames(1); }
    public static void frames(string[] a) { Engine.RunFrames(int.Parse(a[0], CultureInfo.InvariantCulture)); }
    public static void wait(string[] a) { Engine.RunSeconds(Number(a[0])); }
    public static void inventory(string[] a) { if (Open(a[0])) InventoryGui.instance.Show(null); else InventoryGui.instance.Hide(); Engine.RunFrames(1); }
    public static void map(string[] a) { Minimap.instance.SetMapMode(Open(a[0]) ? Minimap.MapMode.Large : Minimap.MapMode.Small); Engine.RunFrames(1); }
    public static void pause(string[] a) { if (Open(a[0])) Menu.instance.Show(); else Menu.instance.Hide(); Engine.RunFrames(1); }
    public static void store(string[] a) { if (Open(a[0])) StoreGui.instance.Show(); else StoreGui.instance.Hide(); Engine.RunFrames(1); }
    public static void f1(string[] a)
    {
        // The indexer throws KeyNotFoundException when that plug-in is not loaded. F1 is pressed
        // only when the window's shown state differs from the one asked for, so "f1 open" on an
        // open window presses nothing.
        var manager = (ConfigurationManager.ConfigurationManager)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
        if (manager.DisplayingWindow != Open(a[0])) Engine.PressKey(KeyCode.F1);
        Engine.RunFrames(1);
    }
    /// <summary>
    /// Key names match case-insensitively ("escape" gives KeyCode.Escape). Enum.Parse also takes a
    /// number, and an unknown name throws ArgumentException.
    /// </summary>
    public static void key(string[] a) { Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), a[0], true)); Engine.RunFrames(1); }
    public static void click(string[] a) { Engine.Click(Number(a[0]), Number(a[1])); Engine.RunFrames(1); }
    public static void rightclick(string[] a) { Engine.Click(Number(a[0]), Number(a[1]), 1); Engine.RunFrames(1); }
    public static void drag(string[] a) { Engine.Drag(Number(a[0]), Number(a[1]), Number(a[2]), Number(a[3])); Engine.RunFrames(1); }
    public static void set(string[] a)
    {
        // The setting is looked up before the word count is checked, so a wrong GUID, section or
        // key is reported even when the value is missing.
        ConfigEntryBase entry = Setting(a);
        if (a.Length < 4) throw new ArgumentException("expected GUID SECTION KEY VALUE");
        entry.SetSerializedValue(a[3]);
        // The printed value is read back after the entry has taken it, so with an acceptable range
        // of 0 to 100, "set GUID S K 500" prints 100.
        Console.WriteLine(a[0] + " [" + a[1] + "] " + a[2] + " = " + entry.GetSerializedValue());
        Engine.RunFrames(1);
    }
    /// <summary>
    /// The message reads a[0] to a[2] before Setting runs, so fewer than three words fail as
    /// "missing argument" rather than with Setting's message.
    /// </summary>
    public static void get(string[] a) { Console.WriteLine(a[0] + " [" + a[1] + "] " + a[2] + " = " + Setting(a).GetSerializedValue()); }
    /// <summary>
    /// This command only prints; unlike the other commands, it runs no frame.
    /// </summary>
    public static void show(string[] a) { foreach (string line in Engine.Seen()) Console.WriteLine(line); }
}
