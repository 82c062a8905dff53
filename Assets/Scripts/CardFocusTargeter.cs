using System;
using UnityEngine;

/// <summary>
/// Works out which card the player is aiming at: a ray from the centre of the camera, within
/// reach. The focused card is the card's root object (the one carrying CardData).
/// </summary>
public sealed class CardFocusTargeter
{
    private readonly Camera camera;
    private readonly float range;
    private bool active;

    public GameObject FocusedCard { get; private set; }

    /// <summary>
    /// Raised with the new card (or null) whenever the focus changes.
    /// </summary>
    public event Action<GameObject> FocusChanged;

    public CardFocusTargeter(Camera camera, float range)
    {
        this.camera = camera;
        this.range = range;
    }

    /// <summary>
    /// An inactive targeter focuses nothing; turning it off clears the focus at once.
    /// </summary>
    public void SetActive(bool value)
    {
        active = value;
        if (!active) SetFocus(null);
    }

    /// <summary>
    /// Aims once. Blocked input or a free cursor (a menu owns the mouse) clears the focus.
    /// </summary>
    public void Tick(bool inputBlocked, bool cursorLocked)
    {
        if (!active || inputBlocked || !cursorLocked || camera == null)
        {
            SetFocus(null);
            return;
        }
        SetFocus(Aim());
    }

    private GameObject Aim()
    {
        Transform eye = camera.transform;
        Transform self = eye.root;
        RaycastHit nearest = default;
        float nearestDistance = float.MaxValue;
        // The nearest thing on the ray decides: a card behind a wall is not in reach. The
        // player's own colliders (the camera sits inside them) never count.
        foreach (RaycastHit hit in Physics.RaycastAll(eye.position, eye.forward, range,
                     Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(self)) continue;
            if (hit.distance >= nearestDistance) continue;
            nearest = hit;
            nearestDistance = hit.distance;
        }
        if (nearestDistance == float.MaxValue) return null;
        CardData card = nearest.collider.GetComponentInParent<CardData>();
        return card != null ? card.gameObject : null;
    }

    private void SetFocus(GameObject next)
    {
        if (FocusedCard == next) return;
        FocusedCard = next;
        FocusChanged?.Invoke(next);
    }
}
