/// <summary>
/// Nine visitor thought icon kinds; Artist, as member zero, is the default.
/// </summary>
public enum VisitorThoughtIcon { Artist, LargeWork, SmallWork, Overlap, Spacing, HeightHigh, HeightLow, Light, Offer }
