using System;

/// <summary>The state carried by one camera frame event.</summary>
public struct DorsatorCaptureEventData
{
    public DorsatorCaptureEventType type;
    public string cameraId;
    public UnityEngine.Vector3 position;
    public UnityEngine.Quaternion rotation;
    public float fieldOfView;
    public float focusDistance;
    public string detail;

    /// <summary>A frame event, fully described by the camera that owns it.</summary>
    public DorsatorCaptureEventData(DorsatorCaptureEventType type, string cameraId,
        UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, float fieldOfView,
        float focusDistance, string detail)
    {
        this.type = type;
        this.cameraId = cameraId;
        this.position = position;
        this.rotation = rotation;
        this.fieldOfView = fieldOfView;
        this.focusDistance = focusDistance;
        this.detail = detail;
    }
}

public static class DorsatorCaptureEvents
{
    public static event Action<DorsatorCaptureEventData> Raised;

    public static void Raise(DorsatorCaptureEventData data)
    {
        // With no subscribers raising is a no-op.
        if (Raised == null) return;

        // A snapshot of handlers is taken so each runs inside its own try and one that throws
        // cannot stop the rest.
        var invocations = Raised.GetInvocationList();
        foreach (Action<DorsatorCaptureEventData> raised in invocations)
        {
            try
            {
                raised(data);
            }
            catch (Exception exception)
            {
                // A broken observer must not turn a screenshot into a cascade of errors. Report
                // it the way a script's own failures are reported, and carry on.
                UnityEngine.Debug.LogException(exception);
            }
        }
    }
}
