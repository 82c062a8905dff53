/// <summary>
/// Turns the visit's nominal waits into real ones. Visits run at the authored pace: a nominal
/// second is a real second of game time.
/// </summary>
public static class VisitorPacing
{
    public static float Duration(float seconds) => seconds > 0f ? seconds : 0f;
}
