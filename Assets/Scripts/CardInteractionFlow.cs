/*
 * Declares the card interaction vocabulary: eight flow states, eleven event kinds, placement
 * surfaces, and a scored placement candidate holding a Unity point, normal, position and rotation.
 * It also declares eight action intents and four intent sources, and none of these types holds
 * logic.
 */
using UnityEngine;

public enum CardInteractionState { Focused, Acquiring, Held, Inspecting, Pinning, PlacementPreview, Committing, Released }

public enum CardInteractionEventType
{
    FocusChanged,
    PickupStarted,
    PickupCompleted,
    PlacementPreviewChanged,
    InspectStarted,
    InspectFlipped,
    InspectFinished,
    PinStarted,
    Placed,
    Dropped,
    Returned
}

public enum CardPlacementSurface { None, Table, Wall }

/// <summary>
/// As a struct, a default instance has valid false, kind None, zero vectors and an all-zero
/// quaternion, not identity.
/// </summary>
public struct CardPlacementCandidate
{
    public bool valid;
    public CardPlacementSurface kind;
    public Vector3 point;
    public Vector3 normal;
    public Vector3 position;
    public Quaternion rotation;
    public float score;
}

public enum CardActionIntentType
{
    PrimaryDown,
    PrimaryUp,
    InspectToggle,
    InspectClose,
    InspectFlip,
    PinStart,
    PinCommit,
    PinCancel
}

public enum CardActionIntentSource
{
    Human,
    Director,
    Replay,
    System
}
