using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Builds the mesh for a play button's icon.
    /// </summary>
    public static class PlayIconMesh
    {
        /// <summary>
        /// A triangle pointing towards +X, with a face on each side and its edges
        /// closing the depth between them, so it can be seen from either direction.
        /// </summary>
        public static Mesh Create(float size, float depth)
        {
            // Half-extents of the icon; size 1 gives x from -0.35 to 0.525 and y from -0.5 to 0.5,
            // so the icon is not centred on its tip.
            float half = size * 0.5f;
            float off = depth * 0.5f;

            // A touch longer to the right, which is what makes it read as a play
            // button rather than an equilateral triangle.
            Vector2[] pts = new Vector2[] {
                new Vector2(-half * 0.7f, -half),
                new Vector2(-half * 0.7f,  half),
                new Vector2( half * 1.05f, 0f),
            };

            // Every vertex gets its own normal, so the faces and edges stay flat-shaded and share
            // no vertices.
            MeshBuilder b = new MeshBuilder();

            // Both faces.
            b.AddTriangle(
                V(b, pts[0], -off, Vector3.back),
                V(b, pts[1], -off, Vector3.back),
                V(b, pts[2], -off, Vector3.back),
                Vector3.back);
            b.AddTriangle(
                V(b, pts[0], off, Vector3.forward),
                V(b, pts[1], off, Vector3.forward),
                V(b, pts[2], off, Vector3.forward),
                Vector3.forward);

            for (int i = 0; i < 3; i++)
            {
                Vector2 a = pts[i];
                Vector2 c = pts[(i + 1) % 3];

                // The outward direction of this edge, whichever way round the
                // points happen to have been listed.
                Vector2 along = c - a;
                Vector3 n = new Vector3(along.y, -along.x, 0f).normalized;
                // The triangle contains the origin, so an outward normal points the same way as
                // the edge's midpoint from the origin; flipping on a negative dot product makes
                // the result independent of winding.
                if (Vector3.Dot(n, (Vector3)(a + c) * 0.5f) < 0f) n = -n;

                // Each edge becomes a quad spanning the full depth, from the back face at -off to
                // the front face at off.
                b.AddFlatQuad(
                    new Vector3(a.x, a.y, -off), new Vector3(c.x, c.y, -off),
                    new Vector3(c.x, c.y, off), new Vector3(a.x, a.y, off),
                    n);
            }

            Mesh mesh = new Mesh { name = "Play Icon" };
            b.WriteTo(mesh);
            return mesh;
        }

        static int V(MeshBuilder builder, Vector2 point, float z, Vector3 normal)
        {
            return builder.AddVertex(new Vector3(point.x, point.y, z), normal);
        }
    }
}
