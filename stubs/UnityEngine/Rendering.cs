// Stand-in for the Unity engine (UnityEngine.CoreModule): camera, renderers, line renderer, material, shader, textures, font (state only, nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A pinhole camera looking along its transform's forward; vertical field of view in degrees.
    public partial class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        /// <summary>
        /// This returns the first alive, enabled camera on an active object, in the order the
        /// cameras were attached, and ignores tags. Unity instead returns the first enabled camera
        /// tagged "MainCamera".
        /// </summary>
        public static Camera main { get { foreach (var c in all) if (Alive(c) && c.enabled && c.go.activeInHierarchy) return c; return null; } }
        public float fieldOfView { get; set; } = 65f;
        public float aspect => (float)Screen.width / Screen.height;
        internal override void OnAttached() => all.Add(this);
        internal override void OnRemoved() => all.Remove(this);
        float TanHalf => (float)Math.Tan(fieldOfView * Math.PI / 360.0);

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = (pos.x / Screen.width * 2f - 1f) * TanHalf * aspect, y = (pos.y / Screen.height * 2f - 1f) * TanHalf;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }
        // z is the depth along the camera's forward; x, y are pixels from the bottom left.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3((local.x / (z * TanHalf * aspect) + 1f) / 2f * Screen.width, (local.y / (z * TanHalf) + 1f) / 2f * Screen.height, local.z);
        }
    }

    // Bounds are kept relative to the transform's position, so they follow the object.
    public partial class Renderer : Component
    {
        Vector3 offset, size;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Bounds bounds
        {
            get => new Bounds(transform.position + offset, size);
            set { offset = value.center - transform.position; size = value.size; }
        }
    }
    public partial class MeshRenderer : Renderer { }

    public partial class LineRenderer : Renderer
    {
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get; set; }
        /// <summary>
        /// The points are discarded here and positionCount is left unchanged, unlike Unity, where
        /// they become the line's positions.
        /// </summary>
        public void SetPositions(Vector3[] points) { }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        // Only the two built-in shaders the plugin asks for exist.
        public static Shader Find(string name)
        {
            if (name != "Hidden/Internal-Colored" && name != "Sprites/Default") return null;
            if (!found.TryGetValue(name, out var s) || !Alive(s)) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
        public void SetInt(string name, int value) { }
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }
        public bool Reinitialize(int width, int height) { this.width = Math.Max(0, width); this.height = Math.Max(0, height); return true; }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public partial class Font : Object
    {
    }
}
