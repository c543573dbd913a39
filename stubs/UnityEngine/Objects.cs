// Stand-in for the Unity engine (assembly UnityEngine): objects, behaviours and cameras, run frame by frame
// by Engine.Frame. A plain stand-in: cameras render nothing, their command buffers only record their draws.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Here == null compares references only: a destroyed object still tests non-null, whereas
    /// Unity's overloaded == reports it equal to null.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; } = "";
        internal bool destroyed;

        // At once, not at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            obj.Gone();
        }

        internal virtual void Gone() { }

        public static T[] FindObjectsOfType<T>() where T : Object
            => Engine.objects.Where(o => !o.destroyed).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name = "")
        {
            this.name = name;
            Engine.objects.Add(this);
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake at once, Start before the component's first Update.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.objects.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        internal override void Gone()
        {
            foreach (var component in components.ToArray()) Destroy(component);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>
        /// includeInactive is ignored, since objects here have no active state; destroyed
        /// components are left out.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform at)
            {
                found.AddRange(at.gameObject.components.Where(c => !c.destroyed).OfType<T>());
                foreach (var child in at.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    // World position and rotation only, at unit scale.
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform above;
        /// <summary>
        /// Stored as world values: moving or turning a parent does not carry its children along,
        /// unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => above;
            set { above?.children.Remove(this); above = value; value?.children.Add(this); }
        }

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // The engine's messages, public or not; what they throw comes out as it is.
        internal void Call(string message)
            => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, (BindingFlags)0x2000000 /* DoNotWrapExceptions */, null, null, null);

        internal override void Gone() => Call("OnDestroy");
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public enum RenderingPath { Forward, DeferredShading }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        public float fieldOfView = 60f;
        /// <summary>
        /// Plain settable fields here; Unity's are read-only and follow the screen or target.
        /// </summary>
        public int pixelWidth = 1920, pixelHeight = 1080;
        public float nearClipPlane = 0.3f, farClipPlane = 750000f;
        public RenderingPath renderingPath = RenderingPath.Forward;
        public bool useJitteredProjectionMatrixForTransparentRendering = true;
        public float aspect => (float)pixelWidth / pixelHeight;
        public RenderingPath actualRenderingPath => renderingPath;

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => GetBuffers(evt).Add(buffer);
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => GetBuffers(evt).Remove(buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => GetBuffers(evt).ToArray();
        private List<CommandBuffer> GetBuffers(CameraEvent evt)
            => buffers.TryGetValue(evt, out var list) ? list : buffers[evt] = new List<CommandBuffer>();

        // Camera space looks down −z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var back = Quaternion.Inverse(transform.rotation);
                var m = Matrix4x4.Rotate(back);
                var at = back * transform.position;
                m[0, 3] = -at.x; m[1, 3] = -at.y; m[2, 3] = -at.z;
                for (var c = 0; c < 4; c++) m[2, c] = -m[2, c];
                return m;
            }
        }

        // OpenGL's perspective: depth from −1 at the near plane to 1 at the far one.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                var f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                var m = new Matrix4x4();
                m[0, 0] = f / aspect;
                m[1, 1] = f;
                m[2, 2] = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane);
                m[2, 3] = -2f * farClipPlane * nearClipPlane / (farClipPlane - nearClipPlane);
                m[3, 2] = -1f;
                return m;
            }
        }
        public Matrix4x4 nonJitteredProjectionMatrix => projectionMatrix;
    }

    // The player loop: behaviours started and updated, then every enabled camera rendered.
    public static class Engine
    {
        internal static readonly List<Object> objects = new List<Object>();

        public static void Frame(float seconds)
        {
            objects.RemoveAll(o => o.destroyed);
            var behaviours = objects.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours)
                if (!b.destroyed && b.enabled && !b.started) { b.started = true; b.Call("Start"); }
            // Only Start and Update are sent; LateUpdate and FixedUpdate never run, unlike in
            // Unity's loop.
            foreach (var b in behaviours)
                if (!b.destroyed && b.enabled && b.started) b.Call("Update");
            Graphics.executed.Clear();
            foreach (var cam in objects.OfType<Camera>().ToArray())
                if (!cam.destroyed && cam.enabled) Camera.onPreCull?.Invoke(cam);
            Time.unscaledTime += seconds;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class GUILayout
    {
        public static readonly List<string> drawn = new List<string>(); // what the labels put out
        public static void Label(string text) => drawn.Add(text);
    }

    public struct Keyframe
    {
        public float time, value;
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public int length => keys.Length;
    }
}
