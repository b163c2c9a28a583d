// Stand-in for the Unity engine: only the members that the plugin, the host and the other
// stand-ins use. Objects live in memory; there is no renderer and no scene content.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>The stand-in never unloads a scene's objects, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Destroys a game object with its components, or one component; each runs its OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            }
            else if (obj is Component component)
            {
                component.gameObject?.components.Remove(component);
                component.RunMessage("OnDestroy");
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component on this object and runs its Awake.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            component.RunMessage("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal void RunMessage(string message)
        {
            MethodInfo method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception thrown by a message and goes on.
                Console.WriteLine("[Error  :     Unity] " + e.InnerException);
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>
    /// A bundle file here is plain text: the bundle holds one font asset, named after the file,
    /// whose characters are the file's characters.
    /// </summary>
    public class AssetBundle : Object
    {
        private Object[] assets;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Console.WriteLine("[Error  :     Unity] Unable to open archive file: " + path);
                return null;
            }
            string assetName = Path.GetFileName(path);
            return new AssetBundle
            {
                name = assetName,
                assets = new Object[] { new TMPro.TMP_FontAsset(assetName, File.ReadAllText(path)) }
            };
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in assets) Destroy(asset);
            }
            assets = new Object[0];
            Destroy(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>A scene has no content here; loading one only tells the listeners.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }
    }
}
