// Stand-in for what CreatePrimitive gives an object (mesh, renderer, collider) and for Application.onBeforeRender.
namespace UnityEngine
{
    public static partial class Engine
    {
        /// <summary>Primitives come with a mesh of unit bounds, a renderer and the collider Unity gives them.</summary>
        static partial void DecoratePrimitive(GameObject go, PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            mesh.bounds = new Bounds(Vector3.zero, type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
        }
    }

    public static partial class Application
    {
        /// <summary>Raised each frame after LateUpdate, where Unity renders.</summary>
        public static event Events.UnityAction onBeforeRender;
        static void BeforeRender() => onBeforeRender?.Invoke();
        static bool beforeRenderHooked = Hook();
        static bool Hook() { Engine.EndOfFrame += BeforeRender; Engine.Resetting += () => onBeforeRender = null; return true; }
    }
}
