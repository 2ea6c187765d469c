/*
 * Returns how much each item's count rose between two snapshots; items that fell, stayed level or
 * vanished are left out.
 */
using System.Collections.Generic;

/// <summary>Pure gain calculation between two item count snapshots.</summary>
public static class SagaLootDelta
{
    public static Dictionary<string, int> Gains(Dictionary<string, int> previous, Dictionary<string, int> current)
    {
        var gains = new Dictionary<string, int>();
        foreach (var pair in current)
        {
            int old;
            // A key missing from previous leaves old at 0, so a new item counts fully: absent,
            // then 3, gives a gain of 3.
            previous.TryGetValue(pair.Key, out old);
            if (pair.Value > old) gains.Add(pair.Key, pair.Value - old);
        }
        return gains;
    }
}
