/*
 * Computes size and motion for floating hit numbers. Size maps damage to a scale between two
 * bounds. Fountain and Critical turn a progress value into an offset. SagaHitLanes remembers, per
 * target id, which side the next non-critical hit should take, so successive hits alternate left
 * and right.
 */
using System;
using System.Collections.Generic;

public static class SagaHitMotion
{
    public struct Offset
    {
        public float X;
        public float Y;

        public Offset(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public static float Size(
        float damage,
        float threshold,
        float minimum,
        float maximum,
        float multiplier,
        float pop)
    {
        if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f)
        {
            damage = 0f;
        }

        // Ordering the bounds first keeps the result valid if minimum and maximum are passed
        // swapped. Both bounds are scaled by multiplier.
        var floor = Math.Min(minimum, maximum) * multiplier;
        var ceiling = Math.Max(minimum, maximum) * multiplier;
        var ratio = Clamp(
            damage / Math.Max(1f, threshold),
            0f,
            1f);
        // The square root favours small hits. For example, a damage of 25 against a threshold of
        // 100 gives a ratio of 0.25 and a root of 0.5, so the scale lands halfway between floor
        // and ceiling.
        var scale = floor + (ceiling - floor)
            * (float)Math.Sqrt(ratio);
        // Pop is applied after the curve, then clamped again, so a pop effect can never leave the
        // floor-to-ceiling range.
        return Clamp(scale * pop, floor, ceiling);
    }

    public static Offset Fountain(
        float progress,
        float side,
        float spread,
        float height,
        float drop)
    {
        var t = Clamp(progress, 0f, 1f);
        // X starts 12 units out on the chosen side and widens by spread. The first Y term is a
        // parabola that peaks at minus height when t is 0.5 and returns to zero at t of 1. The
        // drop term then sinks the number by the full drop at the end.
        return new Offset(
            (side < 0f ? -1 : 1) * (12f + spread * t),
            -4f * height * t * (1f - t) + drop * t * t);
    }

    public static Offset Critical(float progress, float height)
    {
        return new Offset(0f, -height * Clamp(progress, 0f, 1f));
    }

    private static float Clamp(float value, float lo, float hi)
    {
        return Math.Max(lo, Math.Min(hi, value));
    }
}

public sealed class SagaHitLanes
{
    private sealed class State
    {
        public bool Right;
        public double Last;
    }

    private readonly Dictionary<int, State> targets =
        new Dictionary<int, State>();

    public int Count
    {
        get { return targets.Count; }
    }

    public void Clear()
    {
        targets.Clear();
    }

    /// <summary>
    /// Critical hits return 0 and do not advance any lane state. Other hits return -1 first, then
    /// +1, then keep alternating.
    /// </summary>
    public int Next(int target, double now, bool critical)
    {
        if (critical)
        {
            return 0;
        }

        State state;
        if (!targets.TryGetValue(target, out state))
        {
            // Tracking is capped at 128 targets. The entry with the smallest Last time is evicted
            // before a new target is added.
            if (targets.Count >= 128)
            {
                var oldest = 0;
                var age = double.PositiveInfinity;
                foreach (var item in targets)
                {
                    if (item.Value.Last < age)
                    {
                        oldest = item.Key;
                        age = item.Value.Last;
                    }
                }

                targets.Remove(oldest);
            }

            state = new State();
            targets.Add(target, state);
        }

        // After a gap longer than 10 time units, or if the clock runs backwards, the sequence
        // restarts on the left.
        if (now - state.Last > 10.0 || now < state.Last)
        {
            state.Right = false;
        }

        var side = state.Right ? 1 : -1;
        state.Right = !state.Right;
        state.Last = now;
        return side;
    }
}
