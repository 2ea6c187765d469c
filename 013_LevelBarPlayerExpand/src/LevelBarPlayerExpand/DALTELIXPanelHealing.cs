/*
 * Predicts a player's next healing tick, with its amount, its interval and a combined per-second
 * rate, by reading Player and SE_Stats timers through AccessTools. Food regeneration, stat effects
 * that heal each tick and heal-over-time effects are each passed to
 * DALTELIXHealForecast.IncludeTimed, so ticks that land together add up.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>Predicts the next possible ordinary Valheim healing tick.
/// Food, equal-interval recurring status healing, and separate
/// heal-over-time effects can share one tick interval.</summary>
public static class DALTELIXPanelHealing {
    private static readonly FieldInfo foodTimer = AccessTools.Field(typeof(Player), "m_foodRegenTimer");
    private static readonly FieldInfo tickTimer = AccessTools.Field(typeof(SE_Stats), "m_tickTimer");
    private static readonly FieldInfo hotTimer = AccessTools.Field(typeof(SE_Stats), "m_healthOverTimeTimer");
    private static readonly FieldInfo hotTicks = AccessTools.Field(typeof(SE_Stats), "m_healthOverTimeTicks");
    private static readonly FieldInfo hotHP = AccessTools.Field(typeof(SE_Stats), "m_healthOverTimeTickHP");

    public static void Predict(Player player, out float seconds, out float amount, out float interval, out float rate) {
        seconds = float.PositiveInfinity; amount = 0f; interval = 0f; rate = 0f;
        if (player.IsTeleporting() || player.InIntro()) return;
        // foodElapsed is 10 minus the food regen timer and serves as the seconds left until the
        // 10-second food tick. A food counts only if its time still exceeds that value scaled by
        // Game.m_foodRate.
        float foodElapsed = Mathf.Max(0f, 10f - (float)foodTimer.GetValue(player));
        float foodRate = 0f;
        var foods = player.GetFoods();
        foreach (Player.Food food in foods)
            if (food.m_item != null && food.m_time > foodElapsed * Game.m_foodRate)
                foodRate += food.m_item.m_shared.m_foodRegen;
        {
            float healthMult = 1f; player.GetSEMan().ModifyHealthRegen(ref healthMult);
            DALTELIXHealForecast.IncludeTimed(foodElapsed, foodRate * healthMult, 10f, ref seconds, ref amount, ref interval);
            // Example: regen 8 with a 1.5 multiplier heals 12 every 10 seconds, which adds 1.2 per
            // second.
            rate += Mathf.Max(0f, foodRate * healthMult) / 10f;
            var effects = player.GetSEMan().GetStatusEffects();
            foreach (StatusEffect status in effects) {
                var stats = status as SE_Stats;
                if (stats == null) continue;
                // An effect without a positive time to live never expires; for other effects, a
                // tick that falls after the remaining time is skipped.
                float remaining = status.m_ttl > 0f ? status.GetRemaningTime() : float.PositiveInfinity;
                if (stats.m_tickInterval > 0f && stats.m_healthPerTick > 0f &&
                    player.GetHealthPercentage() >= stats.m_healthPerTickMinHealthPercentage) {
                    float tick = Mathf.Max(0f, stats.m_tickInterval - (float)tickTimer.GetValue(stats));
                    if (tick <= remaining) {
                        DALTELIXHealForecast.IncludeTimed(tick, stats.m_healthPerTick, stats.m_tickInterval, ref seconds, ref amount, ref interval);
                        rate += stats.m_healthPerTick / stats.m_tickInterval;
                    }
                }
                if ((float)hotTicks.GetValue(stats) > 0f) {
                    // Heal-over-time ticks count only while ticks are left, and the time to the
                    // next one is the interval minus the elapsed timer.
                    float tick = Mathf.Max(0f, stats.m_healthOverTimeInterval - (float)hotTimer.GetValue(stats));
                    if (tick <= remaining && stats.m_healthOverTimeInterval > 0f) {
                        float hp = (float)hotHP.GetValue(stats);
                        DALTELIXHealForecast.IncludeTimed(tick, hp, stats.m_healthOverTimeInterval, ref seconds, ref amount, ref interval);
                        rate += Mathf.Max(0f, hp) / stats.m_healthOverTimeInterval;
                    }
                }
            }
        }
    }
}
