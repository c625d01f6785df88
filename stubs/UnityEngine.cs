// Stand-in for the Unity engine: game objects with their components and transforms, the object
// life cycle (Awake, Start, OnDestroy) and the bits of maths the plugin calls. There is no frame
// loop, physics or rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        private int instanceId = ++lastInstanceId;
        private bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => instanceId;

        /// <summary>
        /// Unity's test for a live object: null and destroyed objects are both false.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        /// <summary>
        /// Each component gets its own copy, so a clone never shares item data with its prefab, and
        /// the copies wake as a newly placed object does.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            foreach (Component component in original.components.Where(component => component is not Transform))
                copy.Attach(component.Clone());
            copy.Wake();
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++lastInstanceId;
            return copy;
        }

        /// <summary>
        /// Unity calls the life-cycle methods by name, whatever their access.
        /// </summary>
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// As in Unity, a component added to an inactive object wakes only when the object is
        /// activated, so the host can fill its fields first as a prefab would.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        /// <summary>
        /// With no frame loop, Start follows right after Awake.
        /// </summary>
        internal void Wake()
        {
            if (!activeSelf)
                return;
            foreach (Component component in components.Where(component => !component.awake).ToArray())
            {
                component.awake = true;
                component.Call("Awake");
                component.Call("Start");
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (Component component in components.ToArray())
                Destroy(component);
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeSelf)
                return default;
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
            {
                if (found != null)
                    break;
                found = child.GetComponentInChildren<T>(includeInactive);
            }
            return found;
        }

        internal virtual Component Clone()
        {
            var copy = (Component)CloneObject();
            copy.awake = false;
            return copy;
        }

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Vector3 forward { get; set; } = Vector3.forward;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>
        /// A vector too short to have a direction becomes zero, as in Unity.
        /// </summary>
        public void Normalize()
        {
            float length = MathF.Sqrt(sqrMagnitude);
            this = length > 1E-05f ? this * (1f / length) : default;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    /// <summary>
    /// A rotation kept as its Euler angles; nothing here turns anything.
    /// </summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => default;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}
