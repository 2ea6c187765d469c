public static class SagaTransferAccounting
{
    /// <summary>
    /// Adds the change from <paramref name="before"/> to <paramref name="after"/> to the
    /// baseline, never returning less than zero.
    /// </summary>
    public static int Baseline(int baseline, int before, int after)
    {
        return System.Math.Max(0, baseline + after - before);
    }
}
