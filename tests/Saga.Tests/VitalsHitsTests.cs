// Saga Vitals (013) jobs V1-V5 and SagaHitsPro (002) jobs H1-H6, then the branches they rest on.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class VitalsHitsTests
{
    static Player Me { get { return Player.m_localPlayer; } }
    /// <summary>
    /// Returns the first output line containing the text, or an empty string, so the tests check
    /// absence by comparing with the empty string.
    /// </summary>
    static string Line(string part) { return Host.Seen().Split('\n').FirstOrDefault(l => l.Contains(part)) ?? ""; }
    /// <summary>
    /// Reads the four characters after "fill " with the invariant culture, so the decimal point
    /// parses the same in every locale.
    /// </summary>
    static float Fill(string part) { string l = Line(part); int i = l.IndexOf("fill ") + 5; return float.Parse(l.Substring(i, 4), System.Globalization.CultureInfo.InvariantCulture); }
    static void F1() { Engine.PressKey(KeyCode.F1); Engine.RunFrames(1); }
    /// <summary>
    /// Unlike the setter in the clock tests, this one runs no frames; callers run them afterwards.
    /// </summary>
    static void Set(string guid, string section, string key, object value) { Host.Setting(guid, section, key).BoxedValue = value; }

    /// <summary>
    /// Asserts that equipping succeeds, then runs a frame so the UI reacts.
    /// </summary>
    static void Equip(string name) { Me.GetInventory().AddItem(ObjectDB.instance.CreateItem(name, 1)); Assert.True(Me.EquipItem(Me.GetInventory().GetItem(name))); Engine.RunFrames(1); }
    static void Hurt(float n, bool poison = false, Character by = null) { StandInGame.HurtPlayer(n, poison, by); Engine.RunFrames(1); }
    /// <summary>
    /// Spawns the creature one unit aside and three ahead of the origin, then looks it up again by
    /// name.
    /// </summary>
    static Character Enemy(string name = "Greydwarf") { StandInGame.SpawnCreature(name, new Vector3(1f, 0f, 3f)); Engine.RunFrames(1); return StandInGame.FindCharacter(name); }

    [Fact]
    public void V1_BarsShowCurrentOverMaxWithEitrAdrenalineAndWeightRows()
    {
        Host.Start(); Host.World();
        Hurt(10);
        // Base health 25 minus 10 damage.
        Assert.Contains("\"15 / 25\"", Line("[Health amount]"));
        Host.Eat("Mushroom", 20, 10, 20, 1200, 0);
        Equip("Trinket");
        Hurt(5);
        // The food's 20 health raises the maximum from 25 to 45, and 5 more damage brings 15 down
        // to 10.
        Assert.Contains("\"10 / 45\"", Line("[Health amount]"));
        Assert.Contains("/ 60\"", Line("[Stamina amount]"));
        Assert.Contains("/ 20\"", Line("[Eitr amount]"));
        Assert.Contains("\"Adrenaline  2 / 30\"", Line("[Adrenaline amount]"));
        Assert.Contains("/ 300\"", Line("[Carry Weight amount]"));
        // The game's own health and stamina texts must be gone.
        Assert.Equal("", Line("[HealthText]") + Line("[StaminaText]"));
    }

    [Fact]
    public void V2_NextHealPreviewShowsSegmentAmountCountdownAndRate()
    {
        Host.Start(); Host.World();
        Host.Eat("Meat", 40, 0, 0, 1200, 10);
        Hurt(15);
        Engine.RunSeconds(2f);
        Assert.Contains("\"+10\"", Line("[Next heal amount]"));
        Assert.Matches("\"[0-9.]+s\"", Line("[Next heal countdown]"));
        Assert.Contains("\"+1.0/s\"", Line("[Health regeneration rate]"));
        Assert.NotEqual("", Line("[Next heal segment]"));
    }

    [Fact]
    public void V3_StaminaShowsSpendRefillAndEmptyFlash()
    {
        Host.Start(); Host.World();
        Me.UseStamina(20f); Engine.RunFrames(1);
        Assert.Contains("\"-20\"", Line("[Spent]"));
        Engine.RunSeconds(3f);
        Assert.Contains("\"+6.0/s\"", Line("[Refill per second]"));
        // Asking for 200 stamina, more than is available, triggers the empty flash in this red.
        Assert.False(Me.HaveStamina(200f)); Engine.RunFrames(2);
        Assert.Contains("#FF1A0F", Line("[Stamina amount]"));
    }

    [Fact]
    public void V4_FoodBonusShowsPlusNAndWipesTowardTheNextDrop()
    {
        Host.Start(); Host.World();
        Host.Eat("Honey", 10, 30, 0, 30, 1);
        Assert.Contains("\"+10\"", Line("[Food health bonus]"));
        Assert.Contains("\"+30\"", Line("[Food stamina bonus]"));
        Engine.RunFrames(5);
        float before = Fill("[Food bonus decrease wipe]");
        Engine.RunSeconds(5f);
        // The wipe fill must grow as the food runs down toward its next drop.
        Assert.True(Fill("[Food bonus decrease wipe]") > before);
    }

    [Fact]
    public void V5_PowerDocksLeftOfThePanelHidesForFoodAndPowerAndForTools()
    {
        Host.Start(); Host.World();
        ObjectDB.instance.GetStatusEffect("GP_Eikthyr").m_cooldown = 20f;
        Me.SetGuardianPower("GP_Eikthyr"); Engine.RunFrames(2);
        Assert.Equal("", Line("\"GP_Eikthyr\" size 14"));
        Set("local.daltelix.foodpower", "Display", "Enabled", false);
        Set("local.daltelix.sagahotbar", "Display", "Enabled", false);
        Engine.RunFrames(2);
        // With the food power and hotbar parts disabled, the power docks at x 585, left of the
        // vitals panel at x 716; equipping a tool then hides both.
        Assert.Contains("@(585,", Line("[Name] \"GP_Eikthyr\""));
        Assert.Contains("@(716,", Line("[Vitals background]"));
        Equip("Hoe");
        Assert.Equal("", Line("[Vitals background]") + Line("\"GP_Eikthyr\""));
    }

    [Fact]
    public void H1_DamageTakenShowsRedPoisonAndCriticalSplats()
    {
        Host.Start(); Host.World();
        Character enemy = Enemy();
        Hurt(7);
        Assert.Contains("#FF140EFF", Line("label   \"-7\""));
        Hurt(2, true);
        Assert.Contains("#59FF12FF", Line("label   \"-2\""));
        Hurt(4, false, enemy);
        Hurt(3, false, enemy);
        Assert.Contains("#FF8C0AFF", Line("label   \"-3\""));
    }

    [Fact]
    public void H2_HealingShowsAGreenHeartBesideTheHealthBar()
    {
        Host.Start(); Host.World();
        Hurt(10);
        Me.Heal(4f, true); Engine.RunFrames(1);
        string heart = Line("label   \"+4\"");
        Assert.Contains("#2EFF40", heart);
        int x = int.Parse(heart.Split('(')[1].Split(',')[0]);
        // The heart must sit between x 1146 and 1400, beside the health bar, and no native damage
        // text remains.
        Assert.InRange(x, 1146, 1400);
        Assert.Equal("", Line("[Damage text]"));
    }

    [Fact]
    public void H3_EnemyNumbersBecomeColouredSplatsHeartsAndABlueBlockedZero()
    {
        Host.Start(); Host.World();
        Character enemy = Enemy();
        StandInGame.PlayerAttack(enemy, 7f, false); Engine.RunFrames(1);
        Assert.Contains("#C77873FF", Line("label   \"7\""));
        StandInGame.PlayerAttack(enemy, 4f, true); Engine.RunFrames(1);
        Assert.Contains("#82C28AFF", Line("label   \"4\""));
        enemy.Heal(5f, true); Engine.RunFrames(1);
        Assert.Contains("#82C28AFF", Line("label   \"+5\""));
        enemy.SetBlocking(true);
        StandInGame.PlayerAttack(enemy, 10f, false); Engine.RunFrames(1);
        // A blocked 10-damage hit shows as a blue 0.
        Assert.Contains("#26B8FFFF", Line("label   \"0\" @(1"));
        Assert.Equal("", Line("[Damage text]"));
    }

    [Fact]
    public void H4_EnemyStaggerShowsStaggered()
    {
        Host.Start(); Host.World();
        Enemy().Stagger(Vector3.zero); Engine.RunFrames(1);
        Assert.NotEqual("", Line("\"STAGGERED!\""));
    }

    [Fact]
    public void H5_BurningFoodShowsMaxStaminaLoss()
    {
        Host.Start(); Host.World();
        Host.Eat("Honey", 10, 30, 0, 30, 0);
        Engine.RunSeconds(20f);
        Assert.NotEqual("", Line("\"-1 max stamina\""));
    }

    [Fact]
    public void H6_F1SamplesCycleAndClearOnClose()
    {
        Host.Start(); Host.World();
        Set("local.daltelix.sagahits", "Preview", "Show Samples While F1 Is Open", true);
        F1();
        Engine.RunSeconds(1.5f);
        // Samples cycle among −12, −40 and −80; at least one shows while F1 is open and none after
        // it closes.
        Assert.NotEqual("", Line("label   \"-12\"") + Line("label   \"-40\"") + Line("label   \"-80\""));
        F1();
        Assert.Equal("", Line("label   \"-12\"") + Line("label   \"-40\"") + Line("label   \"-80\""));
    }

    static bool nesting;
    /// <summary>
    /// Applies an extra 5 fire damage through ApplyDamage itself; the nesting flag makes the
    /// re-entered prefix return at once, so the extra hit is applied once instead of recursing.
    /// </summary>
    static void Inner(Character __instance)
    {
        if (nesting) return;
        nesting = true;
        HitData extra = new HitData(); extra.m_damage.m_fire = 5f;
        AccessTools.Method(typeof(Character), "ApplyDamage").Invoke(__instance, new object[] { extra, false, false, HitData.DamageModifier.Normal });
        nesting = false;
    }

    [Fact]
    public void NestedDamageIsCountedOnce()
    {
        Host.Start(); Host.World();
        Harmony other = new Harmony("test.nested");
        try
        {
            other.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), prefix: new HarmonyMethod(typeof(VitalsHitsTests), nameof(Inner)));
            Hurt(10);
        }
        finally { other.UnpatchAll("test.nested"); }
        // The outer 10 and the nested 5 must show as separate splats, never summed to 15, and
        // health ends at 25 − 10 − 5 = 10.
        Assert.NotEqual("", Line("label   \"-5\""));
        Assert.NotEqual("", Line("label   \"-10\""));
        Assert.Equal("", Line("label   \"-15\""));
        Assert.Contains("\"10 / 25\"", Line("[Health amount]"));
    }

    [Fact]
    public void EnemyNumberFarFromYouIsLeftNative()
    {
        Host.Start(); Host.World();
        Character enemy = Enemy();
        // At 90 units from the enemy the hit keeps the game's own damage text instead of a splat.
        Me.transform.position = new Vector3(0f, 0f, 90f);
        StandInGame.PlayerAttack(enemy, 9f, false); Engine.RunFrames(1);
        Assert.Contains("\"9\"", Line("[Damage text]"));
        Assert.Equal("", Line("label   \"9\""));
    }

    [Fact]
    public void HealingIsCappedAtMaximumInHeartAndPreview()
    {
        Host.Start(); Host.World();
        Host.Eat("Meat", 40, 0, 0, 1200, 20);
        Engine.RunSeconds(21f);
        Hurt(5);
        // After 5 damage both the preview and a 30-point heal show +5, the amount actually
        // missing.
        Assert.Contains("\"+5\"", Line("[Next heal amount]"));
        Me.Heal(30f, true); Engine.RunFrames(1);
        Assert.NotEqual("", Line("label   \"+5\""));
        Assert.Equal("", Line("label   \"+30\""));
    }

    [Fact]
    public void SpendsUnderOneCoalesceIntoOnePopup()
    {
        Host.Start(); Host.World();
        // Three spends of 0.4 within half a second merge into one −1.2 popup, and no −0.4 shows
        // alone.
        for (int i = 0; i < 3; i++) Me.UseStamina(0.4f);
        Engine.RunSeconds(0.5f);
        Assert.Contains("\"-1.2\"", Line("[Spent]"));
        Assert.Equal("", Line("[Spent] \"-0.4\""));
    }

    [Fact]
    public void BuildToolHidesVitalsOnlyAfterTheDelayAndNotInF1()
    {
        Host.Start(); Host.World();
        // With a 2 s delay the vitals still show after 1 s, are hidden after 2.2 s, and opening F1
        // brings them back.
        Set("local.daltelix.characterpanel", "Display", "Build Tool Hide Delay", 2f);
        Equip("Cultivator");
        Engine.RunSeconds(1f);
        Assert.NotEqual("", Line("[Vitals background]"));
        Engine.RunSeconds(1.2f);
        Assert.Equal("", Line("[Vitals background]"));
        F1();
        Assert.NotEqual("", Line("[Vitals background]"));
    }
}
