// Stand-in for the Unity engine (UnityEngine.dll), which no registry serves. It holds only what the two
// plugins use, plus the engine's own side that the host (example/, tests/) drives: levels, frames and keys.
// Nothing is rendered: a font is its name and its material.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Example")]

namespace UnityEngine
{
    public class Object
    {
        // Every live object, active or not, in the order it was made.
        internal static readonly List<Object> Live = new List<Object>();

        public Object() { Live.Add(this); }

        public virtual string name { get; set; }

        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).keepOnLoad = true;
    }

    public class GameObject : Object
    {
        internal bool keepOnLoad;
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and, as the engine does, runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component { }

    public class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
            material = new Material(name + " Material");
        }

        public Material material { get; set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);

        /// <summary>Would fill the font's atlas; nothing is drawn here.</summary>
        public void RequestCharactersInTexture(string characters, int size) { }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class TextMesh : Component
    {
        // The text as the level was saved; loading a level writes it without the setter.
        internal string m_Text;

        public string text
        {
            get => m_Text;
            // The engine's setter is native code and never inlined, so a patch on set_text sees every call.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_Text = value;
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material material { get; set; }
    }

    public enum KeyCode { None, F8, F9, F10 }

    public static class Input
    {
        internal static KeyCode down;
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == down;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Application
    {
        public static string loadedLevelName { get; internal set; } = "";
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>Stand-in only: what the engine does by itself, for the host to drive.</summary>
    public static class Engine
    {
        private static int frames;

        /// <summary>Loads level NAME: every object of the previous level goes, but for DontDestroyOnLoad ones.</summary>
        public static void LoadLevel(string name)
        {
            Application.loadedLevelName = name;
            Object.Live.RemoveAll(o => Root(o) is GameObject root && !root.keepOnLoad);
        }

        /// <summary>Runs one frame, 0.1 s after the last, with KEY down in it: every Update runs once.</summary>
        public static void RunFrame(KeyCode key = KeyCode.None)
        {
            Time.time = ++frames * 0.1f;
            Input.down = key;
            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                Call(behaviour, "Update");
            Input.down = KeyCode.None;
        }

        /// <summary>Ends the game: every object goes and the clock starts again.</summary>
        public static void Quit()
        {
            Object.Live.Clear();
            frames = 0;
            Time.time = 0;
            Application.loadedLevelName = "";
        }

        internal static void Call(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);

        private static GameObject Root(Object o)
        {
            Transform t = (o as GameObject)?.transform ?? (o as Component)?.transform;
            while (t?.parent != null) t = t.parent;
            return t?.gameObject;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; }
        public Font font { get; set; }
    }
}
