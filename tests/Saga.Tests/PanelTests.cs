/*
 * Covers the shared panel plug-in: config backup and restore, hiding native HUD pieces, docking
 * minimised windows, the inventory and F1 preview, dragging, window appearance and combat-based
 * visibility. Settings are read and written through Host.Setting, and the backup file under
 * Host.Data is parsed with SagaConfigArchive. At reads positions from the drawn dump, and Press
 * clicks at their centre. A restart with Host.Start(Host.Game) keeps both the game folder and the
 * data folder, which is how persistence across sessions is tested.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// 014 Saga Panel Windows: config persistence, native HUD suppression, dock, layout preview, window behaviour.
public class PanelTests
{
    const string Ui = "local.daltelix.panelui", Skills = "local.daltelix.skillspanel", Chat = "local.daltelix.sagachatpro", Map = "local.daltelix.clockdock", Food = "local.daltelix.foodpower";

    static ConfigEntryBase Scale => Host.Setting(Skills, "Window Appearance", "Scale");
    static ConfigEntryBase Persist(string key) => Host.Setting(Ui, "Config Persistence", key);
    /// <summary>
    /// Finds the one settings.saga under the backup folder. Single throws when there is none or
    /// more than one.
    /// </summary>
    static string Backup() => Directory.GetFiles(Path.Combine(Host.Data, "SagaPro", "Valheim", "ConfigBackups"), "settings.saga", SearchOption.AllDirectories).Single();
    /// <summary>
    /// Entries are keyed by GUID, section and key joined with newlines.
    /// </summary>
    static string Saved(string guid, string section, string key) => SagaConfigArchive.Parse(File.ReadAllText(Backup()))[guid + "\n" + section + "\n" + key].Value;
    /// <summary>
    /// Sets the value from text with SetSerializedValue, the form written to the .cfg file, then
    /// runs two frames.
    /// </summary>
    static void Set(string guid, string section, string key, string value) { Host.Setting(guid, section, key).SetSerializedValue(value); Engine.RunFrames(2); }

    static Rect At(string token, int index = 0)
    {
        // Takes the index-th dump line that contains the token and parses its "@(x,y wxh)" part. x
        // and y may be negative.
        Match m = Regex.Match(Engine.Seen().Where(l => l.Contains(token)).ElementAt(index), @"@\((-?\d+),(-?\d+) (\d+)x(\d+)\)");
        return new Rect(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value));
    }
    static void Press(string token, int index = 0) { Rect r = At(token, index); Engine.Click(r.center.x, r.center.y); Engine.RunFrames(2); }

    static void Combat(bool on)
    {
        // Only entering combat spawns the creature, so Combat(false) relies on an earlier
        // Combat(true).
        if (on) StandInGame.SpawnCreature("Greyling", new Vector3(0f, 0f, 5f));
        BaseAI ai = StandInGame.FindCharacter("Greyling").GetComponent<BaseAI>();
        ai.SetAlerted(on); ai.SetTarget(on ? Player.m_localPlayer : null);
        Engine.RunFrames(2);
    }

    [Fact]
    public void P1_SettingRevertedToDefaultIsRestoredFromTheBackupAtTheNextStart()
    {
        Host.Start();
        Engine.RunFrames(1);
        // The backup folder's name starts with the game folder's name followed by a dash.
        Assert.StartsWith(Path.GetFileName(Host.Game) + "-", Path.GetFileName(Path.GetDirectoryName(Backup())));
        Scale.BoxedValue = 1.5f;
        // Three seconds are allowed for the change to be written, and the Config Persistence
        // settings themselves are never backed up.
        Engine.RunSeconds(3);
        Assert.Equal("1.5", Saved(Skills, "Window Appearance", "Scale"));
        Assert.DoesNotContain(SagaConfigArchive.Parse(File.ReadAllText(Backup())).Keys, k => k.Contains("Config Persistence"));
        // With the plug-in's .cfg removed, the restart begins at the default 1, and one frame
        // later the backup has restored 1.5.
        File.Delete(Path.Combine(Host.Game, "BepInEx", "config", Skills + ".cfg"));
        Host.Start(Host.Game);
        Assert.Equal(1f, Scale.BoxedValue);
        Engine.RunFrames(1);
        Assert.Equal(1.5f, Scale.BoxedValue);
        Assert.Empty(LogCounter.Errors);
    }

    [Fact]
    public void SaveNowAndRestoreNowActAtOnceAndResetThemselves()
    {
        Host.Start();
        Engine.RunFrames(1);
        Scale.BoxedValue = 2f;
        // Save Now writes at once and resets itself. Restore Now then brings back the saved 2 over
        // 3 and also resets.
        Persist("Save Now").BoxedValue = true;
        Engine.RunFrames(1);
        Assert.Equal("2", Saved(Skills, "Window Appearance", "Scale"));
        Assert.Equal(false, Persist("Save Now").BoxedValue);
        Scale.BoxedValue = 3f;
        Persist("Restore Now").BoxedValue = true;
        Engine.RunFrames(1);
        Assert.Equal(2f, Scale.BoxedValue);
        Assert.Equal(false, Persist("Restore Now").BoxedValue);
    }

    [Fact]
    public void CorruptBackupIsLeftUntouchedAndPersistencePausesWithItsError()
    {
        Host.Start();
        Engine.RunFrames(1);
        Host.Start(Host.Game);
        // An extra line after the header breaks the checksum. An error is logged, the file is left
        // exactly as written, and Save Now stays true while persistence is paused.
        string corrupt = File.ReadAllText(Backup()).Replace("SagaConfigBackup1\n", "SagaConfigBackup1\nx\n");
        File.WriteAllText(Backup(), corrupt);
        Engine.RunFrames(1);
        Assert.Contains(LogCounter.Errors, e => e.Contains("Config backup left untouched") && e.Contains("checksum"));
        Scale.BoxedValue = 2f;
        Persist("Save Now").BoxedValue = true;
        Engine.RunSeconds(3);
        Assert.Equal(corrupt, File.ReadAllText(Backup()));
        Assert.Equal(true, Persist("Save Now").BoxedValue);
    }

    [Fact]
    public void RestoreNowSkipsAnIncompatibleSavedValueWithAWarningAndRestoresTheRest()
    {
        Host.Start();
        Engine.RunFrames(1);
        // Persistence is off while the backup is replaced, so nothing writes over it. The new file
        // holds one value that does not fit the Trigger setting and one that does.
        Persist("Enabled").BoxedValue = false;
        Host.Start(Host.Game);
        string version = Chainloader.PluginInfos[Skills].Metadata.Version.ToString();
        SagaConfigArchive.Write(Backup(), new[] {
            new SagaSavedSetting { Guid = Skills, Version = version, Section = "Visibility", Key = "Trigger", Value = "Sometimes" },
            new SagaSavedSetting { Guid = Skills, Version = version, Section = "Window Appearance", Key = "Scale", Value = "1.75" } });
        Engine.RunFrames(1);
        Persist("Enabled").BoxedValue = true;
        Persist("Restore Now").BoxedValue = true;
        Engine.RunFrames(1);
        // Restore skips the bad value with a warning, leaves Trigger at Always and applies Scale
        // 1.75.
        Assert.Contains(LogCounter.Warnings, w => w.Contains("Skipped incompatible saved setting: " + Skills + " / Visibility / Trigger"));
        Assert.Equal(SagaVisibilityTrigger.Always, Host.Setting(Skills, "Visibility", "Trigger").BoxedValue);
        Assert.Equal(1.75f, Scale.BoxedValue);
        Assert.Equal(false, Persist("Restore Now").BoxedValue);
        Assert.Empty(LogCounter.Errors);
    }

    [Fact]
    public void P2_NativeHealthAndFoodIndicatorsHiddenUntilTurnedOffOrPartDisabled()
    {
        // Only the loader and the panel assembly are loaded, so the hiding comes from this plug-in
        // alone.
        Host.Start(null, new[] { typeof(Chainloader).Assembly, typeof(SagaPanelUI).Assembly });
        Host.World();
        string[] native = { "[Health]", "[HealthText]", "[FoodIcon]", "[FoodBaseBar]", "[FoodText]" };
        foreach (string item in native) Assert.DoesNotContain(item, Host.Seen());
        // Turning the option off shows every native piece, and turning the plug-in off does the
        // same.
        Set(Ui, "Native HUD", "Hide Health And Fork", "false");
        foreach (string item in native) Assert.Contains(item, Host.Seen());
        Set(Ui, "Native HUD", "Hide Health And Fork", "true");
        Assert.DoesNotContain("[HealthText]", Host.Seen());
        Set(Ui, "Display", "Enabled", "false");
        foreach (string item in native) Assert.Contains(item, Host.Seen());
    }

    [Fact]
    public void P3_MinimizedWindowsDockBesideTheHotbarInOrderAndOpenRestoresThem()
    {
        Host.Start();
        Host.World();
        Set(Chat, "Window Appearance", "Tool Window", "false");
        Set(Map, "Window Appearance", "Tool Window", "false");
        // The second "−" button is pressed first, so the one left is then index 0.
        Press("button  \"−\"", 1);
        Press("button  \"−\"");
        Assert.DoesNotContain("button  \"−\"", Host.Seen());
        // In the dock, Map sits to the left of Chat, and both are past the right edge of the Dark
        // panel.
        Assert.True(At("label   \"Map\"").x < At("label   \"Chat\"").x);
        Assert.True(At("label   \"Map\"").x > At("Dark panel").xMax);
        // Open restores Map and sets its Minimized Order back to 0. Chat stays docked, leaving one
        // Open button below y 1000.
        Press("button  \"Open\"");
        Assert.Equal(0L, Host.Setting(Map, "Window", "Minimized Order").BoxedValue);
        Assert.Contains("texture \"Map\"", Host.Seen());
        Assert.Single(Engine.Seen(), l => l.StartsWith("button  \"Open\""));
        Assert.True(At("label   \"Chat\"").y > 1000);
    }

    [Fact]
    public void P4_InventoryOrF1PreviewsTheHiddenHudAndSmallMinimap()
    {
        Host.Start();
        Host.World();
        // After F3 the small map is not drawn. Opening the inventory shows it with the HUD root at
        // zero, and closing the inventory moves the root away again. F1 also shows it.
        Engine.PressKey(KeyCode.F3);
        Engine.RunFrames(2);
        Assert.DoesNotContain("[small]", Host.Seen());
        InventoryGui.instance.Show(null);
        Engine.RunFrames(2);
        Assert.Equal(Vector3.zero, Hud.instance.m_rootObject.transform.localPosition);
        Assert.Contains("[small]", Host.Seen());
        InventoryGui.instance.Hide();
        Engine.RunFrames(2);
        Assert.DoesNotContain("[small]", Host.Seen());
        Assert.NotEqual(Vector3.zero, Hud.instance.m_rootObject.transform.localPosition);
        Engine.PressKey(KeyCode.F1);
        Engine.RunFrames(2);
        Assert.Contains("[small]", Host.Seen());
        Assert.Equal(Vector3.zero, Hud.instance.m_rootObject.transform.localPosition);
    }

    [Fact]
    public void P5_WindowDraggedWithInventoryOpenKeepsItsPlaceAcrossARestart()
    {
        Host.Start();
        Host.World();
        Rect hint = At("[Enter hint]");
        InventoryGui.instance.Show(null);
        Engine.RunFrames(1);
        // The drag starts 100 right of the hint and 195 above it, and ends 1100 left and 825 above
        // it. That moves the window 1200 left and 630 up, so the hint ends up 1200 left, to within
        // one pixel.
        Engine.Drag(hint.x + 100f, hint.y - 195f, hint.x - 1100f, hint.y - 825f);
        Engine.RunFrames(2);
        InventoryGui.instance.Hide();
        Engine.RunFrames(2);
        Rect moved = At("[Enter hint]");
        Assert.Equal(hint.x - 1200f, moved.x, 1f);
        // The stored Position X lies between 0.1 and 0.2 and Y between 150 and 200. Restarting on
        // the same folder puts the hint back in the same rectangle.
        Assert.InRange((float)Host.Setting(Chat, "Window", "Position X").BoxedValue, 0.1f, 0.2f);
        Assert.InRange((float)Host.Setting(Chat, "Window Appearance", "Y").BoxedValue, 150f, 200f);
        Host.Start(Host.Game);
        Host.World();
        Assert.Equal(moved, At("[Enter hint]"));
    }

    [Fact]
    public void ToolWindowSizeScaleAndColoursTakeEffect()
    {
        Host.Start();
        Host.World();
        Assert.DoesNotContain("\"Food and Power\"", Host.Seen());
        Set(Food, "Window Appearance", "Tool Window", "false");
        Assert.Contains("label   \"Food and Power\"", Host.Seen());
        // The four border textures are drawn in the default border colour.
        Assert.Equal(4, Engine.Seen().Count(l => l.StartsWith("texture [UnityWhite]") && l.EndsWith("#614221FF")));
        Set(Food, "Window Appearance", "Width", "400");
        Set(Food, "Window Appearance", "Scale", "1.5");
        Set(Food, "Window Appearance", "Background Color", "80000080");
        Set(Food, "Window Appearance", "Border Color", "FFD700FF");
        // Width 400 at scale 1.5 is drawn 600 wide. The drawn background alpha is 33, not the 80
        // that was set.
        Assert.Contains("600x96) #80000033", Host.Seen());
        Assert.Equal(4, Engine.Seen().Count(l => l.EndsWith("#FFD700FF")));
    }

    [Fact]
    public void VisibilityTriggerFollowsCombatAndItsHideDelay()
    {
        Host.Start();
        Host.World();
        Engine.RunSeconds(6f);
        // After switching to InCombat the map hides. It shows once a creature is alerted and
        // targeting the player, and it is still shown 4 s after combat ends.
        Set(Map, "Visibility", "Trigger", "InCombat");
        Assert.DoesNotContain("texture \"Map\"", Host.Seen());
        Combat(true);
        Assert.Contains("texture \"Map\"", Host.Seen());
        Combat(false);
        Engine.RunSeconds(4f);
        Assert.Contains("texture \"Map\"", Host.Seen());
        // Under OutOfCombat the map hides at once and shows again 2 s later.
        Set(Map, "Visibility", "Trigger", "OutOfCombat");
        Assert.DoesNotContain("texture \"Map\"", Host.Seen());
        Engine.RunSeconds(2f);
        Assert.Contains("texture \"Map\"", Host.Seen());
    }
}
