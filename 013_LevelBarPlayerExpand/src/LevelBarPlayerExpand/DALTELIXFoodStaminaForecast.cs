/*
 * Forecasts the next whole-point drop in maximum stamina as food decays. Predict treats everything
 * except the foods' current stamina as a fixed baseline. Remaining rebuilds the maximum after a
 * given number of ticks from each food's base stamina, scaled by the 0.3 power of its remaining
 * share.
 */
using System;

public static class DALTELIXFoodStaminaForecast {
    public struct Food {
        public double Remaining; public double Duration; public double BaseStamina; public double CurrentStamina;
    }

    public static bool Predict(Food[] foods, double maximum, double timer, double rate, out double seconds, out int amount) {
        seconds = 0d;
        amount = 0;
        if (rate <= 0d || foods.Length == 0) return false;
        double current = 0d, maxRemaining = 0d;
        foreach (Food food in foods) {
            current += food.CurrentStamina;
            maxRemaining = Math.Max(maxRemaining, food.Remaining);
        }
        double baseline = maximum - current;
        // Target is the present maximum rounded up, and high is the last tick any food lasts,
        // capped at one million.
        int target = (int)Math.Ceiling(maximum), high = (int)Math.Min(1000000d, Math.Ceiling(maxRemaining));
        if (high < 1 || Remaining(foods, baseline, high) >= target) return false;
        int low = 1;
        while (low < high) {
            int tick = low + (high - low) / 2;
            if (Remaining(foods, baseline, tick) < target) high = tick; else low = tick + 1;
        }
        amount = target - Remaining(foods, baseline, low);
        // Timer is clamped to 0..1 and subtracted from the tick count before rate converts ticks
        // to seconds.
        seconds = Math.Max(0d, (low - Math.Max(0d, Math.Min(1d, timer))) / rate);
        return amount > 0;
    }

    private static int Remaining(Food[] foods, double baseline, int ticks) {
        double total = baseline;
        foreach (Food food in foods) {
            if (food.Remaining <= ticks || food.Duration <= 0d) continue;
            total += food.BaseStamina * Math.Pow(Math.Min(1d, (food.Remaining - ticks) / food.Duration), 0.3);
        }
        return (int)Math.Ceiling(Math.Max(1d, total));
    }
}
