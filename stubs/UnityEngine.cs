// Stand-in for the Unity engine, which can't be had here. Engine.Start stands for the frame loop starting
// a behaviour, and Addressables.Register for the game's content catalog.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only a null reference is false here, while Unity also treats a destroyed object as
        /// false.
        /// </summary>
        public static implicit operator bool(Object exists) => exists != null;

        internal static void Call(object target, string methodName)
        {
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name, gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// The child is only added to the new parent's list, not taken from an old one, while
        /// Unity's SetParent moves it.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            Call(instance, "Awake");
            return instance;
        }
    }

    public class AssetBundle : Object
    {
        // The placeholder bundle holds one asset path a line; each path loads one object, as in the engine.
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
            {
                bundle.assets[line.Trim()] = null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            return assets.TryGetValue(name, out Object asset)
                ? (assets[name] = asset ?? new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) }) as T
                : null;
        }
    }

    public static class Engine
    {
        public static void Start(MonoBehaviour behaviour) => Object.Call(behaviour, "Start");
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> registered = new Dictionary<object, Object>();

        public static void Register(object key, Object asset) => registered[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // An unregistered key gives a null result here with no error, while Addressables fails
            // the operation and reports an invalid key.
            return new AsyncOperationHandle<T> { result = registered.GetValueOrDefault(key) as T };
        }
    }

    public class AsyncOperationHandle<T>
    {
        internal T result;

        public T WaitForCompletion() => result;
    }
}
