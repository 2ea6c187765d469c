/// <summary>
/// Border styles a buff warning can draw; None draws nothing.
/// </summary>
public enum DALTELIXBuffBorder
{
  None = 0,
  ExpiringRed = 1,
  ReadyYellow = 2,
  SoonYellow = 3,
  UrgentRed = 4,
}
