// Stand-in for Unity's engine, written for this project: Mesh (vertices, colours, uvs, triangles
// and bounds kept as set) and the IndexFormat enumeration.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertices = Array.Empty<Vector3>();
        Color[] colors = Array.Empty<Color>();
        Vector2[] uvs = Array.Empty<Vector2>();
        int[] triangles = Array.Empty<int>();
        Bounds meshBounds;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>Bounds in the mesh's own space, as last computed by RecalculateBounds.</summary>
        internal Bounds localBounds => meshBounds;

        public Vector2[] uv
        {
            get { return (Vector2[])uvs.Clone(); }
            set { uvs = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone(); }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices == null ? Array.Empty<Vector3>() : inVertices.ToArray();
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors == null ? Array.Empty<Color>() : inColors.ToArray();
        }

        /// <summary>Refused with an error, as Unity does, when an index is outside the vertices, the count
        /// is not a multiple of three, or 16-bit indices cannot hold the vertex count.</summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { SetTriangles(inTriangles?.ToArray(), submesh); }
        public void SetTriangles(int[] inTriangles, int submesh)
        {
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "Mesh has one submesh; submesh index " + submesh + " is out of range.");
            int[] indices = inTriangles == null ? Array.Empty<int>() : (int[])inTriangles.Clone();
            if (indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (int index in indices)
                if (index < 0 || index >= vertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            if (indexFormat == IndexFormat.UInt16 && vertices.Length > 65536) { Debug.LogError("Failed setting triangles. 16-bit indices cannot address " + vertices.Length + " vertices."); return; }
            triangles = indices;
            RecalculateBounds();
        }

        /// <summary>The box around every vertex (an empty box at the origin without vertices).</summary>
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { meshBounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var box = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) box.Encapsulate(v);
            meshBounds = box;
        }
    }
}
