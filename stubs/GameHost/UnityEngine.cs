// Stand-in for the Unity engine: a plain object model with components, a frame loop with
// coroutines, and the maths, input, physics and networking calls the plug-in makes. It is not
// Unity; it only lets the plug-in's code run on a console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here, and a MonoBehaviour gets OnDestroy in the same call;
        /// Unity puts the actual destruction off until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }

            obj.destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.live.Remove(go);
                foreach (Component c in go.components.ToArray())
                {
                    Destroy(c);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour && MonoBehaviour.live.Remove(behaviour))
                {
                    behaviour.Call("OnDestroy");
                }
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component c in original.components.Where(c => c is not Transform))
            {
                // The clone is a shallow member-wise copy, so reference-type fields stay shared
                // with the original; Unity's Instantiate copies the object's serialized data
                // instead.
                Component clone = (Component)c.MemberwiseCloneForCopy();
                clone.gameObject = copy;
                copy.components.Add(clone);
                clone.OnAdded();
            }
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.live.ToArray().SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        internal object MemberwiseCloneForCopy() => MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        /// <summary>Objects in the scene, in the order they were made; prefabs are not in it.</summary>
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        /// <summary>Kept when a stage loads.</summary>
        internal bool persistent;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            if (inScene)
            {
                live.Add(this);
            }
            AddComponent<Transform>();
        }

        internal bool inScene => live.Contains(this);

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.OnAdded();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        // Stand-in objects have no child hierarchy, so "in children" is the object itself.
        public T GetComponentInChildren<T>() => GetComponent<T>();

        public T[] GetComponentsInChildren<T>() => GetComponents<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        internal virtual void OnAdded()
        {
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 right => rotation * Vector3.right;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal int resumeFrame;
        internal double resumeTime;
        internal bool done;
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Behaviours in the scene, updated each frame in the order they were added.</summary>
        internal static readonly List<MonoBehaviour> live = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        private List<Coroutine> coroutines = new();

        internal override void OnAdded()
        {
            coroutines = new List<Coroutine>();
            if (gameObject.inScene)
            {
                live.Add(this);
                Call("Awake");
            }
        }

        /// <summary>Calls one of Unity's messages (Awake, Update, OnDestroy) if the class has it.</summary>
        internal void Call(string message)
        {
            (Type, string) key = (GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            method?.Invoke(this, null);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new();
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
                coroutines.Remove(routine);
            }
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                // In this stub a coroutine resumes only on a later frame, and only once the
                // simulated clock reaches its wait time. The small tolerance keeps a wait of an
                // exact multiple of the frame length from slipping a frame through float rounding.
                if (!c.done && Time.frameCount >= c.resumeFrame && Time.now >= c.resumeTime - 1e-6)
                {
                    Step(c);
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Runs a coroutine to its next wait; a yielded IEnumerator runs nested, in the same frame.
        private static void Step(Coroutine c)
        {
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    continue;
                }
                c.resumeFrame = Time.frameCount + 1;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        c.resumeTime = Time.now + wait.seconds;
                        return;
                    // Anything else that is yielded, including a Coroutine, resumes on the next
                    // frame. Unity, by contrast, makes a yielded Coroutine wait until that
                    // coroutine finishes.
                    default:
                        c.resumeTime = 0;
                        return;
                }
            }
            c.done = true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly this long, so deltaTime never changes. Unity measures each
        /// frame's real duration.
        /// </summary>
        public const float FrameLength = 0.05f;
        internal static int frameCount;
        internal static double now;

        public static float deltaTime => FrameLength;

        public static float time => (float)now;

        internal static void Advance()
        {
            frameCount++;
            now = frameCount * (double)FrameLength;
        }
    }

    public enum KeyCode
    {
        None, Escape, Space, Return,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Random
    {
        private static readonly System.Random rng = new();

        public static int Range(int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public const float Deg2Rad = 0.017453292f;

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized * MathF.Sin(angle * Mathf.Deg2Rad / 2f);
            return new Quaternion(n.x, n.y, n.z, MathF.Cos(angle * Mathf.Deg2Rad / 2f));
        }

        // Unity's order: roll about z, then pitch about x, then yaw about y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            return Euler(-MathF.Asin(Math.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>Every stage here is flat ground at height 0.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.y >= 0f || origin.y < 0f || origin.y / -dir.y > maxDistance)
            {
                return false;
            }
            hitInfo.point = origin + dir * (origin.y / -dir.y);
            hitInfo.point.y = 0f;
            return true;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// The stub prints a hex colour with no alpha, where Unity's Color.ToString prints an
        /// "RGBA(...)" form.
        /// </summary>
        public override string ToString() =>
            $"#{(int)MathF.Round(r * 255):X2}{(int)MathF.Round(g * 255):X2}{(int)MathF.Round(b * 255):X2}";
    }

    public sealed class Material : Object
    {
        public Color color;
    }

    public sealed class Renderer : Component
    {
        public Material sharedMaterial = new() { color = new Color(1f, 1f, 1f) };
        private Material instance;

        /// <summary>The renderer's own copy of its shared material, made on first use.</summary>
        public Material material => instance ??= new Material { name = sharedMaterial.name, color = sharedMaterial.color };

        internal override void OnAdded()
        {
            instance = null;
        }
    }

    public class ScriptableObject : Object
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// This is always true here and nothing clears it.
        /// </summary>
        public static bool active = true;

        public static void Spawn(GameObject obj)
        {
            // Spawn only logs the object. No client ever receives it, unlike UNet's
            // NetworkServer.Spawn.
            Console.WriteLine($"[game] spawned {obj.name} at {obj.transform.position}");
        }

        public static void Destroy(GameObject obj)
        {
            Console.WriteLine($"[game] destroyed {obj.name}");
            Object.Destroy(obj);
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        internal string key;

        public T WaitForCompletion() =>
            Addressables.assets.TryGetValue(key, out object asset) && asset is T found
                ? found
                : throw new KeyNotFoundException($"No asset of type {typeof(T).Name} at '{key}'.");
    }

    public static class Addressables
    {
        /// <summary>The assets the host registers, by key.</summary>
        internal static readonly Dictionary<string, object> assets = new();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new() { key = key.ToString() };
    }
}
