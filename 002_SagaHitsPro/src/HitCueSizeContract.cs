/*
 * Maps damage to a scale of 0.55 to 1.0 using the square root of its share of maximum. For
 * example, 25 of 100 gives 0.775. Critical hits are scaled by 1.18, and shake fades linearly to
 * zero by age 0.38.
 */
using System;

public static class SagaHitSizing
{
    public static float Scale(
        float damage,
        float maximum,
        bool critical)
    {
        if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f)
        {
            damage = 0f;
        }

        var ratio = Math.Max(
            0f,
            Math.Min(1f, damage / Math.Max(1f, maximum)));
        var staged = 0.55f + 0.45f * (float)Math.Sqrt(ratio);
        return staged * (critical ? 1.18f : 1f);
    }

    public static float Shake(float age)
    {
        return 4f * Math.Max(0f, 1f - age / 0.38f);
    }
}
