/*
 * Tracks how far a predicted boost countdown has run, as a 0-to-1 fraction of the span captured
 * when that countdown began.
 */
using System;

public sealed class SagaBoostWipe
{
  private bool initialized;
  private int previousBonus;
  private double previousFoodTime;
  private double span;

  public float Update(int bonus, double foodTime, double ticksRemaining, bool predicted)
  {
    if (bonus <= 0 || !predicted || double.IsNaN(ticksRemaining) || double.IsInfinity(ticksRemaining))
    {
      initialized = false;
      return 0;
    }
    // A new bonus, a jump in food time, or a longer countdown restarts the span.
    if (!initialized || bonus != previousBonus || foodTime > previousFoodTime + 0.5 || ticksRemaining > span + 0.01)
      span = Math.Max(0.001, ticksRemaining);
    initialized = true;
    previousBonus = bonus;
    previousFoodTime = foodTime;
    return (float)Math.Max(0, Math.Min(1, 1 - ticksRemaining / span));
  }
}
