/*
 * Decides where a dragged or pinned card may rest and draws a preview of it. CardPlacementGeometry
 * is stateless: it sorts hit normals into table, wall or neither, keeps the closest acceptable hit
 * in a candidate passed by reference, and turns a surface point into a card position, a rotation
 * and a closed outline. CardPlacementPreview owns one ghost copy of a card and one LineRenderer
 * outline. Pin mode shows the ghost at a given pose and blocks the magnetic preview. The magnetic
 * preview places the ghost and outline on a candidate, and Tick then animates a short
 * settle-and-pulse effect. Dispose or EndPinMode destroys the ghost and its material copies.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Pure World-space placement rules shared by Pin mode and the drag magnet.</summary>
public static class CardPlacementGeometry
{
    /// <summary>
    /// Thresholds apply to the normalized normal's y. Example: (0,1,0) is a table; (1,0.3,0)
    /// normalizes to y of about 0.29, a wall; (1,1,0) gives about 0.71, between the bands, so
    /// neither. Downward-facing normals are also rejected.
    /// </summary>
    public static CardPlacementSurface ClassifySurface(Vector3 normal)
    {
        if (normal.sqrMagnitude < 0.0001f)
        {
            return CardPlacementSurface.None;
        }

        normal.Normalize();
        if (normal.y >= 0.72f)
        {
            return CardPlacementSurface.Table;
        }
        if (Mathf.Abs(normal.y) <= 0.45f)
        {
            return CardPlacementSurface.Wall;
        }
        return CardPlacementSurface.None;
    }

    /// <summary>
    /// A looser wall test than ClassifySurface: any normal with absolute y below 0.5 counts.
    /// </summary>
    public static bool IsPinWall(Vector3 normal)
    {
        return normal.sqrMagnitude > 0.0001f && Mathf.Abs(normal.normalized.y) < 0.5f;
    }

    /// <summary>
    /// The best score starts at float.MaxValue so the first acceptable hit always replaces it.
    /// </summary>
    public static CardPlacementCandidate EmptyCandidate()
    {
        return new CardPlacementCandidate { score = float.MaxValue };
    }

    /// <summary>
    /// Keeps a hit only if its surface is a table or a wall, it lies within 1.35 times snapRange of
    /// the card, and it scores lower than the current best. Aimed hits get a 0.18 bonus. Example:
    /// with snapRange 1, hits up to 1.35 away qualify, and an aimed hit 0.5 away scores 0.32,
    /// beating an unaimed hit 0.4 away. Returns true when best was replaced.
    /// </summary>
    public static bool TryConsiderCandidate(
        Vector3 hitPoint,
        Vector3 hitNormal,
        Vector3 cardPosition,
        float snapRange,
        bool aimed,
        ref CardPlacementCandidate best)
    {
        CardPlacementSurface kind = ClassifySurface(hitNormal);
        if (kind == CardPlacementSurface.None)
        {
            return false;
        }

        float distance = Vector3.Distance(cardPosition, hitPoint);
        if (distance > snapRange * 1.35f)
        {
            return false;
        }

        float score = distance - (aimed ? 0.18f : 0f);
        if (score >= best.score)
        {
            return false;
        }

        best.valid = true;
        best.kind = kind;
        best.point = hitPoint;
        best.normal = hitNormal.normalized;
        best.score = score;
        return true;
    }

    public static Vector3 SurfacePosition(Vector3 point, Vector3 normal, float surfaceOffset)
    {
        return point + normal.normalized * surfaceOffset;
    }

    /// <summary>
    /// A zero normal falls back to Vector3.back. When the normal is within about 18 degrees of
    /// vertical, world up is too close to it to act as the up hint, so the camera's up is used
    /// instead. The trailing Euler rotation is applied in the card's own frame after it has been
    /// turned to face against the normal.
    /// </summary>
    public static Quaternion WallRotation(Vector3 normal, Vector3 cameraUp)
    {
        Vector3 n = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.back;
        Vector3 up = Vector3.up;
        if (Mathf.Abs(Vector3.Dot(n, up)) > 0.95f && cameraUp.sqrMagnitude > 0.0001f)
        {
            up = cameraUp.normalized;
        }
        return Quaternion.LookRotation(-n, up) * Quaternion.Euler(90f, 180f, 0f);
    }

    /// <summary>
    /// Lays the card flat on the surface with its forward axis pointing toward the camera,
    /// projected onto the surface plane. If the camera is directly above the point, the reversed
    /// camera forward is used instead, and then world forward as a last fallback.
    /// </summary>
    public static Quaternion TableRotation(
        Vector3 point,
        Vector3 normal,
        Vector3 cameraPosition,
        Vector3 cameraForward)
    {
        Vector3 up = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
        Vector3 forward = Vector3.ProjectOnPlane(cameraPosition - point, up);
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = Vector3.ProjectOnPlane(-cameraForward, up);
        }
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = Vector3.forward;
        }
        return Quaternion.LookRotation(forward.normalized, up);
    }

    /// <summary>
    /// Writes the four corners of the card rectangle, lifted off the surface, plus the first corner
    /// again, so a five-point line draws a closed loop. Throws if the buffer holds fewer than five
    /// points.
    /// </summary>
    public static void FillOutline(
        Vector3 position,
        Quaternion rotation,
        Vector3 normal,
        float halfWidth,
        float halfHeight,
        float surfaceLift,
        Vector3[] destination)
    {
        if (destination == null || destination.Length < 5)
        {
            throw new System.ArgumentException("Card placement outline requires a five-point buffer.", nameof(destination));
        }

        Vector3 right = rotation * Vector3.right * halfWidth;
        Vector3 forward = rotation * Vector3.forward * halfHeight;
        Vector3 center = position + normal.normalized * surfaceLift;
        destination[0] = center - right - forward;
        destination[1] = center + right - forward;
        destination[2] = center + right + forward;
        destination[3] = center - right + forward;
        destination[4] = destination[0];
    }
}

/// <summary>Owns Pin and Magnet drag targeting/preview visuals.</summary>
public sealed class CardPlacementPreview
{
    public const string OwnedOutlineMaterialName = "Dorsator Card Placement Outline";
    private const string OwnedGhostMaterialName = "Dorsator Card Placement Ghost";
    private const float ArrivalDuration = 0.24f;
    private const float PulseDuration = 0.5f;

    private readonly Transform outlineParent;
    /// <summary>
    /// outlinePoints is the buffer sent to the LineRenderer; outlineBasePoints keeps the unlifted
    /// corners so Tick can re-add the current lift each frame without the lift building up.
    /// </summary>
    private readonly Vector3[] outlinePoints = new Vector3[5];
    private readonly Vector3[] outlineBasePoints = new Vector3[5];
    private readonly System.Collections.Generic.List<Material> ghostMaterials = new System.Collections.Generic.List<Material>();

    private GameObject sharedGhost;
    private LineRenderer magneticOutline;
    private Material outlineMaterial;
    private bool pinModeActive;

    private bool magneticActive;
    private CardPlacementSurface magneticKind;
    private Vector3 magneticBasePosition;
    private Quaternion magneticBaseRotation;
    private Vector3 magneticBaseScale = Vector3.one;
    private Vector3 magneticNormal = Vector3.up;
    private Color magneticColor = Color.white;
    /// <summary>
    /// A value of 1 means the arrival and pulse animations are finished; ShowMagnetic sets both to
    /// 0 to restart them.
    /// </summary>
    private float arrivalT = 1f;
    private float pulseT = 1f;

    public CardPlacementPreview(Transform outlineParent)
    {
        this.outlineParent = outlineParent;
    }

    public GameObject SharedGhost => sharedGhost;
    public LineRenderer OutlineRenderer => magneticOutline;
    public Material OutlineMaterial => outlineMaterial;

    public void BeginPinMode()
    {
        pinModeActive = true;
        ResetMagneticState();
        HideOutline();
    }

    public void EndPinMode()
    {
        pinModeActive = false;
        ResetMagneticState();
        HideOutline();
        DestroyGhost();
    }

    /// <summary>
    /// Always enters pin mode first, which clears any magnetic preview. The ghost is hidden rather
    /// than destroyed when not visible, so later calls reuse it.
    /// </summary>
    public void ShowPin(GameObject source, Vector3 position, Quaternion rotation, bool visible)
    {
        BeginPinMode();
        if (!visible)
        {
            if (sharedGhost != null)
            {
                sharedGhost.SetActive(false);
            }
            return;
        }

        EnsureGhost(source);
        if (sharedGhost == null)
        {
            return;
        }
        sharedGhost.SetActive(true);
        sharedGhost.transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Only animates an active, visible magnetic ghost. Arrival eases in over 0.24 seconds: at the
    /// start the ghost sits 0.035 above the surface at 0.965 scale, and it ends flush at full
    /// scale. The pulse is a half sine over 0.5 seconds that peaks at 0.25 seconds, adding 0.006
    /// lift, 1.2 percent scale and 28 percent outline width. Both timers stop at 1, so the pose
    /// stays still after half a second.
    /// </summary>
    public void Tick(float deltaTime)
    {
        if (!magneticActive || sharedGhost == null || !sharedGhost.activeSelf)
        {
            return;
        }

        float dt = Mathf.Max(0f, deltaTime);
        arrivalT = Mathf.Min(1f, arrivalT + dt);
        pulseT = Mathf.Min(1f, pulseT + dt);
        float arrival = Mathf.SmoothStep(0f, 1f, arrivalT / Mathf.Max(0.001f, ArrivalDuration));
        float pulse = Mathf.Sin(Mathf.Clamp01(pulseT / Mathf.Max(0.001f, PulseDuration)) * Mathf.PI);
        float surfaceLift = Mathf.Lerp(0.035f, 0f, arrival) + pulse * 0.006f;
        float scale = Mathf.Lerp(0.965f, 1f, arrival) + pulse * 0.012f;
        sharedGhost.transform.SetPositionAndRotation(
            magneticBasePosition + magneticNormal * surfaceLift,
            magneticBaseRotation);
        sharedGhost.transform.localScale = magneticBaseScale * scale;

        if (magneticOutline != null)
        {
            Vector3 lift = magneticNormal * surfaceLift;
            for (int i = 0; i < outlinePoints.Length; i++)
            {
                outlinePoints[i] = outlineBasePoints[i] + lift;
            }
            magneticOutline.SetPositions(outlinePoints);
            float width = 0.018f * (1f + pulse * 0.28f);
            magneticOutline.startWidth = width;
            magneticOutline.endWidth = width;
            Color c = magneticColor;
            // Alpha starts at 0.62 and blends toward the surface colour's own alpha as the ghost
            // arrives, with a small boost at the pulse peak.
            c.a = Mathf.Lerp(0.62f, magneticColor.a, arrival) + pulse * 0.06f;
            magneticOutline.startColor = c;
            magneticOutline.endColor = c;
        }
    }

    public void ShowMagnetic(
        GameObject source,
        Renderer sourceRenderer,
        Vector3 originalScale,
        CardPlacementCandidate placement)
    {
        // Pin mode takes over the shared ghost, so magnetic previews are ignored until EndPinMode.
        if (pinModeActive)
        {
            return;
        }

        // The animation restarts only for a new surface kind or a move of more than about 0.35
        // units (the square root of 0.12), so small slides along the same surface do not keep
        // replaying it.
        bool targetChanged = !magneticActive ||
                             magneticKind != placement.kind ||
                             (magneticBasePosition - placement.position).sqrMagnitude > 0.12f;
        EnsureGhost(source);
        if (sharedGhost == null)
        {
            return;
        }

        sharedGhost.SetActive(true);
        magneticActive = true;
        magneticKind = placement.kind;
        magneticBasePosition = placement.position;
        magneticBaseRotation = placement.rotation;
        magneticBaseScale = originalScale;
        magneticNormal = placement.normal.sqrMagnitude > 0.001f ? placement.normal.normalized : Vector3.up;
        if (targetChanged)
        {
            arrivalT = 0f;
            pulseT = 0f;
        }

        EnsureOutline();
        if (magneticOutline == null)
        {
            return;
        }

        magneticOutline.enabled = true;
        Color color = placement.kind == CardPlacementSurface.Wall
            ? new Color(1f, 0.33f, 0.47f, 0.95f)
            : new Color(1f, 0.72f, 0.24f, 0.95f);
        magneticColor = color;
        magneticOutline.startColor = color;
        magneticOutline.endColor = color;

        // Without a renderer, a default card-sized box is used. Each half-size is padded by 6
        // percent and held to a minimum, so the outline stays visible around very small cards.
        Bounds localBounds = sourceRenderer != null
            ? sourceRenderer.localBounds
            : new Bounds(Vector3.zero, new Vector3(1f, 0.05f, 1.4f));
        float halfWidth = Mathf.Max(0.08f, localBounds.extents.x * Mathf.Abs(originalScale.x) * 1.06f);
        float halfHeight = Mathf.Max(0.11f, localBounds.extents.z * Mathf.Abs(originalScale.z) * 1.06f);
        CardPlacementGeometry.FillOutline(
            placement.position,
            placement.rotation,
            placement.normal,
            halfWidth,
            halfHeight,
            0.008f,
            outlinePoints);
        for (int i = 0; i < outlinePoints.Length; i++)
        {
            outlineBasePoints[i] = outlinePoints[i];
        }
        magneticOutline.SetPositions(outlinePoints);
    }

    /// <summary>
    /// In pin mode the ghost belongs to the pin preview, so only the magnetic state and the outline
    /// are cleared.
    /// </summary>
    public void HideMagnetic(bool destroyGhost)
    {
        ResetMagneticState();
        HideOutline();
        if (pinModeActive)
        {
            return;
        }
        if (destroyGhost)
        {
            DestroyGhost();
        }
        else if (sharedGhost != null)
        {
            sharedGhost.SetActive(false);
        }
    }

    /// <summary>
    /// Hides everything without destroying anything, so the ghost and outline can be shown again
    /// without being rebuilt.
    /// </summary>
    public void Suspend()
    {
        ResetMagneticState();
        HideOutline();
        if (sharedGhost != null)
        {
            sharedGhost.SetActive(false);
        }
    }

    /// <summary>
    /// True for the ghost and any of its children, so callers can tell the preview apart from real
    /// cards.
    /// </summary>
    public bool Contains(Transform candidate)
    {
        return candidate != null && sharedGhost != null && candidate.IsChildOf(sharedGhost.transform);
    }

    public void Dispose()
    {
        pinModeActive = false;
        DestroyGhost();
        if (magneticOutline != null)
        {
            // The material is detached before the outline object is destroyed, and the material is
            // destroyed on its own because the preview created it.
            magneticOutline.sharedMaterial = null;
            DestroyObject(magneticOutline.gameObject);
            magneticOutline = null;
        }
        if (outlineMaterial != null)
        {
            DestroyObject(outlineMaterial);
            outlineMaterial = null;
        }
    }

    /// <summary>
    /// Builds the ghost once from the first source given; later calls with other sources reuse that
    /// copy. The copy gets no scripts, rigidbodies, colliders or canvases, ignores raycasts where
    /// that layer exists, casts no shadows, and gets per-renderer material copies at 0.35 alpha for
    /// both built-in and URP-style colour properties.
    /// </summary>
    private void EnsureGhost(GameObject source)
    {
        if (sharedGhost != null || source == null)
        {
            return;
        }

        sharedGhost = Object.Instantiate(source);
        sharedGhost.name = source.name + "_Ghost";
        sharedGhost.tag = "Untagged";
        foreach (MonoBehaviour behaviour in sharedGhost.GetComponentsInChildren<MonoBehaviour>())
        {
            behaviour.enabled = false;
        }
        foreach (Rigidbody body in sharedGhost.GetComponentsInChildren<Rigidbody>())
        {
            DestroyObject(body);
        }
        foreach (Collider collider in sharedGhost.GetComponentsInChildren<Collider>())
        {
            collider.enabled = false;
        }
        foreach (Canvas canvas in sharedGhost.GetComponentsInChildren<Canvas>())
        {
            canvas.enabled = false;
        }
        int ignoreRaycast = LayerMask.NameToLayer("Ignore Raycast");
        if (ignoreRaycast >= 0)
        {
            SetLayerRecursively(sharedGhost, ignoreRaycast);
        }
        foreach (Renderer renderer in sharedGhost.GetComponentsInChildren<Renderer>())
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Material sourceMaterial = renderer.sharedMaterial;
            if (sourceMaterial == null)
            {
                continue;
            }
            Material ghostMaterial = new Material(sourceMaterial)
            {
                name = OwnedGhostMaterialName,
                hideFlags = HideFlags.DontSave
            };
            // Each material copy is recorded so DestroyGhost can free it; the source card's shared
            // materials are never changed.
            renderer.sharedMaterial = ghostMaterial;
            ghostMaterials.Add(ghostMaterial);
            if (ghostMaterial.HasProperty("_Color"))
            {
                Color c = ghostMaterial.color;
                ghostMaterial.color = new Color(c.r, c.g, c.b, 0.35f);
            }
            if (ghostMaterial.HasProperty("_BaseColor"))
            {
                Color c = ghostMaterial.GetColor("_BaseColor");
                ghostMaterial.SetColor("_BaseColor", new Color(c.r, c.g, c.b, 0.35f));
            }
        }
    }

    private void EnsureOutline()
    {
        if (magneticOutline != null)
        {
            return;
        }

        GameObject outline = new GameObject("MagneticSnapOutline");
        if (outlineParent != null)
        {
            outline.transform.SetParent(outlineParent, false);
        }
        magneticOutline = outline.AddComponent<LineRenderer>();
        magneticOutline.useWorldSpace = true;
        magneticOutline.positionCount = 5;
        magneticOutline.startWidth = 0.018f;
        magneticOutline.endWidth = 0.018f;
        magneticOutline.numCornerVertices = 3;
        magneticOutline.numCapVertices = 3;
        magneticOutline.shadowCastingMode = ShadowCastingMode.Off;
        magneticOutline.receiveShadows = false;
        // Tries each shader in turn. If none is found, the line renderer is kept without an owned
        // material, and Dispose then has no material to destroy.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            shader = Shader.Find("Unlit/Color");
        }
        if (shader == null)
        {
            shader = Shader.Find("Hidden/InternalErrorShader");
        }
        if (shader == null)
        {
            return;
        }
        outlineMaterial = new Material(shader)
        {
            name = OwnedOutlineMaterialName,
            hideFlags = HideFlags.DontSave
        };
        magneticOutline.sharedMaterial = outlineMaterial;
    }

    private void HideOutline()
    {
        if (magneticOutline != null)
        {
            magneticOutline.enabled = false;
        }
    }

    private void ResetMagneticState()
    {
        magneticActive = false;
        arrivalT = 1f;
        pulseT = 1f;
    }

    private void DestroyGhost()
    {
        if (sharedGhost != null)
        {
            DestroyObject(sharedGhost);
            sharedGhost = null;
        }
        foreach (Material material in ghostMaterials)
        {
            DestroyObject(material);
        }
        ghostMaterials.Clear();
    }

    private static void SetLayerRecursively(GameObject root, int layer)
    {
        root.layer = layer;
        foreach (Transform child in root.transform)
        {
            SetLayerRecursively(child.gameObject, layer);
        }
    }

    /// <summary>
    /// Object.Destroy only works in play mode, so DestroyImmediate is used outside play, for
    /// example when the preview is torn down in the editor.
    /// </summary>
    private static void DestroyObject(Object value)
    {
        if (value == null)
        {
            return;
        }
        if (Application.isPlaying)
        {
            Object.Destroy(value);
        }
        else
        {
            Object.DestroyImmediate(value);
        }
    }
}
