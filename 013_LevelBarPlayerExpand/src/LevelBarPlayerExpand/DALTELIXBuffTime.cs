/*
 * Formats a countdown as whole seconds up to 60 and as rounded-up minutes above that, so 59.2
 * gives 60s and 61 gives 2m.
 */
using System;

internal static class DALTELIXBuffTime {
    public static string Format(double seconds) {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "--";
        seconds = Math.Max(0d, seconds);
        if (seconds <= 60d) return Math.Ceiling(seconds).ToString("0") + "s";
        return Math.Ceiling(seconds / 60d).ToString("0") + "m";
    }
    public static bool Warn(double seconds) {
        return seconds > 0d && seconds <= 60d;
    }
}
