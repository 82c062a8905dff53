/// <summary>
/// Two card presentation enums, mode and focus; their defaults are Live and None.
/// </summary>
public enum CardPresentationMode { Live, Reading, Capture, Director }
public enum CardPresentationFocus { None, CardBody, CardFront, CardBack, Screenshot, Metadata, Paper }
