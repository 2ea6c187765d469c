/*
 * Merges candidate healing ticks into one earliest tick. A candidate earlier by more than 0.021
 * seconds replaces it, one within 0.021 seconds adds its amount to it, and a later one is ignored.
 */
using System;

/// <summary>Deterministic helpers for predicting vanilla healing. Effects
/// that tick at the same moment are combined into one tick.</summary>
public static class DALTELIXHealForecast {
    private const float tolerance = 0.021f;
    /// <summary>
    /// Callers start nextSeconds at infinity. Example: with 2.00s and 5 held, adding 3 at 2.015s
    /// gives 2.00s and 8, and then adding 4 at 1.9s gives 1.9s and 4.
    /// </summary>
    public static void Include(float seconds, float amount, ref float nextSeconds, ref float nextAmount) {
        if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount) ||
            float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        seconds = Math.Max(0f, seconds);
        if (seconds < nextSeconds - tolerance) {
            nextSeconds = seconds; nextAmount = amount;
        } else if (Math.Abs(seconds - nextSeconds) <= tolerance) {
            nextSeconds = Math.Min(seconds, nextSeconds); nextAmount += amount;
        }
    }

    public static void IncludeTimed(float seconds, float amount, float interval,
        ref float nextSeconds, ref float nextAmount, ref float nextInterval) {
        if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount) ||
            float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        seconds = Math.Max(0f, seconds);
        // A replacing tick brings its own interval, while a merged one keeps the longer of the two
        // intervals.
        if (seconds < nextSeconds - tolerance) nextInterval = interval;
        else if (Math.Abs(seconds - nextSeconds) <= tolerance) nextInterval = Math.Max(nextInterval, interval);
        Include(seconds, amount, ref nextSeconds, ref nextAmount);
    }

    /// <summary>Fraction of the currently cycling tick already elapsed.</summary>
    public static float Progress(float seconds, float interval) {
        if (interval <= 0f || float.IsNaN(interval) || float.IsInfinity(interval) ||
            float.IsNaN(seconds) || float.IsInfinity(seconds)) return 0f;
        // Example: 2.5 seconds left of a 10-second interval gives 0.75.
        return Math.Max(0f, Math.Min(1f, 1f - seconds / interval));
    }

    public static float Cap(float amount, float health, float maxHealth) {
        // Limits a heal to the missing health and never goes below zero.
        return Math.Max(0f, Math.Min(amount, maxHealth - health));
    }
}
