// Stand-in for the Unity engine (UnityEngine): a plain model of the loaded map's objects,
// with nothing drawn. The host's part builds the map and sets Time.deltaTime each frame.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// includeInactive is ignored and every component of every loaded object is returned; Unity
        /// skips inactive objects unless it is true.
        /// </summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new Il2CppArrayBase<T>(GameObject.Loaded.SelectMany(gameObject => gameObject.Components).OfType<T>());

        public static void Destroy(Object obj)
        {
            // Removes a GameObject from the loaded list at once and ignores anything else; Unity
            // destroys objects, components included, after the current frame's update.
            if (obj is GameObject gameObject) GameObject.Loaded.Remove(gameObject);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Loaded = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Loaded.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public override string name => gameObject.name;

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            new Il2CppArrayBase<T>(GameObject.Loaded.Where(child => child.transform.IsUnder(transform))
                .SelectMany(child => child.Components).OfType<T>());
    }

    public class Transform : Component
    {
        public Transform? parent { get; set; }
        public Transform root => parent == null ? this : parent.root;

        internal bool IsUnder(Transform ancestor) => this == ancestor || (parent != null && parent.IsUnder(ancestor));
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material? sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
    }

    public struct Color
    {
        public float r, g, b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Time
    {
        public static float deltaTime { get; set; }
    }
}
