/// <summary>
/// Enumerates four knife targets; None, as member zero, is the default value.
/// </summary>
public enum ArtKnifeTarget { None, Carton, Cloth, Artwork }
