// Stand-in for UnityEngine's Object, GameObject, Component and MonoBehaviour (host stand-in, not Unity's code).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        public virtual string name { get => _name; set => _name = value; }
        public override string ToString() => name ?? GetType().Name;
    }

    public partial class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) { this.name = name; }


        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return default;
        }


        public T AddComponent<T>() where T : Component, new() => AddComponent(new T());

        /// <summary>
        /// Unity has no AddComponent overload that takes an instance: this stub attaches an object
        /// built elsewhere.
        /// </summary>
        public T AddComponent<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }
}
