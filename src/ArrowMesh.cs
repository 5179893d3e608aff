using UnityEngine;

namespace BrameNix.CoasterCreator
{
    public static class ArrowMesh
    {
        /// <summary>
        /// Flat arrow with some thickness, pointing along +z and centred on the origin.
        /// Measured in metres.
        /// </summary>
        public static Mesh Create(float length = 0.35f,
            float headLength = 0.15f,
            float shaftWidth = 0.09f,
            float headWidth = 0.24f,
            float thickness = 0.05f)
        {
            // Outline in the xz plane, anticlockwise, starting at the tail.
            var back = -length * 0.5f;
            var front = length * 0.5f;
            // The shoulder is where the shaft meets the head; with the defaults it sits at 0.175 -
            // 0.15 = 0.025 m.
            var shoulder = front - headLength;
            var outline = new[]
            {
                new Vector2(-shaftWidth * 0.5f, back),
                new Vector2(shaftWidth * 0.5f, back),
                new Vector2(shaftWidth * 0.5f, shoulder),
                new Vector2(headWidth * 0.5f, shoulder),
                new Vector2(0, front),
                new Vector2(-headWidth * 0.5f, shoulder),
                new Vector2(-shaftWidth * 0.5f, shoulder),
            };

            var half = thickness * 0.5f;
            var builder = new MeshBuilder();

            // Both faces, each with its own outward normal.
            for (var side = 0; side < 2; side++)
            {
                // The top face sits at +half and the bottom at -half, so the default thickness of
                // 0.05 puts them at ±0.025.
                var y = side == 0 ? half : -half;
                var normal = side == 0 ? Vector3.up : Vector3.down;
                var index = new int[outline.Length];
                for (var p = 0; p < outline.Length; p++)
                    index[p] = builder.AddVertex(new Vector3(outline[p].x, y, outline[p].y), normal);

                // Points 0, 1, 2 and 6 are the shaft's four corners, and 3, 4 and 5 are the head's
                // triangle.
                builder.AddQuad(index[0], index[1], index[2], index[6], normal);   // shaft
                builder.AddTriangle(index[3], index[4], index[5], normal);         // head
            }

            // And the edges, each with its own flat normal.
            for (var p = 0; p < outline.Length; p++)
            {
                var a = outline[p];
                // The modulo joins the last outline point back to the first, so the side walls
                // close up.
                var b = outline[(p + 1) % outline.Length];
                var edge = b - a;
                // Rotating the edge vector a quarter turn gives the outward normal, because the
                // outline is wound anticlockwise.
                var normal = new Vector3(edge.y, 0, -edge.x).normalized;
                builder.AddFlatQuad(
                    new Vector3(a.x, half, a.y), new Vector3(b.x, half, b.y),
                    new Vector3(b.x, -half, b.y), new Vector3(a.x, -half, a.y),
                    normal);
            }

            var mesh = new Mesh { name = "Arrow" };
            builder.WriteTo(mesh);
            return mesh;
        }
    }
}
