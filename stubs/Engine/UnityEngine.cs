// Stand-in for the Unity engine: objects and components, the frame loop and quit, real time,
// scenes and the keyboard of the input system. The host (example/, tests/) drives it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { gameObject = this, name = name };
            Application.Live.Add(component);
            Application.Send(component, "Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class ScriptableObject : Object { }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>The engine's loop, as the host runs it: one frame at a time, then quit.</summary>
    public static class Application
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal static void Send(MonoBehaviour target, string message)
            => target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

        /// <summary>Calls Update on every live behaviour; keys pressed for this frame are released after it.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour b in Live.ToArray()) Send(b, "Update");
            Keyboard.current.ReleaseAll();
        }

        /// <summary>OnApplicationQuit on every live behaviour, then OnDestroy; none stays live.</summary>
        public static void Quit()
        {
            MonoBehaviour[] all = Live.ToArray();
            foreach (MonoBehaviour b in all) Send(b, "OnApplicationQuit");
            foreach (MonoBehaviour b in all) Send(b, "OnDestroy");
            Live.Clear();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { name = "Boot" };

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static void LoadScene(string sceneName)
        {
            Scene from = _active;
            _active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(from, _active);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { F6, F7, F8, F9, F10, F11 }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];

        /// <summary>The host presses a key for the next frame.</summary>
        public void Press(Key key) => this[key].wasPressedThisFrame = true;

        internal void ReleaseAll()
        {
            foreach (KeyControl k in _keys.Values) k.wasPressedThisFrame = false;
        }
    }
}
