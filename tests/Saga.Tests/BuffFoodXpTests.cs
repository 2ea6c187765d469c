// Saga Buff Bar (015) jobs U1-U4, Saga Food and Power (009) job F1 and Saga XP Drops (001) job X1, then the branches they rest on.
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class BuffFoodXpTests
{
    static Player Me { get { return Player.m_localPlayer; } }
    /// <summary>
    /// Each call rereads Host.Seen() and splits it at newlines, so the helpers read the output as
    /// it stands after the frames run so far.
    /// </summary>
    static string[] Lines() { return Host.Seen().Split('\n'); }
    /// <summary>
    /// Gives the first output line that contains the part, or an empty string when none does, so a
    /// test can check that something is absent with Assert.Equal("", ...).
    /// </summary>
    static string Line(string part) { return Lines().FirstOrDefault(l => l.Contains(part)) ?? ""; }
    /// <summary>
    /// Captures x, y, width and height from a box written as @(x,y WxH). Only x and y may carry a
    /// minus sign. For @(-12.5,40 46x46) the result is [-12.5, 40, 46, 46]. A line without such a
    /// box fails the test, and the line appears in the message.
    /// </summary>
    static float[] Box(string line)
    {
        Match m = Regex.Match(line, @"@\((-?[\d.]+),(-?[\d.]+) ([\d.]+)x([\d.]+)\)");
        Assert.True(m.Success, "not seen: " + line);
        return Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }
    /// <summary>
    /// Finds the icon line for the sprite whose box ends in the given size, such as "46x46)". With
    /// the default empty size, any box that closes with ")" matches. When no line matches, the
    /// sprite name itself goes to Box, so the failure message names the sprite.
    /// </summary>
    static float[] Icon(string sprite, string size = "") { return Box(Lines().FirstOrDefault(l => l.Contains("[Icon] sprite \"" + sprite + "\"") && l.Contains(size + ")")) ?? sprite); }
    /// <summary>
    /// Cuts the "@(x,y WxH)" text out of the sprite's icon line and returns the expiry-warning line
    /// drawn at exactly that box, or "" when no border sits there. The icon must be on screen:
    /// without its line, IndexOf gives -1 and Substring throws.
    /// </summary>
    static string Border(string sprite) { string at = Line("[Icon] sprite \"" + sprite + "\""); at = at.Substring(at.IndexOf("@(")); at = at.Substring(0, at.IndexOf(')') + 1); return Lines().FirstOrDefault(l => l.Contains("[DALTELIX Expiry Warning]") && l.Contains(at)) ?? ""; }
    // A flashing dash border is dark for one frame in twenty, as the engine clock goes on from the tests before: look once more a frame later.
    static string Flashing(string sprite) { if (Border(sprite) == "") Engine.RunFrames(1); return Border(sprite); }
    /// <summary>
    /// Sets m_ttl on the effect taken from ObjectDB before adding it through the player's SEMan,
    /// then runs one frame so the bars draw it.
    /// </summary>
    static void Effect(string name, float ttl) { StatusEffect se = ObjectDB.instance.GetStatusEffect(name); se.m_ttl = ttl; Me.GetSEMan().AddStatusEffect(se, true); Engine.RunFrames(1); }
    /// <summary>
    /// Writes a plugin setting by guid, section and key through BoxedValue, then runs a frame so
    /// the new value shows in the output.
    /// </summary>
    static void Set(string guid, string section, string key, object value) { Host.Setting(guid, section, key).BoxedValue = value; Engine.RunFrames(1); }
    /// <summary>
    /// Turns an icon's box into one sort key: y times 10000 minus x. Within a row the key grows
    /// leftwards: at y 40, x 100 gives 399900 and x 150 gives 399850. Rows that differ in y by at
    /// least 1 stay apart while x differences are under 10000. Ascending keys therefore run through
    /// the rows from the smallest y, and right to left within each row.
    /// </summary>
    static float Place(string sprite) { float[] b = Icon(sprite); return b[1] * 10000f - b[0]; }
    static void Raise(Skills.SkillType skill, float factor) { Me.RaiseSkill(skill, factor); Engine.RunFrames(1); }

    [Fact]
    public void U1_EffectsSitBesideTheClockAnchorInTheirOrder()
    {
        Host.Start(); Host.World();
        foreach (string name in new[] { "Wet", "Sheltered", "CorpseRun", "SoftDeath", "Rested" }) Effect(name, 0f);
        Me.SetGuardianPower("GP_Eikthyr"); Assert.True(Me.StartGuardianPower());
        Engine.RunFrames(2);
        // Only the 46x46 icons are measured. A strictly falling x means the listed order runs
        // right to left, with Rested nearest the anchor and Wet farthest from it.
        float[] xs = new[] { "Rested", "CorpseRun", "GP_Eikthyr", "Sheltered", "Wet" }.Select(n => Icon(n, "46x46")[0]).ToArray();
        Assert.True(xs.Zip(xs.Skip(1), (a, b) => a > b).All(x => x), string.Join(",", xs));
        // The clock anchor sits at 48% of the screen width, which is 921.6 on a 1920-wide screen.
        // Rested's right edge must lie left of it and SoftDeath must start right of it.
        float anchor = Screen.width * 0.48f;
        Assert.True(Icon("Rested")[0] + 46f < anchor && Icon("SoftDeath")[0] > anchor);
        // The row box must reach from Wet, the leftmost of the measured icons, to SoftDeath's
        // right edge, so it spans both sides of the anchor.
        float[] row = Box(Line("[Saga buff row]"));
        Assert.True(row[0] <= xs[4] && row[0] + row[2] >= Icon("SoftDeath")[0] + 46f);
    }

    [Fact]
    public void U2_TimersTurnRedUnderAMinuteAndUrgentUnder15sAndRestingCountsDown()
    {
        Host.Start(); Host.World();
        // Wet at 62 s starts just over a minute, Poison at 10 s is already under 15 s, and Rested
        // at 600 s reads 10m.
        Effect("Wet", 62f); Effect("Poison", 10f); Effect("Rested", 600f); Effect("Resting", 0f);
        Assert.Contains("[TimeText] \"10m\"", Host.Seen());
        Assert.Equal("", Border("Wet"));
        Assert.Matches("#FF0603", Flashing("Poison"));
        // After 3 s Wet has 62 − 3 = 59 s left, which is under a minute, so it gets a border. Its
        // timer is the TimeText line whose x lies within 3 units of Wet's icon.
        Engine.RunSeconds(3f);
        Assert.Matches("#[0-9A-F]{2}0403FF", Border("Wet"));
        Assert.Contains("\"59s\"", Lines().First(l => l.Contains("[TimeText]") && Box(l)[0] > Icon("Wet")[0] - 3 && Box(l)[0] < Icon("Wet")[0] + 3));
        Assert.Equal("", Border("Rested"));
        // The countdown for Resting, added with 0, has fill text starting with 0.8 after these 3
        // s. After 18 s more, 21 s in all, it is gone.
        Assert.Matches("fill 0\\.8", Line("[Resting countdown]"));
        Engine.RunSeconds(18f);
        Assert.Equal("", Line("[Resting countdown]"));
    }

    [Fact]
    public void U3_FoodsShowNameTimerYellowBordersAndHunger()
    {
        Host.Start(); Host.World();
        Host.Eat("Bread", 20, 20, 0, 200, 2);
        Assert.Contains("[Name] \"Bread\"", Host.Seen());
        Assert.Contains("[TimeText] \"4m\"", Host.Seen());
        // The healing wipe over the Bread icon is checked only after the player takes damage.
        StandInGame.HurtPlayer(10f, false, null); Engine.RunFrames(1);
        Assert.Contains("[Food healing reverse wipe] sprite \"Bread\"", Host.Seen());
        // At 88 s after eating, Bread's border is flashing and no hunger message has appeared. By
        // 14 s later the border is steady and the message is up.
        Engine.RunSeconds(88f);
        Assert.Matches("#FFDB06", Flashing("Bread"));
        Assert.DoesNotContain("hungry", Host.Seen());
        Engine.RunSeconds(14f);
        Assert.EndsWith("#FFD60AFF", Border("Bread"));
        Assert.Contains("\"You feel a lil' hungry.\"", Line("[CenterMessage]"));
    }

    [Fact]
    public void U4_EitrFoodShowsMaxEitrBoostWithItsWipe()
    {
        Host.Start(); Host.World();
        Assert.Equal("", Line("[Boost name]"));
        Host.Eat("Soup", 10, 10, 40, 1500, 2);
        Engine.RunSeconds(2f);
        Assert.Contains("\"Max Eitr\"", Line("[Boost name]"));
        Assert.Contains("[TimeText] \"+40\"", Host.Seen());
        // Reads the fill value from the clock line. If the line or its fill were missing,
        // float.Parse of the empty group would throw. Ten seconds later the value must be
        // different, showing that the clock moves.
        float before = float.Parse(Regex.Match(Line("[Next boost decrease clock]"), @"fill ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        Engine.RunSeconds(10f);
        Assert.Contains("fill", Line("[Next boost decrease clock]"));
        Assert.NotEqual(before, float.Parse(Regex.Match(Line("[Next boost decrease clock]"), @"fill ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void F1_FoodSlotsAndPowerWithKeyAndCooldownHideWhileBuilding()
    {
        Host.Start(); Host.World();
        Host.Eat("Bread", 20, 20, 0, 1200, 2);
        // The cooldown is set on the GP_Moder status effect from ObjectDB before the power is
        // chosen.
        ObjectDB.instance.GetStatusEffect("GP_Moder").m_cooldown = 20f;
        Me.SetGuardianPower("GP_Moder"); Engine.RunFrames(1);
        Assert.Equal(2, Lines().Count(l => l.StartsWith("image   [Icon] @(") && l.EndsWith("#33333380")));
        float[] bread = Icon("Bread"), gp = Icon("GP_Moder");
        Assert.True(gp[0] > bread[0] && gp[1] == bread[1]);
        Assert.Contains("[Name] \"F\"", Host.Seen());
        Assert.Contains("[TimeText] \"Ready\"", Host.Seen());
        // With a 20 s cooldown, 3.5 s later 16.5 s remain, shown as 17s. The wipe check only needs
        // the text to contain "fill 0.8", and 16.5 / 20 = 0.825. One second later 15.5 s remain,
        // shown as 16s.
        Assert.True(Me.StartGuardianPower()); Engine.RunSeconds(3.5f);
        Assert.Contains("[TimeText] \"17s\"", Host.Seen());
        Assert.Contains("[Power reverse wipe] sprite \"GP_Moder\" fill 0.8", Host.Seen());
        // With a 2 s hide delay, one second after the Hammer is equipped the food and power are
        // still drawn. After three seconds they are gone, and pressing F1 brings them back.
        Set("local.daltelix.foodpower", "Display", "Build Tool Hide Delay", 2f);
        Me.GetInventory().AddItem(ObjectDB.instance.CreateItem("Hammer", 1)); Assert.True(Me.EquipItem(Me.GetInventory().GetItem("Hammer")));
        Engine.RunSeconds(1f);
        Assert.Contains("[TimeText] \"16s\"", Host.Seen());
        Engine.RunSeconds(2f);
        Assert.DoesNotContain("[Name] \"F\"", Host.Seen());
        Assert.DoesNotContain("sprite \"Bread\"", Host.Seen());
        Engine.PressKey(KeyCode.F1); Engine.RunFrames(2);
        Assert.Contains("[Name] \"F\"", Host.Seen());
        Assert.Contains("sprite \"Bread\"", Host.Seen());
    }

    [Fact]
    public void X1_XpGainRisesLeftOfTheBuffs()
    {
        Host.Start(); Host.World();
        Effect("Rested", 600f);
        Raise(Skills.SkillType.Swords, 1f);
        Engine.RunSeconds(0.5f);
        // The drop for a raise of 1 reads +1 XP, and its right edge must end more than 20 units
        // left of the Rested icon.
        float[] first = Box(Line("\"+1 XP  Swords\""));
        Assert.True(first[0] + first[2] < Icon("Rested")[0] - 20f);
        Engine.RunSeconds(1f);
        // A second later its y is smaller, and 4.5 s after the raise the drop is gone.
        Assert.True(Box(Line("\"+1 XP  Swords\""))[1] < first[1]);
        Engine.RunSeconds(3f);
        Assert.DoesNotContain("XP  Swords", Host.Seen());
    }

    [Fact]
    public void DebuffNamesGoAfterTheOthersAndWrapToANewRow()
    {
        Host.Start(); Host.World();
        // Wet and Sheltered are named as debuffs. With eleven effects up, A7 and both named
        // debuffs must land on a row of greater y than Campfire's.
        Set("local.daltelix.skilldrainclock", "Position", "Debuff Names", "Wet,Sheltered");
        foreach (string name in new[] { "Sheltered", "Campfire", "Wet", "Cold", "A1", "A2", "A3", "A4", "A5", "A6", "A7" }) Effect(name, 0f);
        Engine.RunFrames(2);
        float[] a7 = Icon("A7"), sheltered = Icon("Sheltered");
        Assert.True(a7[1] > Icon("Campfire")[1] && sheltered[1] == a7[1] && Icon("Wet")[1] == a7[1]);
        // A7 sits 122 units right of Sheltered, compared after rounding both values to one decimal
        // place.
        Assert.Equal(122f, a7[0] - sheltered[0], 1);
        // In Place order the other effects keep the order they were added in, with A1 to A7 after
        // Cold. The debuffs come last, with Sheltered before Wet as they were added.
        Assert.True(Place("Campfire") < Place("Cold") && Place("Cold") < Place("A6") && Place("A6") < Place("A7") && Place("Sheltered") < Place("Wet"));
        Set("local.daltelix.skilldrainclock", "Position", "Debuff Names", "Wet");
        Engine.RunFrames(2);
        // With only Wet named, Sheltered rejoins the others ahead of Campfire, since it was added
        // first, and Wet alone goes after A7.
        Assert.True(Place("Sheltered") < Place("Campfire") && Place("A7") < Place("Wet"));
    }

    [Fact]
    public void NativeFoodDoneMessageIsReplacedButOtherMessagesStay()
    {
        Host.Start(); Host.World();
        Host.Eat("Berries", 5, 5, 0, 2, 0);
        Engine.RunSeconds(2.5f);
        // After 2.5 s the Berries are gone, and the center message is the hunger line.
        Assert.Empty(Me.GetFoods());
        Assert.Contains("\"You feel a lil' hungry.\"", Line("[CenterMessage]"));
        Host.Eat("Meat", 5, 5, 0, 1200, 0);
        // A second Meat is refused while the first is still active, and the refusal message stays
        // in the center.
        Assert.False(Me.EatFood(Host.Food("Meat", 5, 5, 0, 1200, 0))); Engine.RunFrames(1);
        Assert.Contains("\"You can't eat more Meat\"", Line("[CenterMessage]"));
    }

    [Fact]
    public void LevelCrossingGainIsCountedInFull()
    {
        Host.Start(); Host.World();
        // A raise of 30 lifts Swords to level 5 or more, yet the drop still shows all 30 XP.
        Raise(Skills.SkillType.Swords, 30f);
        Assert.True(Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords) >= 5f);
        Engine.RunSeconds(0.5f);
        Assert.Contains("\"+30 XP  Swords\"", Host.Seen());
    }

    [Fact]
    public void DropsMergePerSkillAndAreHiddenOnTheMap()
    {
        Host.Start(); Host.World();
        // Two Swords raises, of 1 and 2, merge into one +3 drop, while the Axes raise gets a drop
        // of its own.
        Raise(Skills.SkillType.Swords, 1f); Raise(Skills.SkillType.Axes, 1f); Raise(Skills.SkillType.Swords, 2f);
        Engine.RunSeconds(1.5f);
        Assert.Contains("\"+3 XP  Swords\"", Host.Seen());
        Assert.Contains("\"+1 XP  Axes\"", Host.Seen());
        Assert.DoesNotContain("\"+1 XP  Swords\"", Host.Seen());
        // While the large map is open, the output shows no XP drop at all, including the Clubs
        // raise. None shows for Clubs after returning to the small map either.
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Raise(Skills.SkillType.Clubs, 1f);
        Engine.RunSeconds(1f);
        Assert.DoesNotContain(" XP  ", Host.Seen());
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        Engine.RunSeconds(1f);
        Assert.DoesNotContain("XP  Clubs", Host.Seen());
    }
}
