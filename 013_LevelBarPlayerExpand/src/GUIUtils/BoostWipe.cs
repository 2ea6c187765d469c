using System;

/// <summary>Drives a wipe that fills as the food boost approaches its next
/// predicted drop. It restarts for every countdown cycle.</summary>
public sealed class SagaBoostWipe {
    private bool initialized;
    private int previousBonus;
    private double previousFoodTime;
    private double span;
    public float Update(int bonus, double foodTime, double ticksRemaining, bool predicted) {
        if (bonus <= 0 || !predicted || double.IsNaN(ticksRemaining) ||
            double.IsInfinity(ticksRemaining)) {
            initialized = false; return 0f;
        }
        if (!initialized || bonus != previousBonus || foodTime > previousFoodTime + 0.5d ||
            ticksRemaining > span + 0.01d) {
            span = Math.Max(0.001d, ticksRemaining);
        }
        initialized = true;
        previousBonus = bonus;
        previousFoodTime = foodTime;
        return (float)Math.Max(0d, Math.Min(1d, 1d - ticksRemaining / span));
    }
}
