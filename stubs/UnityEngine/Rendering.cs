// Stand-in for Unity's engine, written for this project: renderers (mesh, sprite and line) with
// their world bounds and property blocks, MeshFilter, Light, Material, MaterialPropertyBlock and
// Shader. Nothing is drawn; every value set is kept so the scripts can read it back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    /// <summary>Shader property values keyed by Shader.PropertyToID; shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyValues
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Set(int id, object value) { values[id] = value; }
        public bool TryGet<T>(int id, out T value)
        {
            if (values.TryGetValue(id, out object stored) && stored is T typed) { value = typed; return true; }
            value = default;
            return false;
        }
        public void Clear() { values.Clear(); }
        public void CopyFrom(PropertyValues other)
        {
            values.Clear();
            foreach (KeyValuePair<int, object> pair in other.values) values[pair.Key] = pair.Value is Array array ? array.Clone() : pair.Value;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();

        Shader() { }

        /// <summary>One Shader object per name, so Find gives the same object each time; null for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!byName.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader { name = name };
                byName[name] = shader;
            }
            return shader;
        }

        /// <summary>A stable id per property name, the same for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!ids.TryGetValue(name, out int id)) { id = ids.Count + 1; ids[name] = id; }
            return id;
        }

        public static void SetGlobalFloat(string name, float value) { globalFloats[PropertyToID(name)] = value; }
        /// <summary>The value last set under the name, or 0.</summary>
        public static float GetGlobalFloat(string name) { return globalFloats.TryGetValue(PropertyToID(name), out float value) ? value : 0f; }
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        readonly Shader shader;
        readonly PropertyValues values = new PropertyValues();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Material needs a shader.");
            this.shader = shader;
            name = "";
        }

        /// <summary>A copy of the source's shader and property values.</summary>
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            values.CopyFrom(source.values);
            name = source.name;
        }

        /// <summary>The "_Color" property; white until set, as for Unity's default colour property.</summary>
        public Color color
        {
            get { return values.TryGet(ColorId, out Color c) ? c : Color.white; }
            set { values.Set(ColorId, value); }
        }

        /// <summary>The "_MainTex" property.</summary>
        public Texture mainTexture
        {
            get { return values.TryGet(MainTexId, out Texture t) ? t : null; }
            set { values.Set(MainTexId, value); }
        }

        public void SetFloat(string name, float value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { values.Set(nameID, value); }
        /// <summary>Stored as a float, as Unity's SetInt does.</summary>
        public void SetInt(int nameID, int value) { values.Set(nameID, (float)value); }
        public void SetColor(int nameID, Color value) { values.Set(nameID, value); }
        public void SetVector(int nameID, Vector4 value) { values.Set(nameID, value); }
        public void SetTexture(int nameID, Texture value) { values.Set(nameID, value); }
        public void SetVectorArray(int nameID, Vector4[] values) { this.values.Set(nameID, values == null ? null : (Vector4[])values.Clone()); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues values = new PropertyValues();

        public void Clear() { values.Clear(); }
        public void SetFloat(string name, float value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetColor(string name, Color value) { values.Set(Shader.PropertyToID(name), value); }
        /// <summary>The float set under the name, or 0 when there is none.</summary>
        public float GetFloat(string name) { return values.TryGet(Shader.PropertyToID(name), out float value) ? value : 0f; }
    }

    /// <summary>A Component with its own enabled flag, as Unity's Renderer is.</summary>
    public class Renderer : Component
    {
        readonly PropertyValues blockValues = new PropertyValues();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>Copies the block's values; a null block clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) blockValues.Clear();
            else blockValues.CopyFrom(properties.values);
        }

        /// <summary>Replaces the block's contents with the values last set on this renderer.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.values.CopyFrom(blockValues);
        }

        /// <summary>The world-space box around the local bounds: all eight corners through localToWorldMatrix.</summary>
        public Bounds bounds => WorldBounds();

        /// <summary>An empty box at the transform's position when there is nothing to draw.</summary>
        internal virtual Bounds WorldBounds()
        {
            if (!TryLocalBounds(out Bounds local)) return new Bounds(transform.position, Vector3.zero);
            return TransformBounds(transform.localToWorldMatrix, local);
        }

        /// <summary>The renderer's bounds in its own space; false when there is nothing to draw.</summary>
        internal virtual bool TryLocalBounds(out Bounds local) { local = default; return false; }

        internal static Bounds TransformBounds(Matrix4x4 matrix, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var result = new Bounds(matrix.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
                result.Encapsulate(matrix.MultiplyPoint3x4(corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool TryLocalBounds(out Bounds local)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh) { local = default; return false; }
            local = mesh.localBounds;
            return true;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }

        /// <summary>The sprite's bounds, mirrored about the pivot when flipped.</summary>
        internal override bool TryLocalBounds(out Bounds local)
        {
            if (!sprite) { local = default; return false; }
            local = sprite.bounds;
            if (flipX) { Vector3 c = local.center; c.x = -c.x; local.center = c; }
            return true;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = { Vector3.zero, Vector3.forward };

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        /// <summary>Growing keeps the existing points and adds zero points; shrinking drops the last ones.</summary>
        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index out of bounds.");
            positions[index] = position;
        }

        /// <summary>World-space lines are measured where they are; local ones go through the transform.</summary>
        internal override Bounds WorldBounds()
        {
            if (positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Bounds box = PointBounds();
            return useWorldSpace ? box : TransformBounds(transform.localToWorldMatrix, box);
        }

        Bounds PointBounds()
        {
            var box = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 p in positions) box.Encapsulate(p);
            float half = Math.Max(Math.Abs(startWidth), Math.Abs(endWidth)) * 0.5f;
            box.extents += new Vector3(half, half, half);
            return box;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>No light is cast here; the scripts do not read a light's values.</summary>
    public sealed class Light : Behaviour { }
}
