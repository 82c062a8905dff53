/*
 * Hands out viewing spots in front of pinned cards for NavMesh agents and records one reservation
 * per agent. TryReserve first drops stale claims. It then tests up to fifteen candidates, three
 * ranks by five lateral slots, along the card's flattened up vector. A candidate survives only if
 * it snaps to NavMesh near floor height, lies in front of the card, is clear of other claims and
 * has a complete path. The lowest-scoring survivor is stored. Reserving again replaces the agent's
 * entry, while Release and Clear remove entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Arranges several visitors at a plinth as a loose crowd, while keeping every
/// path on the walkable NavMesh and every agent's own body clear of the others.
/// </summary>
public sealed class GalleryViewingSpots
{
    /// <summary>
    /// PersonalSpace is the extra gap kept between bodies. MaximumSnap is the search distance
    /// passed to SamplePosition.
    /// </summary>
    const float PersonalSpace = 0.15f;
    const float MaximumSnap = 0.35f;
    // Centre first, then alternating lateral offsets either side; three ranks deep.
    static readonly int[] LateralSlots = { 0, -1, 1, -2, 2 };
    readonly Dictionary<NavMeshAgent, Reservation> reservations = new Dictionary<NavMeshAgent, Reservation>();
    /// <summary>
    /// Keys are collected here and removed afterwards, because the dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    readonly List<NavMeshAgent> expired = new List<NavMeshAgent>();

    struct Reservation
    {
        public CardData artwork;
        public Vector3 position;
        public float radius;
    }

    public bool TryReserve(CardData card, NavMeshAgent agent, out Vector3 position, out NavMeshPath path)
    {
        position = default;
        path = null;

        if (card == null || !card.IsPinned() || agent == null || !agent.isActiveAndEnabled || !agent.isOnNavMesh)
        {
            return false;
        }
        var radius = agent.radius;
        // !(radius > 0) also rejects NaN, since every comparison with NaN is false.
        if (!(radius > 0) || float.IsInfinity(radius))
        {
            return false;
        }
        RemoveExpired();

        // The card's up vector, flattened to the ground plane, is its facing. A near-vertical
        // facing (sqrMagnitude < 0.01) is refused.
        var forward = card.transform.up;
        forward.y = 0;
        if (forward.sqrMagnitude < 0.01f)
        {
            return false;
        }
        forward.Normalize();
        var right = Vector3.Cross(Vector3.up, forward);
        var originPosition = card.transform.position;
        // The origin has its height dropped, so distances and the in-front test are horizontal
        // from the card.
        var origin = new Vector3(originPosition.x, 0, originPosition.z);
        // Spacing uses the widest radius among this agent and all current claims. At radius 0.3,
        // spacing is 0.75 and slot -2 sits 1.5 units to the left.
        var occupiedRadius = radius;
        foreach (var claimed in reservations.Values)
        {
            occupiedRadius = Mathf.Max(occupiedRadius, claimed.radius);
        }
        var spacing = occupiedRadius * 2f + PersonalSpace;
        var bestScore = float.PositiveInfinity;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };

        for (var rank = 1; rank <= 3; rank++)
        {
            foreach (var lateralSlot in LateralSlots)
            {
                // Ranks sit 1.4, 2.8 and 4.2 units in front of the card.
                var sample = origin + forward * (rank * 1.4f) + right * (lateralSlot * spacing);
                // Viewing points stay near floor level.
                if (!NavMesh.SamplePosition(sample, out var hit, MaximumSnap, filter)
                    || Mathf.Abs(hit.position.y) > 0.2f)
                {
                    continue;
                }
                // Spots must lie in front of the artwork and clear of other visitors.
                if (Vector3.Dot(hit.position - origin, forward) <= 0f || !HasRoom(agent, hit.position, radius))
                {
                    continue;
                }
                var calculated = new NavMeshPath();
                if (!agent.CalculatePath(hit.position, calculated) || calculated.status != NavMeshPathStatus.PathComplete)
                {
                    continue;
                }

                var corners = calculated.corners;
                var pathLength = 0f;
                for (var index = 1; index < corners.Length; index++)
                {
                    pathLength += Vector3.Distance(corners[index - 1], corners[index]);
                }
                // The score is walking distance plus 1.2 times the straight distance to the card.
                // For example, a path of 3 and a distance of 2 score 5.4.
                var score = pathLength + Vector3.Distance(hit.position, origin) * 1.2f;
                // Only a strict improvement replaces the best, so ties keep the earlier candidate:
                // a nearer rank, then the centre slot.
                if (score >= bestScore - 0.0001f)
                {
                    continue;
                }
                bestScore = score;
                position = hit.position;
                path = calculated;
            }
        }

        if (path == null)
        {
            return false;
        }
        // This overwrites any earlier claim by the same agent.
        reservations[agent] = new Reservation { artwork = card, position = position, radius = radius };
        return true;
    }

    /// <summary>
    /// The agent's own claim is skipped, so re-reserving never blocks itself.
    /// </summary>
    bool HasRoom(NavMeshAgent agent, Vector3 point, float radius)
    {
        foreach (var claimed in reservations)
        {
            if (claimed.Key == agent)
            {
                continue;
            }
            // Only the two bodies' horizontal clearance matters.
            var delta = claimed.Value.position - point;
            delta.y = 0;
            var minimum = radius + claimed.Value.radius + PersonalSpace;
            if (delta.sqrMagnitude < minimum * minimum)
            {
                return false;
            }
        }
        return true;
    }

    void RemoveExpired()
    {
        expired.Clear();
        foreach (var claimed in reservations)
        {
            // A claim expires when its agent is destroyed, disabled or off the mesh, or when its
            // card is destroyed or unpinned.
            if (claimed.Key == null || !claimed.Key.isActiveAndEnabled || !claimed.Key.isOnNavMesh
                || claimed.Value.artwork == null || !claimed.Value.artwork.IsPinned())
            {
                expired.Add(claimed.Key);
            }
        }
        for (var index = 0; index < expired.Count; index++)
        {
            reservations.Remove(expired[index]);
        }
        expired.Clear();
    }

    public void Release(NavMeshAgent agent)
    {
        // ReferenceEquals avoids Unity's overloaded null check, so the entry of a destroyed agent
        // can still be removed.
        if (!ReferenceEquals(agent, null))
        {
            reservations.Remove(agent);
        }
    }

    public void Clear()
    {
        reservations.Clear();
        expired.Clear();
    }
}
