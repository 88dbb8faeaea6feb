// Stand-in for the Unity engine (UnityEngine, .UI, .SceneManagement, .Events) and TextMeshPro. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class SerializeField : Attribute { }

    public class Object
    {
        // Copies a prefab; the copy is active, as an instance of a prefab asset is.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject();
            foreach (Component component in original.components) { copy.Add((Component)component.MemberwiseClone()); }
            return copy;
        }

        /// <summary>
        /// Removal is immediate and no OnDestroy is sent, whereas Unity destroys at the end of the
        /// frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj) { GameObject.All.Remove(obj as GameObject); }

        // There is one scene, never unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object { return FindObjects<T>().FirstOrDefault(); }

        // Components of active GameObjects only, as in Unity.
        internal static IEnumerable<T> FindObjects<T>() { return GameObject.All.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>(); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        public bool activeSelf { get; private set; } = true;

        public GameObject() { All.Add(this); }
        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component, new() { return (T)Add(new T()); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            // Awake and OnEnable run even on an inactive GameObject, where Unity waits until the
            // object becomes active.
            component.SendMessage("Awake");
            component.SendMessage("OnEnable");
            return component;
        }

        public void SendMessage(string methodName) { foreach (Component component in components.ToList()) { component.SendMessage(methodName); } }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component { }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine($"Warning: {message}"); }
        public static void LogError(object message) { Console.WriteLine($"Error: {message}"); }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>
        /// The pixel data are dropped; Unity copies them into the texture.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { }
        public void Apply() { }
    }

    public struct Rect { public Rect(float x, float y, float width, float height) { } }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private Action calls;
        public void AddListener(Action call) { calls += call; }
        public void RemoveAllListeners() { calls = null; }
        public void Invoke() { calls?.Invoke(); }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour { public Texture2D texture; public Rect uvRect; }
    public class Button : MonoBehaviour { public Events.UnityEvent onClick = new(); }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }
    public struct Scene { public string name; }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static void LoadScene(string sceneName) { sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single); }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour { public string text; }
}
