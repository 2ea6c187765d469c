/*
 * Forecasts when the food bonus will fall below its current rounded-up value. Each food's
 * contribution decays as Base times its remaining fraction to the 0.3 power, so half left still
 * gives about 81% of Base.
 */
using System;

public static class SagaFoodBoostForecast
{
  public struct Food
  {
    public float Remaining;
    public float Duration;
    public float Base;
    public float Current;
  }

  public static int Bonus(Food[] foods)
  {
    float total = 0;
    foreach (Food food in foods)
      total += Math.Max(0, food.Current);
    return (int)Math.Ceiling(total);
  }

  private static int At(Food[] foods, int ticks)
  {
    float total = 0;
    foreach (Food food in foods)
    {
      if (food.Duration <= 0 || food.Remaining <= ticks) continue;
      float fraction = Math.Max(0, Math.Min(1, (food.Remaining - ticks) / food.Duration));
      total += food.Base * (float)Math.Pow(fraction, 0.3f);
    }
    return (int)Math.Ceiling(Math.Max(0, total));
  }

  public static bool Predict(Food[] foods, double timer, double rate, out double seconds, out int drop)
  {
    seconds = 0;
    drop = 0;
    if (foods == null || foods.Length == 0 || rate <= 0 || double.IsNaN(rate) || double.IsInfinity(rate) || double.IsNaN(timer) || double.IsInfinity(timer))
      return false;
    int current = Bonus(foods);
    if (current <= 0) return false;
    double latest = 0;
    foreach (Food food in foods)
      latest = Math.Max(latest, food.Remaining);
    // The search ceiling is the longest remaining time, capped at a million ticks.
    int high = (int)Math.Min(1000000, Math.Ceiling(latest));
    if (high < 1 || At(foods, high) >= current) return false;
    int low = 1;
    // Binary search for the first tick whose forecast is below the current bonus, which assumes
    // the forecast never rises as ticks grow; seconds then converts the ticks beyond timer at
    // rate.
    while (low < high)
    {
      int mid = low + (high - low) / 2;
      if (At(foods, mid) < current) high = mid;
      else low = mid + 1;
    }
    drop = current - At(foods, low);
    seconds = Math.Max(0, (low - timer) / rate);
    return drop > 0;
  }
}
