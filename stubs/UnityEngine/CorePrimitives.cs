// Stand-in for the Unity engine: GameObject.CreatePrimitive (shared primitive mesh, MeshRenderer with the default
// material, and the collider the engine gives each primitive).
namespace UnityEngine.StandIn
{
    internal static class CorePrimitives
    {
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultMaterial;
            return go;
        }
    }
}
