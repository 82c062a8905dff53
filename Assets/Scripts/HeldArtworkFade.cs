/*
 * Fades the card held through CardInteraction as it nears the eye camera. Each LateUpdate measures
 * the distance to the nearest point of the card and turns it into a smoothed opacity. While the
 * card is noticeably transparent, its mesh renderers are switched off and each submesh is redrawn
 * for the eye camera only, with a cached material copy whose colour alpha is scaled. The hidden
 * renderers are restored at the start of the next frame. Copies are destroyed whenever the held
 * object changes, and on disable or destroy. The high execution order runs this LateUpdate after
 * those of default-order scripts.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fades a carried card/record as the eye approaches. Its mesh renderers are hidden and their
/// meshes drawn with transparent copies of their materials whose alpha follows the distance.
/// </summary>
[DefaultExecutionOrder(5000)]
public sealed class HeldArtworkFade : MonoBehaviour
{
    /// <summary>
    /// Distance at which fading begins. Below it, opacity falls toward minimumOpacity.
    /// </summary>
    [SerializeField, Min(0.2f)] private float fadeStartsAt = 0.85f;
    [SerializeField, Range(0f, 1f)] private float minimumOpacity = 0.12f;

    readonly List<MeshRenderer> renderers = new();
    readonly List<Material> materials = new();
    /// <summary>
    /// Maps each source material to its fade copy, so copies are reused rather than created every
    /// frame.
    /// </summary>
    readonly Dictionary<Material, Material> fades = new();
    /// <summary>
    /// Maps each renderer that was switched off to its previous forceRenderingOff value, so it can
    /// be put back.
    /// </summary>
    readonly Dictionary<MeshRenderer, bool> hidden = new();
    static readonly string[] TextColors = { "_Color", "_FaceColor", "_OutlineColor", "_UnderlayColor" };
    static readonly string[] SurfaceColors = { "_Color" };
    CardInteraction interaction;
    Camera eye;
    GameObject held;
    Renderer board;
    Shader surfaceShader;
    float opacity = 1f;

    void Awake()
    {
        interaction = GetComponent<CardInteraction>();
        eye = GetComponentInChildren<Camera>();
        surfaceShader = Resources.Load<Shader>("Shaders/HeldArtworkFade");
    }

    void LateUpdate()
    {
        GameObject current = interaction != null ? interaction.HeldCard : null;
        // Switching items restores the old item's renderers and destroys its material copies
        // before the new item is tracked.
        if (current != held)
        {
            Restore();
            held = current;
            board = held != null ? held.GetComponent<Renderer>() : null;
            opacity = 1f;
        }
        if (held == null)
        {
            if (fades.Count > 0)
            {
                Restore();
            }
            return;
        }
        if (eye == null || surfaceShader == null)
        {
            return;
        }

        Vector3 focus = held.transform.position;
        if (board != null)
        {
            // Uses the point of the card's local bounds closest to the eye, so a large card fades
            // when its edge comes close, not only its centre.
            focus = board.transform.TransformPoint(board.localBounds.ClosestPoint(
                board.transform.InverseTransformPoint(eye.transform.position)));
        }
        float distance = Vector3.Distance(eye.transform.position, focus);
        float near = eye.nearClipPlane + 0.06f;
        // Example: with a 0.01 near clip, near is 0.07. At fadeStartsAt 0.85 and a distance of
        // 0.46, t is 0.5, the smoothstep is 0.5, and the target is 0.12 + 0.88 × 0.5 = 0.56.
        float t = Mathf.InverseLerp(near, Mathf.Max(near + 0.1f, fadeStartsAt), distance);
        float target = Mathf.Lerp(minimumOpacity, 1f, Mathf.SmoothStep(0f, 1f, t));
        // Fades quickly toward the eye and recovers more slowly when moved away.
        float speed = target < opacity ? 28f : 14f;
        // Exponential smoothing that does not depend on frame rate. At 60 fps with speed 28, about
        // 37% of the gap closes each frame.
        opacity = Mathf.Lerp(opacity, target, 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime));

        // Undo last frame's hiding before drawing again.
        RestoreRenderers();
        // Near full opacity, the original renderers are left drawing normally.
        if (opacity >= 0.995f)
        {
            return;
        }

        // Includes inactive children, which the checks below then skip.
        held.GetComponentsInChildren(true, renderers);
        foreach (MeshRenderer part in renderers)
        {
            if (part == null || !part.enabled || !part.gameObject.activeInHierarchy ||
                part.forceRenderingOff)
            {
                continue;
            }
            MeshFilter filter = part.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            part.GetSharedMaterials(materials);
            if (materials.Count == 0)
            {
                continue;
            }
            // Hide the renderer and draw each submesh with its fading material instead.
            hidden.Add(part, part.forceRenderingOff);
            part.forceRenderingOff = true;
            for (int i = 0; i < filter.sharedMesh.subMeshCount; i++)
            {
                // Submeshes beyond the material count reuse the last material, the same way a
                // renderer with too few materials would.
                Material source = materials[Mathf.Min(i, materials.Count - 1)];
                if (source == null)
                {
                    continue;
                }
                Material fade = FadeMaterial(source);
                // Drawn for the eye camera only, without casting shadows, so other cameras and
                // shadows are not doubled.
                Graphics.DrawMesh(filter.sharedMesh, part.localToWorldMatrix, fade, part.gameObject.layer,
                    eye, i, null, UnityEngine.Rendering.ShadowCastingMode.Off, part.receiveShadows);
            }
        }
    }

    Material FadeMaterial(Material source)
    {
        // Text materials keep their own shader and have all their colour channels faded. Other
        // materials switch to the fade shader and only _Color is faded.
        bool text = source.HasProperty("_FaceColor") || source.shader.name == "Dorsator/World Text";
        if (!fades.TryGetValue(source, out Material fade) || fade == null)
        {
            fade = new Material(text ? source.shader : surfaceShader)
            {
                name = "Held artwork proximity fade", hideFlags = HideFlags.HideAndDontSave
            };
            fades[source] = fade;
        }
        // Properties are copied again every frame, so changes to the source material show through
        // before the alpha is scaled.
        fade.CopyPropertiesFromMaterial(source);
        // 3000 is the transparent queue, so the copy draws after opaque geometry.
        fade.renderQueue = 3000;
        foreach (string property in text ? TextColors : SurfaceColors)
        {
            if (fade.HasProperty(property))
            {
                Color colour = fade.GetColor(property);
                colour.a *= opacity;
                fade.SetColor(property, colour);
            }
        }
        return fade;
    }

    void RestoreRenderers()
    {
        foreach (KeyValuePair<MeshRenderer, bool> pair in hidden)
        {
            if (pair.Key != null)
            {
                pair.Key.forceRenderingOff = pair.Value;
            }
        }
        hidden.Clear();
    }

    /// <summary>
    /// Puts the renderers back and destroys every material copy. It runs on item change, when
    /// nothing is held, and on disable or destroy.
    /// </summary>
    void Restore()
    {
        RestoreRenderers();
        foreach (Material fade in fades.Values)
        {
            if (fade != null)
            {
                Destroy(fade);
            }
        }
        fades.Clear();
        renderers.Clear();
        held = null;
        board = null;
    }

    void OnDisable()
    {
        Restore();
    }

    void OnDestroy()
    {
        Restore();
    }
}
