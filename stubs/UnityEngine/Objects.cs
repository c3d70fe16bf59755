// Stand-in for Unity (UnityEngine), written for MyAirshipMod: game objects, transforms and components as plain value holders.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int m_instanceId = ++s_nextInstanceId;
        public virtual string name { get; set; }
        public int GetInstanceID() => m_instanceId;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        /// <summary>
        /// includeInactive is ignored, and objects here have no active state, whereas in Unity
        /// passing false skips inactive children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            collect(transform, found);
            return found.ToArray();
        }

        private static void collect<T>(Transform t, List<T> found)
        {
            foreach (Component c in t.gameObject.m_components)
            {
                if (c is T match) found.Add(match);
            }
            foreach (Transform child in t) collect(child, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component, IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// position, rotation and localRotation are three separate stored values that ignore the
        /// parent, whereas in Unity world and local values derive from each other through the
        /// parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public static class Shader
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    /// <summary>A material is the set of shader properties it has.</summary>
    public sealed class Material : Object
    {
        private readonly HashSet<int> m_properties = new HashSet<int>();
        /// <summary>
        /// Takes shader property names, whereas Unity builds a Material from a Shader or another
        /// Material. HasProperty is true only for the names given here.
        /// </summary>
        public Material(params string[] propertyNames)
        {
            foreach (string p in propertyNames) m_properties.Add(Shader.PropertyToID(p));
        }
        public bool HasProperty(int nameId) => m_properties.Contains(nameId);
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Keeps its pixels; nothing is uploaded anywhere.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
        public int width { get; }
        public int height { get; }
        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        public void Apply() { }
    }

    /// <summary>A sound source that counts how often it was played.</summary>
    public sealed class AudioSource : Object
    {
        public int PlayCount { get; private set; }
        public void Play() => PlayCount++;
    }
}
