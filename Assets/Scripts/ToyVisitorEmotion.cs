/// <summary>
/// Four visitor emotions; Neutral, as member zero, is the default value.
/// </summary>
public enum ToyVisitorEmotion { Neutral, Curious, Pleased, Displeased }
