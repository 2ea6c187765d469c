/*
 * Estimates stamina refill per second from per-frame before and after readings. It smooths the
 * samples and drops the estimate whenever the readings stop describing a steady refill.
 */
using System;

/// <summary>Exponential estimate of stamina actually added to a refilling
/// gauge. Draining, a full gauge, a grown maximum, missed frames and pauses
/// clear stale noncontinuous values.</summary>
public sealed class DALTELIXStaminaRate {
    private const double SampleGrace = 0.35;
    public double Rate;
    public double LastSample;
    public bool Refilling;
    private double recovered;

    public void Reset() {
        Rate = 0d; LastSample = 0d; Refilling = false; recovered = 0d;
    }

    public void Observe(double now, double before, double after, double oldMaximum, double maximum, double dt) {
        double gain = after - before;
        if (dt <= 0d || dt > 1d || double.IsNaN(gain) || double.IsInfinity(gain) ||
            double.IsNaN(maximum) || double.IsInfinity(maximum) || maximum <= 0d ||
            maximum > oldMaximum + 1e-3 || after >= maximum - 1e-3 ||
            gain < -0.00001d) {
            Reset(); return;
        }
        // A gap of 0.35 seconds or more since the last gain, or a clock that went backwards,
        // starts a fresh estimate.
        if (Refilling && (now - LastSample >= SampleGrace || now < LastSample)) Reset();
        if (gain <= 0.00001d) return;
        double sampleRate = gain / dt;
        Rate = Refilling ?
            Rate + (sampleRate - Rate) * (1d - Math.Exp(-dt / 0.20d)) : sampleRate;
        recovered += gain;
        LastSample = now;
        Refilling = true;
    }

    public bool Visible(double now) {
        return Refilling && recovered >= 9.999999d && now >= LastSample && now - LastSample < SampleGrace;
    }
}
