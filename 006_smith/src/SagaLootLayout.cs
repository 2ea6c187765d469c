/// <summary>
/// Pure layout helper for the Saga loot feed. When a bottom row overlaps a modal's area,
/// both horizontally and vertically, the row is moved above the modal with an 8 pixel margin,
/// but never closer than 8 pixels to the top of the screen.
/// </summary>
public static class SagaLootLayout
{
    public static float ClearBottomRow(
        float x,
        float width,
        float y,
        float ox,
        float oy,
        float ow,
        float oh,
        float height = 52f)
    {
        if (ow <= 0f || oh <= 0f || x + width <= ox || x >= ox + ow)
            return y;

        if (y + height > oy - 8f && y < oy + oh + 8f)
            return System.Math.Max(8f, System.Math.Min(y, oy - height - 8f));

        return y;
    }
}
