/// <summary>
/// Three artwork arrival kinds; Tumble, as member zero, is the default value.
/// </summary>
public enum ArtworkArrival { Tumble, Van, Float }
