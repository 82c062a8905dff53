/*
 * Derives NavMesh build settings and bounds for gallery visitors, sizing the agent from the
 * player's CharacterController when one exists and otherwise assuming a 2 m height.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

public static class GalleryNavigation
{
    public const float VisitorRadius = 0.75f;
    public const float VisitorHeight = 2f;
    public const float Clearance = .08f;

    public static float PlayerStandingHeight()
    {
        FirstPersonController player = Object.FindFirstObjectByType<FirstPersonController>();
        CharacterController controller = player != null ? player.GetComponent<CharacterController>() : null;
        if (controller == null) return VisitorHeight;
        // The capsule's full extent, never less than its diameter, times the world y scale.
        return Mathf.Max(controller.height, controller.radius * 2) * Mathf.Abs(controller.transform.lossyScale.y);
    }

    public static NavMeshBuildSettings Settings()
    {
        NavMeshBuildSettings settings = NavMesh.GetSettingsByIndex(0);
        // Radius scales with standing height: height 2 gives 0.75 × 1 + 0.08 = 0.83 m.
        settings.agentRadius = VisitorRadius * PlayerStandingHeight() / 2f + Clearance;
        settings.agentHeight = PlayerStandingHeight(); settings.agentClimb = .2f;
        settings.overrideVoxelSize = true; settings.voxelSize = .07f;
        return settings;
    }

    public static Bounds Bounds(ArtWorldLayout.Data layout)
    {
        // The box reaches 1 m past each side wall, 2 m past each end wall, and from 2 m below to 4
        // m above the gallery floor.
        return new Bounds(layout.gallery.center.V + Vector3.up,
            new Vector3(layout.gallery.width + 2, 6, layout.gallery.depth + 4));
    }
}
