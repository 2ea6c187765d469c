/*
 * End-to-end tests that start the host, load a world and drive the skills panel, the combat
 * metronome, the real-time clock and the minimap frame as a player would. They use game calls,
 * clicks, drags and key presses, then check the rendered text returned by Host.Seen. Each helper
 * performs one action and runs a few frames so the UI updates before the next assertion. One test
 * swaps DateTime.Now through a Harmony prefix controlled by a static field, and removes the patch
 * in a finally block so later tests see the real clock.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Skills panel (010), combat metronome (003), real clock (011) and framed minimap (016) as loaded, driven as a player would.
public class SkillsClockTests
{
    const string Skills = "local.daltelix.skillspanel", Tick = "local.daltelix.sagatick", Dock = "local.daltelix.clockdock";
    static Player Me => Player.m_localPlayer;
    /// <summary>
    /// Twenty frames let the panel record the gain and refresh its estimate before the output is
    /// read.
    /// </summary>
    static void Raise(Skills.SkillType skill, float factor) { Me.RaiseSkill(skill, factor); Engine.RunFrames(20); }
    static void Inventory(bool open) { if (open) InventoryGui.instance.Show(null); else InventoryGui.instance.Hide(); Engine.RunFrames(2); }
    static void Set(string guid, string section, string key, object value) { Host.Setting(guid, section, key).BoxedValue = value; Engine.RunFrames(2); }

    [Fact]
    public void SkillRowsShowLevelProgressAndTimeToNextLevel()
    {
        Host.Start(); Host.World();
        Raise(global::Skills.SkillType.Run, 1);
        Raise(global::Skills.SkillType.Run, 1);
        string seen = Host.Seen();
        Assert.Contains("\"Run\"", seen);
        Assert.Contains("\"Lv 1   52%\"", seen);
        Assert.Contains("\"Next level: ~28s\"", seen);
    }

    [Fact]
    public void HeaderButtonSwitchesToActionsCountedPerGain()
    {
        Host.Start(); Host.World();
        Raise(global::Skills.SkillType.Swords, 1);
        Raise(global::Skills.SkillType.Swords, 0.2f);
        Raise(global::Skills.SkillType.Swords, 0.2f);
        Set(Skills, "Window Appearance", "Tool Window", false);
        // The click at (170, 995) lands inside this button's rectangle, 155 to 217 across and 977
        // to 998 down, so the same click toggles it back later.
        Assert.Contains("button  \"Time\" @(155,977 62x21)", Host.Seen());
        Engine.Click(170, 995); Engine.RunFrames(20);
        Assert.Contains("button  \"Actions\"", Host.Seen());
        Assert.Contains("\"Next level: ~4 actions\"", Host.Seen());
        Assert.True((bool)Host.Setting(Skills, "Estimates", "Show Actions Instead Of Time").BoxedValue);
        Engine.Click(170, 995); Engine.RunFrames(20);
        Assert.Contains("button  \"Time\"", Host.Seen());
    }

    [Fact]
    public void RightClickedRowIsHiddenAndStaysHiddenAfterRestart()
    {
        Host.Start(); Host.World();
        Raise(global::Skills.SkillType.Run, 1);
        Raise(global::Skills.SkillType.Swords, 1);
        // With the inventory closed this right-click leaves Run shown; only the same click with
        // the inventory open hides it.
        Engine.Click(60, 945, 1); Engine.RunFrames(20);
        Assert.Contains("\"Run\"", Host.Seen());
        Inventory(true);
        Engine.Click(60, 945, 1); Engine.RunFrames(20);
        Assert.DoesNotContain("\"Run\"", Host.Seen());
        Assert.Contains("\"Swords\"", Host.Seen());
        Assert.False((bool)Host.Setting(Skills, "Skill Visibility", "Show Run").BoxedValue);
        // Restarting with the saved game keeps Show Run false, so Run stays hidden.
        Host.Start(Host.Game); Host.World();
        Raise(global::Skills.SkillType.Run, 1);
        Raise(global::Skills.SkillType.Swords, 1);
        Assert.DoesNotContain("\"Run\"", Host.Seen());
        Assert.Contains("\"Swords\"", Host.Seen());
    }

    /// <summary>
    /// Screen rectangle of the metronome square at its default position.
    /// </summary>
    const string Square = "@(1191,111 22x22)";

    [Fact]
    public void MetronomeBeatsDuringCombatAndIsDraggedWithInventoryOpen()
    {
        Host.Start(); Host.World();
        BaseAI ai = StandInGame.SpawnCreature("Greyling", new Vector3(0f, 0f, 3f)).GetComponent<BaseAI>();
        Engine.RunFrames(2);
        Assert.DoesNotContain(Square, Host.Seen());
        ai.SetAlerted(true); ai.SetTarget(Me); Engine.RunFrames(2);
        string seen = Host.Seen();
        Assert.Contains(Square + " #FFFFFFFF", seen);
        Assert.Contains("sound   \"Combat tick\"", seen);
        Engine.RunSeconds(0.65f);
        seen = Host.Seen();
        // By 0.65 s the next beat has turned the square dark and played the tock sound.
        Assert.Contains(Square + " #090A0980", seen);
        Assert.Contains("sound   \"Combat tock\"", seen);
        Inventory(true);
        // Dragging from (1200, 122) to (600, 300) moves the square by −600 and +178, from (1191,
        // 111) to (591, 289); the saved position is the fractions 590 ÷ 1896 and 288 ÷ 1056.
        Engine.Drag(1200, 122, 600, 300); Engine.RunFrames(2);
        Assert.Contains("@(591,289 22x22)", Host.Seen());
        Assert.Equal(590f / 1896f, (float)Host.Setting(Tick, "Window", "Position X").BoxedValue, 4);
        Assert.Equal(288f / 1056f, (float)Host.Setting(Tick, "Window", "Position Y").BoxedValue, 4);
    }

    [Fact]
    public void BeatStartsOnlyForHitsWithACreatureAndEndsAfterTheGrace()
    {
        Host.Start(); Host.World();
        Character greyling = StandInGame.SpawnCreature("Greyling", new Vector3(0f, 0f, 3f));
        // Damage with no attacking creature must not start the beat.
        StandInGame.HurtPlayer(3f, false, null); Engine.RunFrames(2);
        Assert.DoesNotContain(Square, Host.Seen());
        StandInGame.HurtPlayer(3f, false, greyling); Engine.RunFrames(2);
        Assert.Contains(Square, Host.Seen());
        Engine.RunSeconds(4.5f);
        // The square is still shown 4.8 s after the player's attack and gone 0.3 s later, so the
        // grace ends between 4.8 and 5.1 s; two further seconds bring no tick or tock sound.
        StandInGame.PlayerAttack(greyling, 5f, false); Engine.RunSeconds(4.8f);
        Assert.Contains(Square, Host.Seen());
        Engine.RunSeconds(0.3f);
        Assert.DoesNotContain(Square, Host.Seen());
        Engine.RunSeconds(2f);
        Assert.DoesNotContain("Combat t", Host.Seen());
    }

    /// <summary>
    /// Matches a label like 05JAN2024 12:07 AM drawn at (1574, 1015).
    /// </summary>
    static readonly Regex Clock = new Regex("label   \"\\d\\d[A-Z]{3}\\d{4} \\d\\d:\\d\\d [AP]M\" @\\(1574,1015 ");

    [Fact]
    public void RealClockShowsDateAndTimeTogglesWithHomeAndHidesInMenus()
    {
        Host.Start(); Host.World();
        Assert.Matches(Clock, Host.Seen());
        // Home toggles the clock off and on; the large map, the menu and the store each hide it.
        Engine.PressKey(KeyCode.Home); Engine.RunFrames(2);
        Assert.DoesNotMatch(Clock, Host.Seen());
        Engine.PressKey(KeyCode.Home); Engine.RunFrames(2);
        Assert.Matches(Clock, Host.Seen());
        Minimap.instance.SetMapMode(Minimap.MapMode.Large); Engine.RunFrames(2);
        Assert.DoesNotMatch(Clock, Host.Seen());
        Minimap.instance.SetMapMode(Minimap.MapMode.Small); Menu.instance.Show(); Engine.RunFrames(2);
        Assert.DoesNotMatch(Clock, Host.Seen());
        Menu.instance.Hide(); StoreGui.instance.Show(); Engine.RunFrames(2);
        Assert.DoesNotMatch(Clock, Host.Seen());
        StoreGui.instance.Hide(); Engine.RunFrames(2);
        Assert.Matches(Clock, Host.Seen());
    }

    static DateTime? now;
    /// <summary>
    /// While now is null the prefix returns true and the real getter runs; otherwise it writes now
    /// into the result and returns false so the original is skipped.
    /// </summary>
    static bool FakeNow(ref DateTime __result) { if (now == null) return true; __result = now.Value; return false; }

    [Fact]
    public void RealClockShowsTwelveAtMidnightAndNoon()
    {
        Host.Start(); Host.World();
        var harmony = new Harmony("tests.realclock.now");
        harmony.Patch(AccessTools.PropertyGetter(typeof(DateTime), "Now"), new HarmonyMethod(typeof(SkillsClockTests), nameof(FakeNow)));
        try
        {
            // Hour zero must read 12:07 AM, and noon must read 12:00 PM rather than AM.
            now = new DateTime(2024, 1, 5, 0, 7, 0); Engine.RunFrames(2);
            Assert.Contains("\"05JAN2024 12:07 AM\"", Host.Seen());
            now = new DateTime(2024, 1, 5, 11, 59, 0); Engine.RunFrames(2);
            Assert.Contains("\"05JAN2024 11:59 AM\"", Host.Seen());
            now = new DateTime(2024, 1, 5, 12, 0, 0); Engine.RunFrames(2);
            Assert.Contains("\"05JAN2024 12:00 PM\"", Host.Seen());
        }
        finally { now = null; harmony.UnpatchAll("tests.realclock.now"); }
    }

    [Fact]
    public void MinimapFrameShowsDayAndTimeInsteadOfAzuClockAndIsDraggedAndReset()
    {
        Host.Start(); Host.World();
        EnvMan.instance.SetTime(3, 0.5f); Engine.RunFrames(2);
        string seen = Host.Seen();
        // Half a day into day 3 the frame shows DAY 3 and 12:00PM, while AzuClock's own text is
        // absent.
        Assert.Contains("label   \"DAY 3\\n12:00PM\" @(1728,233 184x56)", seen);
        Assert.Contains("[Day and time footer] @(1720,231 200x60)", seen);
        Assert.DoesNotContain("Day 3  12:00", seen);
        Inventory(true);
        // The drag moves the footer by −1400 and +50, from (1720, 231) to (320, 281), and X is
        // saved as 320 ÷ 1720.
        Engine.Drag(1800, 100, 400, 150); Engine.RunFrames(2);
        Assert.Contains("[Day and time footer] @(320,281 200x60)", Host.Seen());
        Assert.Equal(320f / 1720f, (float)Host.Setting(Dock, "Window", "Position X").BoxedValue, 4);
        Set(Dock, "Window Appearance", "Tool Window", false);
        // With the tool window style off, the click at (467, 66) resets the frame: Position X
        // returns to −1 and the footer goes back to the right edge.
        Engine.Click(467, 66); Engine.RunFrames(2);
        Assert.Contains("[Day and time footer] @(1704,278 212x60)", Host.Seen());
        Assert.Equal(-1f, (float)Host.Setting(Dock, "Window", "Position X").BoxedValue);
    }

    [Fact]
    public void DisabledMinimapGivesBackTheNativeMapPlaceAndAzuClocksOwnText()
    {
        Host.Start(); Host.World();
        EnvMan.instance.SetTime(3, 0.5f); Engine.RunFrames(2);
        Assert.Contains("[small] @(1715,-5 210x210)", Host.Seen());
        // Disabling the dock moves the small map from (1715, −5) to (1690, 20) and brings back
        // AzuClock's text.
        Set(Dock, "Display", "Enabled", false);
        string seen = Host.Seen();
        Assert.Contains("label   \"Day 3  12:00\"", seen);
        Assert.Contains("[small] @(1690,20 210x210)", seen);
        Assert.DoesNotContain("Day and time footer", seen);
        Assert.DoesNotContain("DAY 3", seen);
    }
}
