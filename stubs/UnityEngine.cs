// Stand-in for UnityEngine, the game engine that hosts the plug-in. It renders nothing: it keeps
// what the plug-in builds (objects and their hierarchy, meshes, materials, textures) so that a
// caller can read it back, and does the vector maths for real. It holds only the members that the
// plug-in and the MoreCompany replacement call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public enum TextureFormat { RGBA32 = 4 }

    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags;

        /// <summary>
        /// Destroys at once rather than at the end of the frame: there are no frames here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Release();
        }

        internal virtual void Release()
        {
            destroyed = true;
        }

        /// <summary>
        /// There are no scenes to load here, so every object already survives them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Clones the GameObject of original with its children and components, and returns the
        /// clone of original. References inside the clone to the original's hierarchy point into
        /// the clone; other references are shared.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            // Unlike Unity, which runs Awake on the components of an active clone during
            // Instantiate, the components here are copied with MemberwiseClone and no Awake is
            // called on them.
            GameObject copy = source.Clone(copies);
            copy.name = source.name + "(Clone)";
            foreach (Object clone in copies.Values)
                for (Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is Object target && copies.TryGetValue(target, out Object inside))
                            field.SetValue(clone, inside);
            return (T)copies[original];
        }

        internal Object Copy()
        {
            return (Object)MemberwiseClone();
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            // Only the flag changes. Unlike Unity, turning an object on here runs no Awake or
            // OnEnable on its components.
            activeSelf = value;
        }

        private void Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        /// <summary>
        /// As in Unity, the new component's Awake runs at once when the object is active.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            Add(component);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (activeSelf && awake != null) awake.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
                if (component is T found) return found;
            return null;
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        internal GameObject Clone(Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(name) { activeSelf = activeSelf, hideFlags = hideFlags };
            copies.Add(this, copy);
            copies.Add(transform, copy.transform);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component component in components)
            {
                if (component is Transform) continue;
                Component clone = (Component)component.Copy();
                copy.Add(clone);
                copies.Add(component, clone);
            }
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Clone(copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        // A destroyed GameObject takes its components and children with it and leaves its parent.
        internal override void Release()
        {
            base.Release();
            transform.SetParent(null, false);
            while (transform.childCount > 0) transform.GetChild(0).gameObject.Release();
            foreach (Component component in components.ToArray()) component.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal override void Release()
        {
            base.Release();
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// Positions and rotations only: nothing here is scaled.
    /// </summary>
    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Vector3 position
        {
            get => ReferenceEquals(parent, null) ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = ReferenceEquals(parent, null) ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => ReferenceEquals(parent, null) ? localRotation : parent.rotation * localRotation;
            set => localRotation = ReferenceEquals(parent, null) ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// Looks among the direct children only.
        /// </summary>
        public Transform Find(string n)
        {
            // Unity's Transform.Find also takes a path such as a/b and walks down it. Here the
            // whole string is compared with each child's name, so a path gives null.
            foreach (Transform child in children)
                if (child.name == n) return child;
            return null;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPosition = worldPositionStays ? position : localPosition;
            Quaternion worldRotation = worldPositionStays ? rotation : localRotation;
            if (!ReferenceEquals(parent, null)) parent.children.Remove(this);
            parent = p;
            if (!ReferenceEquals(p, null)) p.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial;
    }

    /// <summary>
    /// Keeps the vertices and triangles that it is given, readable afterwards. Nothing renders
    /// here, so normals, bounds, UVs and the upload to the GPU have nothing to do.
    /// </summary>
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];

        public int[] triangles { get; private set; } = new int[0];

        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            // The submesh argument is ignored, and every call replaces the single triangle list.
            // Unity keeps one list per submesh and reports indices past the vertex count; this
            // stub never checks them.
            triangles = inTriangles.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs) { }

        public void RecalculateNormals() { }

        public void RecalculateBounds() { }

        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// The shaders that the game ships, with their properties. A caller may take some out to
        /// see what the plug-in does without them.
        /// </summary>
        public static readonly Dictionary<string, string[]> shipped = new Dictionary<string, string[]>
        {
            { "HDRP/Lit", new[] { "_BaseColor", "_BaseColorMap", "_Smoothness", "_Metallic" } },
            { "HDRP/Unlit", new[] { "_UnlitColor" } },
            { "Unlit/Color", new[] { "_Color" } },
        };

        internal readonly string[] properties;

        private Shader(string name, string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public static Shader Find(string name)
        {
            // Each call builds a new Shader, so two finds of one name give different objects,
            // whereas Unity hands back the same shader. A name missing from shipped gives null, as
            // in Unity.
            return shipped.TryGetValue(name, out string[] properties) ? new Shader(name, properties) : null;
        }
    }

    /// <summary>
    /// Knows its shader's properties. Nothing renders here, so the values set are not kept.
    /// </summary>
    public sealed class Material : Object
    {
        private readonly Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Color color { set { } }

        public bool HasProperty(string name)
        {
            return Array.IndexOf(shader.properties, name) >= 0;
        }

        public void SetColor(string name, Color value) { }

        public void SetFloat(string name, float value) { }

        public void SetTexture(string name, Texture2D value) { }
    }

    /// <summary>
    /// Keeps its size only: nothing samples a texture here.
    /// </summary>
    public sealed class Texture2D : Object
    {
        private static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public void SetPixels32(Color32[] colors) { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>
        /// Takes the size from a PNG's IHDR chunk, the first after the signature, and refuses
        /// data that is not a PNG.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Unity's LoadImage also reads JPEG data. Here only data with the PNG header succeeds,
            // and the pixels themselves are never decoded.
            if (data.Length < 24 || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i]) return false;
            width = BigEndian(data, 16);
            height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] data, int start)
        {
            return data[start] << 24 | data[start + 1] << 16 | data[start + 2] << 8 | data[start + 3];
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }

        public static float Sin(float f) { return (float)Math.Sin(f); }

        public static float Cos(float f) { return (float)Math.Cos(f); }

        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }

        public static float Abs(float f) { return Math.Abs(f); }

        public static float Min(float a, float b) { return a < b ? a : b; }

        public static float Max(float a, float b) { return a > b ? a : b; }

        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }

        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }

        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }

        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }

        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }

        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
    }

    /// <summary>
    /// Unity defines == on Vector3 as equal within a small tolerance. No == or Equals is declared
    /// here, so only the struct's default field-by-field Equals is available.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => Mathf.Sqrt(sqrMagnitude);

        /// <summary>
        /// As in Unity, a vector too short to have a direction normalizes to zero.
        /// </summary>
        public Vector3 normalized => magnitude > 0.00001f ? this / magnitude : zero;

        public void Normalize()
        {
            this = normalized;
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float length = planeNormal.sqrMagnitude;
            return length < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / length);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static Vector3 operator *(float d, Vector3 a) { return a * d; }

        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    /// <summary>
    /// Unity's Quaternion == is true when the dot product is within a small tolerance of one. No ==
    /// is declared here, so Equals and Assert.Equal compare the four fields with no tolerance.
    /// </summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// A unit quaternion's inverse is its conjugate.
        /// </summary>
        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        /// <summary>
        /// Turns Vector3.forward onto forward and Vector3.up as near upwards as it can go. A zero
        /// forward gives identity; an upwards along forward gives the shortest turn onto forward.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            // Unity also returns identity for a zero forward but logs that the viewing vector is
            // zero. Nothing is logged here.
            if (f.sqrMagnitude == 0f) return identity;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude == 0f) return FromToRotation(Vector3.forward, f);
            Vector3 u = Vector3.Cross(f, r);
            // The rotation matrix has r, u and f as its columns.
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            float dot = Vector3.Dot(a, b);
            if (dot < -0.999999f)
            {
                // Opposite directions: half a turn about any axis square to them.
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 0.000001f) axis = Vector3.Cross(Vector3.up, a);
                axis = axis.normalized;
                return new Quaternion(axis.x, axis.y, axis.z, 0f);
            }
            Vector3 c = Vector3.Cross(a, b);
            Quaternion q = new Quaternion(c.x, c.y, c.z, 1f + dot);
            float length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 axis = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 twice = 2f * Vector3.Cross(axis, point);
            return point + rotation.w * twice + Vector3.Cross(axis, twice);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
        }
    }
}
