// Stand-in for the Unity engine (no registry serves it): objects that hold their state, UI, networking and the engine's frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;

        /// <summary>
        /// Does nothing in this stub; Unity moves the object so that scene loads don't destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.All.SelectMany(g => g.components).OfType<T>().ToArray();

        /// <summary>
        /// Takes effect at once here, children and components included, while Unity destroys at the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                gameObject.transform.SetParent(null, false);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
                GameObject.All.Remove(gameObject);
            }
            if (obj is MonoBehaviour behaviour)
            {
                behaviour.Message("OnDisable");
                behaviour.Message("OnDestroy");
            }
            if (obj is Component removed) removed.gameObject.components.Remove(removed);
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => this;

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Message("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// includeInactive is ignored here; Unity honours it.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => transform.Tree().SelectMany(t => t.gameObject.components).OfType<T>().ToArray();

        public T GetComponentInParent<T>() => GetComponent<T>() == null && transform.parent ? transform.parent.GetComponentInParent<T>() : GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(children.SelectMany(child => child.Tree()));
    }

    public class MonoBehaviour : Component
    {
        internal void Message(string name) => GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        /// <summary>
        /// Unity has no such call; here a frame only advances unscaledTime and calls Update on each
        /// live behaviour.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>()) if (behaviour) behaviour.Message("Update");
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string here, where Unity returns the application's version.
        /// </summary>
        public static string version => "stand-in";
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour { public string text { get; set; } }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer { public static bool active; }
    public static class NetworkClient { public static bool active; }

    public struct NetworkInstanceId { public uint Value { get; internal set; } }

    public class NetworkBehaviour : MonoBehaviour
    {
        private static uint lastId;
        public NetworkInstanceId netId { get; } = new NetworkInstanceId { Value = ++lastId };
    }

    public class NetworkWriter : BinaryWriter
    {
        public NetworkWriter() : base(new MemoryStream()) { }
        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
    }

    public class NetworkReader : BinaryReader
    {
        public NetworkReader(byte[] bytes) : base(new MemoryStream(bytes)) { }
        public new byte ReadByte() => base.ReadByte();
    }
}
