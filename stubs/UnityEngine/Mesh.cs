// Stand-in for the engine's API (UnityEngine.Mesh), not the engine: mesh data as arrays and
// submeshes; nothing is drawn. Like the engine's, the array getters return copies.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        /// <summary>
        /// bindposes and boneWeights return the stored array itself in this stub, unlike Unity,
        /// which hands out a copy, so writing into the result changes the mesh.
        /// </summary>
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Unity, which gives false for a mesh that is not marked
        /// readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            // This stub checks no index against vertexCount, unlike Unity, which rejects triangles
            // that point past the vertices.
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subMeshes[submesh] = (int[])triangles.Clone();
        }

        public void SetVertices(List<Vector3> inVertices) { verts = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { norms = inNormals.ToArray(); }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0];
            subMeshCount = 1;
            subMeshes[0] = new int[0];
        }

        // Area-weighted vertex normals from the triangles.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            norms = n.Select(v => v.normalized).ToArray();
        }

        // The engine keeps bounds and tangents for drawing; nothing is drawn here.
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}
