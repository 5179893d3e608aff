using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Procedural geometry for the two-rings "loop closed" icon, built with <see cref="MeshBuilder"/>.
    /// </summary>
    public static class LinkIconMesh
    {
        /// <summary>Builds the icon mesh.</summary>
        public static Mesh Create(float ringLength = 0.05f, float ringRadius = 0.018f,
            float tubeRadius = 0.006f, float overlap = 0.022f, int arcSegments = 10, int tubeSegments = 8)
        {
            var builder = new MeshBuilder();
            // The straight half-length is what is left after the end arc: 0.05 long with radius
            // 0.018 gives 0.007.
            float halfStraight = ringLength * 0.5f - ringRadius;
            // Centres sit overlap/2 short of half a ring length from the middle: defaults give
            // 0.014, so the rings cross by 0.022 along the axis.
            float halfSpacing = ringLength * 0.5f - overlap * 0.5f;

            // Both rings are tilted by 45 degrees and offset in opposite directions along the tilted axis,
            // so they overlap in the middle.
            Quaternion rotation = Quaternion.Euler(0f, 0f, 45f);
            AddRing(builder, rotation * new Vector3(-halfSpacing, 0f, 0f), rotation,
                halfStraight, ringRadius, tubeRadius, arcSegments, tubeSegments);
            AddRing(builder, rotation * new Vector3(+halfSpacing, 0f, 0f), rotation,
                halfStraight, ringRadius, tubeRadius, arcSegments, tubeSegments);

            var mesh = new Mesh { name = "Link Icon" };
            builder.WriteTo(mesh);
            return mesh;
        }

        /// <summary>
        /// A stadium wire in the XY plane - straights joined by semicircles - swept into a closed tube.
        /// </summary>
        static void AddRing(MeshBuilder builder, Vector3 center, Quaternion rotation,
            float halfStraight, float ringRadius, float tubeRadius, int arcSegments, int tubeSegments)
        {
            // Spine points: the right-hand arc from its bottom to its top, then the left-hand arc from its top
            // to its bottom; the straights are the spans between the two arcs.
            int rings = (arcSegments + 1) * 2;
            var spine = new Vector3[rings];
            for (int i = 0; i <= arcSegments; i++)
            {
                // theta runs from -90 to +90 degrees, bottom to top of the right arc; the left arc
                // is its point reflection.
                float theta = Mathf.PI * i / arcSegments - Mathf.PI * 0.5f;
                spine[i] = new Vector3(halfStraight + ringRadius * Mathf.Cos(theta),
                    ringRadius * Mathf.Sin(theta), 0f);
                spine[arcSegments + 1 + i] = new Vector3(-halfStraight - ringRadius * Mathf.Cos(theta),
                    -ringRadius * Mathf.Sin(theta), 0f);
            }

            // Each cross-section has one extra vertex repeating s = 0 at 2π, so the last quad
            // closes without wrapping the index.
            int circle = tubeSegments + 1;
            // The first index is recorded because the builder may already hold vertices from other
            // geometry.
            int start = -1;
            for (int r = 0; r < rings; r++)
            {
                // In-plane side axis, perpendicular to the spine at this point.
                Vector3 direction = Vector3.Cross(spine[(r + 1) % rings] - spine[(r - 1 + rings) % rings],
                    Vector3.forward).normalized;
                for (int s = 0; s <= tubeSegments; s++)
                {
                    // The tube's cross-section is spanned by the side axis and the depth axis.
                    float phi = 2f * Mathf.PI * s / tubeSegments;
                    Vector3 normal = rotation * (direction * Mathf.Cos(phi) + Vector3.forward * Mathf.Sin(phi));
                    int index = builder.AddVertex(center + rotation * spine[r] + normal * tubeRadius, normal);
                    if (start < 0)
                        start = index;
                }
            }

            for (int r = 0; r < rings; r++)
            {
                // The last spine ring joins back to the first, closing the tube along its length.
                int next = (r + 1) % rings;
                for (int s = 0; s < tubeSegments; s++)
                {
                    int a = start + r * circle + s;
                    int b = start + r * circle + s + 1;
                    int c = start + next * circle + s + 1;
                    int d = start + next * circle + s;

                    // The outward facing is taken from the normals at opposite corners of the quad.
                    Vector3 normal = builder.GetNormal(a) + builder.GetNormal(c);
                    builder.AddQuad(a, b, c, d, normal);
                }
            }
        }
    }
}
