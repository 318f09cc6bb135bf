/*
 * Stand-in for the Unity engine: the few types the plugin and the game's stand-ins use. Behaviours
 * get Awake when added, Start before their first frame, Update every frame and OnDestroy when
 * destroyed, as the engine calls them. MonoBehaviour.RunFrame exists only here: it plays one frame.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3 : System.IFormattable
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Comparison here is exact, while Unity's == counts vectors within a tiny distance of each
        /// other as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();

        public override string ToString() => ToString("F2");
        public string ToString(string format) => ToString(format, null);

        public string ToString(string format, System.IFormatProvider provider)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return $"({x.ToString(format, c)}, {y.ToString(format, c)}, {z.ToString(format, c)})";
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// Unlike Unity's Object, this class does not override ==, so a destroyed object still compares
    /// unequal to null.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Destruction here is immediate and OnDestroy runs inside the call, while Unity defers it
        /// to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToArray()) Destroy(c);
            }
            else if (obj is MonoBehaviour b && MonoBehaviour.Live.Remove(b))
            {
                b.Send("OnDestroy");
            }
        }

        /// <summary>A copy of the original with copies of its components, each woken as AddComponent does.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            var copy = new GameObject(original.name);
            copy.transform.position = position;
            foreach (Component c in original.Components) copy.Attach((Component)c.MemberwiseClone());
            return copy;
        }
    }

    public class Transform
    {
        public Vector3 position { get; set; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; } = new Transform();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Attach(new T());
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            if (c is MonoBehaviour b)
            {
                b.Started = false;
                MonoBehaviour.Live.Add(b);
                b.Send("Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in Components)
            {
                if (c is T t) return t;
            }
            return null;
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
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal bool Started;

        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        /// <summary>Stand-in only: plays one frame of dt seconds for every live behaviour.</summary>
        public static void RunFrame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            foreach (MonoBehaviour b in Live.ToArray())
            {
                if (!Live.Contains(b)) continue;
                if (!b.Started)
                {
                    b.Started = true;
                    b.Send("Start");
                }
                b.Send("Update");
            }
        }

        /// <summary>Stand-in only: destroys every live behaviour, as leaving the scene does.</summary>
        public static void DestroyAll()
        {
            foreach (MonoBehaviour b in Live.ToArray()) Destroy(b);
        }
    }
}
