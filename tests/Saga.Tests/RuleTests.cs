/*
 * Unit tests for the pure rule classes behind the UI jobs, each called with fixed inputs and no
 * game running. Two plugin assemblies both define a type named SagaFoodBoostForecast, so they are
 * reached through extern aliases. The Forecast13 and Forecast15 names let one test run both copies
 * side by side and require identical answers. Every other test calls a static helper or a small
 * class directly, and each stateful object is created inside its own test.
 */
extern alias Vitals;
extern alias BuffBar;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Forecast13 = Vitals::SagaFoodBoostForecast;
using Forecast15 = BuffBar::SagaFoodBoostForecast;

// The pure rules the jobs rest on, one test for each distinct path.
public class RuleTests
{
    [Fact]
    public void ConfigArchiveRoundTripsAndDropsPrivateKeys()
    {
        var kept = new SagaSavedSetting { Guid = "a", Version = "1.0", Section = "Display", Key = "Width", Value = "300" };
        // The Server/Password entry must not come back from Parse, so the round trip yields only
        // the Width key.
        var secret = new SagaSavedSetting { Guid = "a", Version = "1.0", Section = "Server", Key = "Password", Value = "hunter2" };
        var parsed = SagaConfigArchive.Parse(SagaConfigArchive.Serialize(new[] { kept, secret }));
        Assert.Equal(new[] { kept.Id }, parsed.Keys.ToArray());
        Assert.Equal("300", parsed[kept.Id].Value);
        // With both flags false, restoring is expected when the saved version 1.0 differs from the
        // running 1.1, and is skipped when they match.
        Assert.True(SagaConfigArchive.ShouldRestore(false, "1.0", "1.1", false));
        Assert.False(SagaConfigArchive.ShouldRestore(false, "1.0", "1.0", false));
    }

    [Fact]
    public void ConfigArchiveWithChangedBodyFailsItsChecksum()
    {
        string text = SagaConfigArchive.Serialize(new[] { new SagaSavedSetting { Guid = "a", Version = "1", Section = "s", Key = "k", Value = "v" } });
        // An extra line right after the SagaConfigBackup1 header changes the body but not the
        // stored checksum, so Parse must reject it with InvalidDataException rather than read it.
        Assert.Throws<InvalidDataException>(() => SagaConfigArchive.Parse(text.Replace("SagaConfigBackup1\n", "SagaConfigBackup1\nx\n")));
    }

    [Fact]
    public void DockOrdersTabsAfterTheNewestAndArrangesThemBesideTheHotbar()
    {
        // The new tab order is one past the newest existing order, 7 + 1 = 8; with no existing
        // tabs the first argument, 3, comes back.
        Assert.Equal(8, SagaDockLayout.NextOrder(3, new long[] { 5, 7 }));
        Assert.Equal(3, SagaDockLayout.NextOrder(3, new long[0]));
        // Three 300-wide tabs with the hotbar edge at 1200 on a 1920x1080 screen: the first two
        // sit side by side at x 1208 and 1513, 305 apart, and the third wraps back to x 1208 on a
        // row 32 higher, y 1000 instead of 1032.
        var beside = SagaDockLayout.Arrange(1920, 1080, 1200, 1000, 1060, new float[] { 300, 300, 300 });
        Assert.Equal(1208, beside[0].X);
        Assert.Equal(1032, beside[0].Y);
        Assert.Equal(1513, beside[1].X);
        Assert.Equal(1208, beside[2].X);
        Assert.Equal(1000, beside[2].Y);
        // With the hotbar edge at 1800 a 300-wide tab cannot fit to its right on a 1920 screen,
        // and the test expects it placed above instead, at y 968.
        var above = SagaDockLayout.Arrange(1920, 1080, 1800, 1000, 1060, new float[] { 300 });
        Assert.Equal(1616, above[0].X);
        Assert.Equal(968, above[0].Y);
    }

    [Fact]
    public void HitSizeGrowsWithTheSquareRootOfDamageWithinItsBounds()
    {
        // Negative damage is held at the 10 minimum.
        Assert.Equal(10f, SagaHitMotion.Size(-5f, 100f, 10f, 30f, 1f, 1f));
        // 25 of 100 damage has square root 0.5, and 10 + 0.5 × (30 − 10) = 20, checked to three
        // decimal places.
        Assert.Equal(20f, SagaHitMotion.Size(25f, 100f, 10f, 30f, 1f, 1f), 3);
        // Full damage with a multiplier of 2 still stops at the 30 maximum.
        Assert.Equal(30f, SagaHitMotion.Size(100f, 100f, 10f, 30f, 1f, 2f));
        var top = SagaHitMotion.Fountain(0.5f, -1f, 20f, 40f, 0f);
        Assert.Equal(-22f, top.X);
        Assert.Equal(-40f, top.Y);
        Assert.Equal(-30f, SagaHitMotion.Critical(2f, 30f).Y);
    }

    [Fact]
    public void HitLanesAlternatePerTargetAndRestartAfterTenSeconds()
    {
        var lanes = new SagaHitLanes();
        // Each target keeps its own alternation: target 1 goes −1 then 1, while target 2 starts
        // fresh at −1 in the same second.
        Assert.Equal(-1, lanes.Next(1, 1, false));
        Assert.Equal(1, lanes.Next(1, 2, false));
        Assert.Equal(-1, lanes.Next(2, 2, false));
        // The true flag yields lane 0 without advancing the alternation, since the next plain hit
        // on target 1 continues with −1 after the earlier 1.
        Assert.Equal(0, lanes.Next(1, 3, true));
        Assert.Equal(-1, lanes.Next(1, 3, false));
        // Seventeen seconds after the last hit, past the ten-second window, target 1 restarts at
        // −1 instead of alternating to 1.
        Assert.Equal(-1, lanes.Next(1, 20, false));
    }

    [Fact]
    public void CombatBeatAlternatesEachBeatAndStopsWhenDisengaged()
    {
        var beat = new CombatBeat();
        Assert.True(beat.Advance(0, true, 0.5));
        Assert.True(beat.White);
        Assert.False(beat.Advance(0.4, true, 0.5));
        Assert.True(beat.Advance(0.5, true, 0.5));
        Assert.False(beat.White);
        // One call at 1.6 reports a beat even though the beats due at 1.0 and 1.5 were both
        // missed, and White ends false.
        Assert.True(beat.Advance(1.6, true, 0.5));
        Assert.False(beat.White);
        Assert.False(beat.Advance(1.7, false, 0.5));
        Assert.False(beat.Active);
    }

    [Fact]
    public void LootCountsOnlyGainsAndTransfersKeepTheBaseline()
    {
        // Only positive changes count: Wood 5 to 7 gives 2, Flint is new at 2, and Stone falling
        // from 3 to 1 is left out rather than entered as −2.
        var gains = SagaLootDelta.Gains(new Dictionary<string, int> { ["Wood"] = 5, ["Stone"] = 3 },
            new Dictionary<string, int> { ["Wood"] = 7, ["Stone"] = 1, ["Flint"] = 2 });
        Assert.Equal(new Dictionary<string, int> { ["Wood"] = 2, ["Flint"] = 2 }, gains);
        Assert.Equal(15, SagaTransferAccounting.Baseline(5, 0, 10));
        // This case is expected to give 0 rather than a negative count.
        Assert.Equal(0, SagaTransferAccounting.Baseline(2, 10, 0));
    }

    [Fact]
    public void LootRowMovesAboveAnOverlappedModalOnly()
    {
        Assert.Equal(140f, SagaLootLayout.ClearBottomRow(100, 200, 250, 150, 200, 100, 100));
        Assert.Equal(8f, SagaLootLayout.ClearBottomRow(100, 200, 30, 150, 40, 100, 100));
        Assert.Equal(250f, SagaLootLayout.ClearBottomRow(100, 200, 250, 400, 200, 100, 100));
    }

    [Fact]
    public void ChatModeRecognisesBareChannelsAndRemembersTheLastOne()
    {
        Assert.True(SagaChatMode.IsEmptyChannel(" /S ", ""));
        Assert.True(SagaChatMode.IsEmptyChannel("/g", "/g,/p"));
        Assert.False(SagaChatMode.IsEmptyChannel("/s hi", "/g"));
        // A message keeps its channel prefix, plain text clears the remembered channel, and an
        // unrecognised command such as /dance leaves the previous /w.
        Assert.Equal("/s", SagaChatMode.Remember("/s hi", ""));
        Assert.Equal("", SagaChatMode.Remember("hello", "/s"));
        Assert.Equal("/w", SagaChatMode.Remember("/dance", "/w"));
    }

    [Fact]
    public void EncounterLedgerCountsAnIdOnceNamesItsTargetAndEndsWhenIdle()
    {
        var ledger = new DALTELIXEncounterLedger { IdleSeconds = 10 };
        // The repeated hit id h1 returns false and adds nothing, so entity 7 keeps 20 damage.
        Assert.True(ledger.Add("h1", 1, 7, 20, "t", "Greyling", false, 1));
        Assert.False(ledger.Add("h1", 2, 7, 20, "t", "Greyling", false, 1));
        Assert.Equal("Greyling", ledger.TargetName);
        // A hit on a second target replaces the single name with the generic Combat.
        Assert.True(ledger.Add("h2", 3, 8, 5, "u", "Boar", false, 1));
        Assert.Equal("Combat", ledger.TargetName);
        Assert.Equal(20, ledger.Entries[7].Damage);
        // The last hit was at 3 and IdleSeconds is 10, so at time 6 there are 3 + 10 − 6 = 7
        // seconds left; at 13 the encounter ends, having lasted from 1 to 3, a duration of 2.
        Assert.Equal(7, ledger.Remaining(6));
        ledger.Advance(13);
        Assert.False(ledger.Active);
        Assert.Equal(2, ledger.Duration(13));
    }

    [Fact]
    public void SkillRateEstimatesFromTheLastMinuteOnly()
    {
        var rate = new SagaSkillRate();
        // The 100-point gain at time 0 falls outside the minute before time 70, so only the single
        // points at 30 and 50 count: 2 per 60 s, and 10 remaining takes 10 ÷ (2 / 60) = 300 s, or
        // 10 actions of 1 point each.
        rate.Add(1, 0, 100);
        rate.Add(1, 30, 1);
        rate.Add(1, 50, 1);
        Assert.Equal(300, rate.Seconds(1, 70, 10));
        Assert.Equal(10, rate.Actions(1, 70, 10));
        // At 200 no gain lies in the last minute, so the time estimate is infinite.
        Assert.Equal(double.PositiveInfinity, rate.Seconds(1, 200, 10));
        Assert.Equal("Next level: ~1 action", SagaSkillRate.FormatActions(1));
        Assert.Equal(3, SagaSkillRate.RetainedGain(5, 4, 6, 6, 1));
        Assert.Equal(0, SagaSkillRate.RetainedGain(5, 4, 2, 4, 1));
    }

    [Fact]
    public void BedRankCountsEarlierSleepersOnly()
    {
        // Only sleepers with smaller values count: 10 and 0 precede 20, while 30 and the equal 20
        // do not.
        Assert.Equal(2, SagaBedOrder.Rank(20, new long[] { 10, 0, 30, 20 }));
        Assert.Equal(0, SagaBedOrder.Rank(0, new long[] { 10 }));
    }

    [Fact]
    public void FoodBoostForecastFindsTheNextDropInBothParts()
    {
        // Current is the base 20 scaled by 0.5 to the power 0.3, between full and half.
        var foods = new[] { new Forecast15.Food { Remaining = 600, Duration = 1200, Base = 20, Current = 20 * (float)System.Math.Pow(0.5, 0.3) } };
        Assert.True(Forecast15.Predict(foods, 0, 1, out double seconds, out int drop));
        Assert.Equal(1, drop);
        Assert.True(seconds > 0 && seconds < 600);
        Assert.False(Forecast15.Predict(foods, 0, 0, out _, out _));
        // The Vitals copy must give exactly the same seconds and drop for the same food.
        var same = new[] { new Forecast13.Food { Remaining = 600, Duration = 1200, Base = 20, Current = foods[0].Current } };
        Assert.True(Forecast13.Predict(same, 0, 1, out double seconds13, out int drop13));
        Assert.Equal((seconds, drop), (seconds13, drop13));
    }

    [Fact]
    public void StaminaRateShowsAfterTenRecoveredAndResetsOnSpend()
    {
        var rate = new Vitals::DALTELIXStaminaRate();
        // Eleven readings 0.1 s apart, each one point higher, give a rate of 1 ÷ 0.1 = 10 per
        // second.
        for (int i = 1; i <= 11; i++) rate.Observe(i * 0.1, i, i + 1, 100, 100, 0.1);
        Assert.Equal(10, rate.Rate, 3);
        Assert.True(rate.Visible(1.2));
        Assert.False(rate.Visible(2));
        rate.Observe(1.2, 50, 40, 100, 100, 0.1);
        Assert.False(rate.Refilling);
    }

    [Fact]
    public void HealForecastCombinesTicksThatLandTogether()
    {
        float seconds = float.PositiveInfinity, amount = 0, interval = 0;
        // Two timed ticks 0.01 s apart merge into one forecast of 10 + 3 = 13 at 5 s, keeping the
        // first tick's 10 s interval; the later one-off 100 at 9 s is ignored, while an earlier
        // one at 1 s replaces everything.
        Vitals::DALTELIXHealForecast.IncludeTimed(5, 10, 10, ref seconds, ref amount, ref interval);
        Vitals::DALTELIXHealForecast.IncludeTimed(5.01f, 3, 2, ref seconds, ref amount, ref interval);
        Vitals::DALTELIXHealForecast.Include(9, 100, ref seconds, ref amount);
        Assert.Equal((5f, 13f, 10f), (seconds, amount, interval));
        Vitals::DALTELIXHealForecast.Include(1, 4, ref seconds, ref amount);
        Assert.Equal((1f, 4f), (seconds, amount));
        // Progress is 1 − 2.5 / 10 = 0.75, and Cap limits a 20 heal to the 100 − 95 = 5 still
        // missing.
        Assert.Equal(0.75f, Vitals::DALTELIXHealForecast.Progress(2.5f, 10));
        Assert.Equal(5f, Vitals::DALTELIXHealForecast.Cap(20, 95, 100));
    }

    [Fact]
    public void FoodBorderPutsExpiryBeforeReadiness()
    {
        // Expiry outranks readiness: with 10 or 45 seconds left the red borders show even though
        // the food is ready.
        Assert.Equal(BuffBar::DALTELIXBuffBorder.UrgentRed, BuffBar::DALTELIXFoodReadiness.Select(10, true, 0));
        Assert.Equal(BuffBar::DALTELIXBuffBorder.ExpiringRed, BuffBar::DALTELIXFoodReadiness.Select(45, true, 0));
        Assert.Equal(BuffBar::DALTELIXBuffBorder.ReadyYellow, BuffBar::DALTELIXFoodReadiness.Select(500, true, 0));
        Assert.Equal(BuffBar::DALTELIXBuffBorder.SoonYellow, BuffBar::DALTELIXFoodReadiness.Select(500, false, 12));
        Assert.Equal(BuffBar::DALTELIXBuffBorder.None, BuffBar::DALTELIXFoodReadiness.Select(500, false, 100));
        Assert.Equal(100, BuffBar::DALTELIXFoodReadiness.UntilReady(700, 1000, 2));
    }

    [Fact]
    public void ClockShowsTwelveAtMidnightAndNoon()
    {
        // Fraction 0 is midnight and shows 12:00AM; 1.5 keeps day 3 and reads as noon; 0.75 of a
        // day is 18:00, shown as 6:00PM.
        Assert.Equal("DAY 3\n12:00AM", SagaClockDisplay.Format(3, 0));
        Assert.Equal("DAY 3\n12:00PM", SagaClockDisplay.Format(3, 1.5));
        Assert.Equal("DAY 1\n6:00PM", SagaClockDisplay.Format(1, 0.75));
    }
}
