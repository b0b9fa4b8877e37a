using System;

namespace AshWeather;

/// <summary>
/// A small seeded generator (SplitMix64). Its whole state is State, so a saved state
/// continues the same stream.
/// </summary>
public sealed class Rng
{
    public ulong State;

    public Rng(ulong state) { State = state; }

    public ulong Next()
    {
        ulong z = State += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    // In [0, 1), from the top 53 bits.
    public double NextDouble() => (Next() >> 11) * (1.0 / (1UL << 53));

    public double Range(double min, double max) => min + (max - min) * NextDouble();

    // A standard normal draw (Box-Muller). No spare is kept, so State stays the whole state.
    public double Gauss()
    {
        // 1 - u lies in (0, 1], so the log is finite.
        double u = 1.0 - NextDouble(), v = NextDouble();
        return Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2 * Math.PI * v);
    }

    /// <summary>
    /// An index drawn by weight; weights at or below zero never win. -1 when none is positive.
    /// One draw either way, so every pick moves the stream alike.
    /// </summary>
    public int Pick(double[] weights)
    {
        double r = NextDouble(), total = 0;
        foreach (var w in weights) if (w > 0) total += w;
        if (total <= 0) return -1;
        r *= total;
        int last = -1;
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue;
            last = i;
            if (r < weights[i]) return i;
            r -= weights[i];
        }
        // Only rounding at the top end reaches here.
        return last;
    }
}
