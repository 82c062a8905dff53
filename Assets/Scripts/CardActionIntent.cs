/*
 * Carries one card action request: its type, who issued it (Human by default) and an optional
 * world point that defaults to zero.
 */
using UnityEngine;

public struct CardActionIntent
{
    public CardActionIntentType type;
    public CardActionIntentSource source;
    public Vector3 worldPoint;
    public CardActionIntent(CardActionIntentType type,
        CardActionIntentSource source = CardActionIntentSource.Human,
        Vector3 worldPoint = default)
    { this.type = type; this.source = source; this.worldPoint = worldPoint; }
}
