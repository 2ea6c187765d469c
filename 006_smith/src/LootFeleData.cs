/// <summary>
/// Lists the effects a loot entry can take; None is the zero default.
/// </summary>
public enum LootEffect
{
    None,
    Glow,
    Wobble,
    Shake,
    CenterGlow,
}
