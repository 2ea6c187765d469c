/*
 * Forecasts the next one-point fall of an integer food bonus by replaying each food's decay at
 * future tick counts. Bonus gives the present value from Current, and At rebuilds the value after
 * a number of ticks from Base, Remaining and Duration. Predict binary-searches At for the first
 * tick at which it drops below the present value, then turns that tick into seconds.
 */
using System;

/// <summary>Predicts when Saga's upstream integer food boost falls by one.
/// Every food's decay is recomputed independently; only a negative boost
/// transition while food exists is reported.</summary>
public static class SagaFoodBoostForecast {
    public struct Food { public float Remaining; public float Duration; public float Base; public float Current; }
    public static int Bonus(Food[] foods) {
        float total = 0f;
        foreach (Food food in foods) total += Math.Max(0f, food.Current);
        return (int)Math.Ceiling(total);
    }
    private static int At(Food[] foods, int ticks) {
        float total = 0f;
        foreach (Food food in foods) {
            // A food with no positive duration, or one that runs out by this tick, adds nothing.
            if (food.Duration <= 0f || food.Remaining <= ticks) continue;
            float pct = Math.Max(0f, Math.Min(1f, (food.Remaining - ticks) / food.Duration));
            total += food.Base * (float)Math.Pow(pct, 0.3f);
        }
        return (int)Math.Ceiling(Math.Max(0f, total));
    }
    public static bool Predict(Food[] foods, double timer, double rate, out double seconds, out int drop) {
        seconds = 0d; drop = 0;
        if (foods == null || foods.Length == 0 || rate <= 0d || double.IsNaN(rate) ||
            double.IsInfinity(rate) || double.IsNaN(timer) || double.IsInfinity(timer)) return false;
        int current = Bonus(foods);
        if (current <= 0) return false;
        double maxRemaining = 0d;
        foreach (Food food in foods) maxRemaining = Math.Max(maxRemaining, food.Remaining);
        int high = (int)Math.Min(1000000d, Math.Ceiling(maxRemaining));
        if (high < 1 || At(foods, high) >= current) return false;
        int low = 1;
        while (low < high) {
            int tick = low + (high - low) / 2;
            // The search assumes At only falls as ticks grow. Example: with Remaining 100,
            // Duration 100 and Base 10, At(29) is ceil(9.02), which is 10, and At(30) is
            // ceil(8.99), which is 9, so the search ends at 30.
            if (At(foods, tick) < current) high = tick; else low = tick + 1;
        }
        drop = current - At(foods, low);
        seconds = Math.Max(0d, (low - timer) / rate);
        return drop > 0;
    }
}
