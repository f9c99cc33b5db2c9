// Plain stand-in of the Unity engine: only the members the plug-in and the other stand-ins call. Nothing is
// rendered; transforms carry position and scale only, and a copy of a hierarchy shares its meshes and materials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// worldPositionStays is ignored, and the copy keeps the source's name. Its components are
        /// shallow copies whose Awake never runs. Unity adds a "(Clone)" suffix to the root copy's
        /// name and runs Awake on the copied behaviours.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) => Copy(original, parent);

        private static GameObject Copy(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localScale = source.transform.localScale;
            copy.transform.eulerAngles = source.transform.eulerAngles;
            foreach (var component in source.components.Where(c => c is not Transform))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (var child in source.transform.children.ToList()) Copy(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>
        /// Removal happens at once. A destroyed GameObject is only unparented and keeps its
        /// components, and nothing compares equal to null afterwards. Unity destroys the object at
        /// the end of the frame, and after that the object compares equal to null.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject) gameObject.transform.SetParent(null, false);
            else if (target is Component component) component.gameObject.components.Remove(component);
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public bool activeSelf = true;
        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // As in the engine, a new component's Awake runs as it is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake is looked up on any component type and runs even on an inactive object. Unity
            // calls it only on MonoBehaviours and waits until the object becomes active.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>
        /// includeInactive is ignored, so inactive children are always searched; in Unity, false
        /// leaves them out.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero, localScale = Vector3.one, eulerAngles = Vector3.zero;

        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = Vector3.Scale(point, localScale) + localPosition;
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = parent == null ? point : parent.InverseTransformPoint(point);
            local -= localPosition;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            var low = Vector3.Min(min, point);
            var high = Vector3.Max(max, point);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public class Mesh : Object
    {
        private readonly List<Vector3> vertices = new();
        private readonly List<List<int>> triangles = new();
        public Bounds bounds;
        public int vertexCount => vertices.Count;

        public int subMeshCount
        {
            get => triangles.Count;
            set { while (triangles.Count < value) triangles.Add(new List<int>()); }
        }

        public void SetVertices(List<Vector3> points) { vertices.Clear(); vertices.AddRange(points); }
        public void SetTriangles(List<int> indices, int submesh) => triangles[submesh] = new List<int>(indices);
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
            foreach (var point in vertices) bounds.Encapsulate(point);
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component { public bool enabled = true; public Material[] sharedMaterials = Array.Empty<Material>(); }
    public class MeshRenderer : Renderer { }
    public class Collider : Component { }
    public class BoxCollider : Collider { public Vector3 center, size; }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader; Unity's Shader.Find gives null for an unknown name.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new();
        public Shader shader;
        public Color color;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Always true; Unity answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetFloat(string property, float value) => floats[property] = value;
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private Color[] pixels;
        public readonly int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // Rows run from the bottom up, as in the engine.
        internal static Texture2D FromPng(byte[] png)
        {
            var image = ImageResult.FromMemory(png, ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(image.Width, image.Height);
            for (int i = 0; i < texture.pixels.Length; i++)
            {
                int at = ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width) * 4;
                texture.pixels[i] = new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f);
            }
            return texture;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
    }

    public class Sprite : Object { public Texture2D texture; }
}
