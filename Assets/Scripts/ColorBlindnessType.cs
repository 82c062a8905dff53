/// <summary>
/// Lists None plus seven color vision types; None is the default value.
/// </summary>
public enum ColorBlindnessType
{
    None,
    Protanopia,
    Deuteranopia,
    Tritanopia,
    Protanomaly,
    Deuteranomaly,
    Tritanomaly,
    Monochromacy
}
