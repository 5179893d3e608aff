using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Accumulates vertices and triangles, then writes them into a Mesh.
    /// <para>
    /// Normals are supplied explicitly with each vertex rather than recomputed.
    /// </para>
    /// </summary>
    public class MeshBuilder
    {
        readonly List<Vector3> m_Vertices;
        readonly List<Vector3> m_Normals;
        /// <summary>
        /// There is always at least one sub-mesh; m_Triangles always points at one of these lists.
        /// </summary>
        readonly List<List<int>> m_Submeshes;

        List<int> m_Triangles;

        public MeshBuilder()
        {
            m_Vertices = new List<Vector3>();
            m_Normals = new List<Vector3>();
            m_Submeshes = new List<List<int>> { new List<int>() };
            m_Triangles = m_Submeshes[0];
        }

        /// <summary>Routes triangles to a sub-mesh, so each material's faces can be indexed separately.</summary>
        public int Submesh
        {
            set
            {
                // Setting an index grows the list with empty sub-meshes, so gaps become sub-meshes
                // with no triangles.
                while (m_Submeshes.Count <= value)
                    m_Submeshes.Add(new List<int>());

                m_Triangles = m_Submeshes[value];
            }
        }

        /// <summary>Adds a vertex with its own normal. Returns the vertex index.</summary>
        public int AddVertex(Vector3 position, Vector3 normal)
        {
            m_Vertices.Add(position);
            m_Normals.Add(normal);
            return m_Vertices.Count - 1;
        }

        /// <summary>The normal supplied for a vertex.</summary>
        public Vector3 GetNormal(int index)
        {
            return m_Normals[index];
        }

        /// <summary>
        /// Triangle winding is fixed up against the intended outward direction rather than trusted as written.
        /// </summary>
        public void AddTriangle(int a, int b, int c, Vector3 facing)
        {
            // A negative dot product means the triangle faces away from the wanted side, so
            // swapping b and c flips it.
            if (Vector3.Dot(Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]), facing) < 0f)
            {
                int swap = b;
                b = c;
                c = swap;
            }

            m_Triangles.Add(a);
            m_Triangles.Add(b);
            m_Triangles.Add(c);
        }

        /// <summary>Two triangles - the four corners in order around the quad.</summary>
        public void AddQuad(int a, int b, int c, int d, Vector3 facing)
        {
            AddTriangle(a, b, c, facing);
            // Both triangles share the diagonal a-c; the corners must go round the quad, not
            // across it, or the two will overlap.
            AddTriangle(a, c, d, facing);
        }

        /// <summary>Adds a planar quad with one flat normal for all four corners.</summary>
        public void AddFlatQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            // Four new vertices are added rather than shared, so flat quads never blend normals
            // with neighbours.
            AddQuad(AddVertex(a, normal), AddVertex(b, normal), AddVertex(c, normal), AddVertex(d, normal), normal);
        }

        public int VertexCount { get { return m_Vertices.Count; } }
        public int TriangleCount
        {
            get
            {
                int triangles = 0;
                foreach (List<int> submesh in m_Submeshes)
                    triangles += submesh.Count / 3;
                return triangles;
            }
        }

        /// <summary>Appends another builder's vertices and sub-meshes, keeping every face's normals and winding.</summary>
        public void Append(MeshBuilder other)
        {
            // Indices of other are shifted by the current vertex count so they still point at
            // their own vertices.
            int offset = m_Vertices.Count;
            m_Vertices.AddRange(other.m_Vertices);
            m_Normals.AddRange(other.m_Normals);

            for (int i = 0; i < other.m_Submeshes.Count; i++)
            {
                Submesh = i;
                foreach (int index in other.m_Submeshes[i])
                    m_Triangles.Add(index + offset);
            }

            // Append leaves triangles routed to sub-mesh 0, whatever sub-mesh was selected before.
            m_Triangles = m_Submeshes[0];
        }

        /// <summary>Empties the builder for reuse, keeping its allocations.</summary>
        public void Clear()
        {
            m_Vertices.Clear();
            m_Normals.Clear();
            // Sub-mesh lists are emptied but kept, so the sub-mesh count stays and WriteTo still
            // writes them.
            foreach (List<int> submesh in m_Submeshes)
                submesh.Clear();

            m_Triangles = m_Submeshes[0];
        }

        /// <summary>
        /// Writes the builder into a Mesh. Normals are set explicitly, never recomputed.
        /// </summary>
        public void WriteTo(Mesh mesh)
        {
            // Clearing first stops old triangles indexing past the new vertex count while vertices
            // are replaced.
            mesh.Clear();

            // 16-bit indices unless the vertex count exceeds 65000.
            mesh.indexFormat = m_Vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(m_Vertices);
            mesh.SetNormals(m_Normals);

            mesh.subMeshCount = m_Submeshes.Count;
            for (int i = 0; i < m_Submeshes.Count; i++)
                mesh.SetTriangles(m_Submeshes[i], i);

            // Bounds are refreshed so culling matches the new vertices.
            mesh.RecalculateBounds();
        }
    }
}
