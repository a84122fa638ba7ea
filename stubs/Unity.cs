// Stand-in for the Unity engine (not to be had here): the members that the plug-in and the example
// call. AddComponent calls the component's Awake as the engine does; Destroy calls OnDestroy at once.
// Nothing is drawn.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Engine objects are held in plain lists, and their message methods are found by reflection
    /// and called on the spot.
    /// </summary>
    public class Object
    {
        public string name;

        /// <summary>
        /// Unity destroys a GameObject's children as well, but this stub sends OnDestroy only to
        /// the object's own components and leaves them attached.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyComponents();
            else if (obj is Component c) GameObject.Send(c, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>The direct child of that name, or null.</summary>
        public Transform Find(string n) => children.Find(c => c.gameObject.name == n);
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Unity also calls OnEnable or OnDisable on the components. This stub only sets the flag,
        /// and AddComponent sends Awake even to an inactive object.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);

        internal void DestroyComponents() => components.ForEach(c => Send(c, "OnDestroy"));

        /// <summary>Calls the component's message method, public or private, if it has one.</summary>
        internal static void Send(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0) => listeners.ForEach(l => l(arg0));
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
    }

    public class Toggle : Component
    {
        private bool on;

        public UnityEngine.Events.UnityEvent<bool> onValueChanged { get; } = new UnityEngine.Events.UnityEvent<bool>();

        /// <summary>Setting it, as a click does, fires onValueChanged when the state changes.</summary>
        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => on = value;
    }
}
