/// <summary>
/// Three playtest config states; Ready, as member zero, is the default value.
/// </summary>
public enum PlaytestConfigState { Ready, Missing, Invalid }
