/// <summary>
/// Rank is one plus the number of earlier positive entries; non-positive times rank 0.
/// </summary>
public static class SagaBedOrder
{
    public static int Rank(long entered, long[] entries)
    {
        if (entered <= 0L) return 0;
        int rank = 1;
        foreach (long value in entries)
            if (value > 0L && value < entered) rank++;
        return rank;
    }
}
