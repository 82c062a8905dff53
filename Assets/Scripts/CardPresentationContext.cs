/*
 * Holds one process-wide presentation state: mode, focus, capture focus distance and a
 * clean-capture flag, with listeners notified through Changed. Set and SetCleanCapture raise
 * Changed only when a value really changes. Changing the capture distance raises nothing, and
 * Reset restores the defaults, raising Changed up to twice.
 */
using System;
using UnityEngine;

/// <summary>
/// Process-local read/capture presentation state. Keeping it together lets any
/// card action enter a proper document reader without duplicating visual rules.
/// </summary>
public static class CardPresentationContext
{
    public static CardPresentationMode Mode { get; private set; } = CardPresentationMode.Live;
    public static CardPresentationFocus Focus { get; private set; } = CardPresentationFocus.None;
    public static float CaptureFocusDistance { get; private set; } = 12f;
    /// <summary>
    /// Capture and Director count as cinematic, and every cinematic mode also counts as reading.
    /// </summary>
    public static bool IsCinematic => Mode == CardPresentationMode.Capture ||
                                      Mode == CardPresentationMode.Director;
    public static bool IsReading => Mode == CardPresentationMode.Reading || IsCinematic;
    public static bool IsCleanCapture { get; private set; }
    public static event System.Action Changed;

    public static void Set(
        CardPresentationMode mode,
        CardPresentationFocus focus)
    {
        if (Mode == mode && Focus == focus)
        {
            return;
        }

        Mode = mode;
        Focus = focus;
        Changed?.Invoke();
    }

    public static void SetCaptureFocusDistance(float distance)
    {
        // Distances below 0.25 are raised to 0.25, so zero or negative input never reaches capture
        // focus.
        CaptureFocusDistance = Mathf.Max(0.25f, distance);
    }

    public static void SetCleanCapture(bool active)
    {
        if (IsCleanCapture == active)
        {
            return;
        }

        IsCleanCapture = active;
        Changed?.Invoke();
    }

    /// <summary>
    /// The distance is reset first and silently, so listeners that run on the following Changed
    /// events already see the default distance.
    /// </summary>
    public static void Reset()
    {
        CaptureFocusDistance = 12f;
        SetCleanCapture(false);
        Set(CardPresentationMode.Live, CardPresentationFocus.None);
    }
}
