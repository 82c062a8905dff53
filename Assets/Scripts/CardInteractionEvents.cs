/*
 * Carries card interaction notifications through a single static event: callers build a
 * CardInteractionEventData and pass it to CardInteractionEvents.Raise, which delivers it to each
 * subscriber in turn.
 */
using System;
using UnityEngine;

public struct CardInteractionEventData
{
    public CardInteractionEventType type;
    public string cardId;
    public string relatedCardId;
    public Vector3 position;
    public Vector3 targetPosition;
    public CardPlacementSurface surface;
    public float amount;
    public string detail;

    /// <summary>
    /// Every argument but type is optional, so a caller fills only the fields its event needs;
    /// unset vectors are zero and surface is None.
    /// </summary>
    public CardInteractionEventData(CardInteractionEventType type, string cardId = null,
        Vector3 position = default, Vector3 targetPosition = default,
        CardPlacementSurface surface = CardPlacementSurface.None,
        float amount = 0f, string detail = null, string relatedCardId = null)
    {
        this.type = type;
        this.cardId = cardId;
        this.relatedCardId = relatedCardId;
        this.position = position;
        this.targetPosition = targetPosition;
        this.surface = surface;
        this.amount = amount;
        this.detail = detail;
    }
}

public static class CardInteractionEvents
{
    public static event Action<CardInteractionEventData> Raised;

    public static void Raise(CardInteractionEventData data)
    {
        // Taking the invocation list up front means listeners added or removed during dispatch do
        // not change who receives this event.
        Delegate[] invocationList = Raised?.GetInvocationList();
        if (invocationList == null) return;

        // One listener's failure must not skip the other listeners.
        foreach (Delegate delegate_ in invocationList)
        {
            try
            {
                ((Action<CardInteractionEventData>)delegate_)(data);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
