// Stand-in for the Unity engine, which no registry serves: a plain replacement with only what the
// plug-in calls and what a host needs to set a world up. Colliders are spheres in world space.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = ++_lastInstanceId;

        public int GetInstanceID()
        {
            return _instanceId;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public string name { get; set; }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);

            // As in the engine, a component's Awake runs as soon as it is added.
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            awake?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public string name
        {
            get { return gameObject.name; }
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform current = gameObject.transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public sealed class Transform : Component
    {
        /// <summary>
        /// Only records the link, unlike Unity, where setting a parent keeps the child's world
        /// position. Here colliders carry their own world centers, so parenting moves nothing.
        /// </summary>
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>
    /// Unlike Unity's abstract Collider, this is a concrete sphere whose center is a world position
    /// rather than an offset from its transform. Each one joins Physics.colliders as it is
    /// constructed.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 center;
        public float radius;

        public Collider()
        {
            Physics.colliders.Add(this);
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - center;
            float distance = offset.magnitude;
            return distance <= radius ? position : center + offset * (radius / distance);
        }
    }

    public static class Physics
    {
        // The world: every collider made since the host last cleared it.
        public static readonly List<Collider> colliders = new List<Collider>();

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            // As in the engine, the query tests each collider's bounding box, not its surface.
            List<Collider> result = new List<Collider>();
            foreach (Collider collider in colliders)
            {
                Vector3 extent = new Vector3(collider.radius, collider.radius, collider.radius);
                Vector3 min = collider.center - extent;
                Vector3 max = collider.center + extent;
                Vector3 nearest = new Vector3(
                    Math.Clamp(position.x, min.x, max.x),
                    Math.Clamp(position.y, min.y, max.y),
                    Math.Clamp(position.z, min.z, max.z));
                if ((nearest - position).sqrMagnitude <= radius * radius)
                {
                    result.Add(collider);
                }
            }

            return result.ToArray();
        }
    }

    public enum KeyCode
    {
        LeftShift
    }

    public static class Input
    {
        // The keys that the host marks as held.
        public static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();

        /// <summary>
        /// Reads the set the host fills rather than a device, so a key counts as held until the
        /// host removes it.
        /// </summary>
        public static bool GetKey(KeyCode key)
        {
            return heldKeys.Contains(key);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }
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

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(sqrMagnitude); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }
}
