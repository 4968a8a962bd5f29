// Stand-in for the engine (UnityEngine): a plain stand-in with what the plugin calls and what the
// game's part needs to build a body. As in the engine, AddComponent and CreateInstance call the new
// object's Awake. AssetBundle reads the placeholder bundle, a zip archive of empty files.
using System.IO.Compression;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        internal static T Awoken<T>(T created) where T : Object
        {
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(created, BindingFlags.DoNotWrapExceptions, null, null, null);
            return created;
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return Awoken(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored and nothing here is ever inactive, whereas Unity skips
        /// inactive children when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        /// <summary>
        /// Unlike Unity, this only appends to the parent's list: the child records no parent and
        /// stays in any former parent's list.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => Awoken(new T());
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shadersByName = new();

        public static Shader Find(string name)
        {
            // Any name gives a shader here, where Unity returns null for one it cannot find.
            if (!shadersByName.TryGetValue(name, out var shader))
                shadersByName[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class AssetBundle : Object
    {
        HashSet<string> paths;
        readonly Dictionary<string, Object> loaded = new();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            return new AssetBundle { paths = archive.Entries.Select(entry => entry.FullName).ToHashSet() };
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            string path = name.Replace('\\', '/');
            if (!paths.Contains(path))
                return null;
            if (!loaded.TryGetValue(path, out var asset))
                loaded[path] = asset = new T { name = Path.GetFileNameWithoutExtension(path) };
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
    }
}
