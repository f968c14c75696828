/*
 * Stand-in for the Unity engine (UnityEngine), which is not part of this project: the members the
 * scripts use, with an engine loop in EngineLoop.cs that a host program drives frame by frame.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only a null check in this stub; Unity's conversion also gives false for an object that has
    /// been destroyed.
    /// </summary>
    public class Object
    {
        public string name;

        internal static readonly List<MonoBehaviour> liveComponents = new List<MonoBehaviour>();

        public static implicit operator bool(Object obj) => obj is not null;

        public static T FindObjectOfType<T>() where T : Object
        {
            lock (liveComponents)
            {
                return liveComponents.Find(c => c is T) as T;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { name = name };
            EngineLoop.Register(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => EngineLoop.StartCoroutine(routine);
    }

    public class TextAsset : Object
    {
        public string text;
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : System.Attribute
    {
        public string fileName;
        public string menuName;
        public int order;
    }

    public enum ScreenOrientation
    {
        Portrait,
        LandscapeLeft,
    }

    public enum ThreadPriority
    {
        Normal,
    }

    public static class Application
    {
        public static ThreadPriority backgroundLoadingPriority;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// A fixed step per frame here, unlike Unity, where it is the measured duration of the last
        /// frame.
        /// </summary>
        public static float deltaTime => EngineLoop.FrameSeconds;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1080;
        public static int height { get; private set; } = 1920;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message) => System.Console.Error.WriteLine(message);
    }
}
