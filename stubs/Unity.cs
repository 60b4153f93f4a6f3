// Stand-in for the Unity engine: vectors, colours, layers, objects and components, and a frame
// loop that the host's part drives with Frame.Run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : new Vector3(0, 0, 0);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color yellow => new Color(1, 1, 0, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public override string ToString() => $"RGBA({r:0.0}, {g:0.0}, {b:0.0}, {a:0.0})";
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    /// <summary>Layers come from one fixed table; a layer's index is its place in it.</summary>
    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "PlayerSynced", "EnemyDamagable", "EnemyDead" };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public class Object : Il2CppObjectBase
    {
        private static int nextID;
        private readonly int instanceID = ++nextID;
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        public int GetInstanceID() => instanceID;

        /// <summary>Deferred, as in Unity: the object goes at the start of the next frame.</summary>
        public static void Destroy(Object obj) => pendingDestroy.Add(obj);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public string name { get; }
        public int layer { get; set; }
        public bool active { get; set; } = true;
        /// <summary>
        /// Unlike Unity, there is no parent hierarchy, so this only mirrors the object's own active
        /// flag.
        /// </summary>
        public bool activeInHierarchy => active;

        /// <summary>
        /// Unlike Unity, a new object here gets no Transform component.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in IL2CPP");
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    /// <summary>The engine's frame loop, driven by the host's part.</summary>
    public static class Frame
    {
        /// <summary>
        /// Destroys what was destroyed since the last frame, calling OnDestroy on each component
        /// that has one, then calls Update on every enabled component of an active object.
        /// </summary>
        public static void Run()
        {
            foreach (var obj in Object.pendingDestroy.ToList())
            {
                if (obj is GameObject gameObject)
                {
                    GameObject.live.Remove(gameObject);
                    gameObject.components.ToList().ForEach(Remove);
                }
                else
                    Remove((Component)obj);
            }
            Object.pendingDestroy.Clear();
            foreach (var gameObject in GameObject.live.Where(g => g.activeInHierarchy).ToList())
                foreach (var behaviour in gameObject.components.OfType<Behaviour>().Where(b => b.enabled).ToList())
                    Call(behaviour, "Update");
        }

        private static void Remove(Component component)
        {
            if (component.gameObject.components.Remove(component))
                Call(component, "OnDestroy");
        }

        private static void Call(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
    }
}
