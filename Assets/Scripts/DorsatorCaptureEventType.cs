/// <summary>
/// Two capture event kinds: a frame is requested, or a frame is saved.
/// </summary>
public enum DorsatorCaptureEventType { FrameRequested, FrameSaved }
