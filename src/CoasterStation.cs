using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The station the coaster parks at and launches from, as kit parts assembled along the track. Pieces that
    /// run the length of it (deck, roof, rails) are stretched; posts and hangers are placed at even spacing.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(-50)]
    public class CoasterStation : MonoBehaviour
    {
        [Serializable]
        public class KitPiece
        {
            public Mesh mesh;
            public Material[] materials;
        }

        class Bucket
        {
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<Vector3> normals = new List<Vector3>();
            public readonly List<int> triangles = new List<int>();
        }

        public static readonly SettingRange EntrySpeedRange = new SettingRange(1f, 10f, 4f, 0.5f);
        public static readonly SettingRange ExitSpeedRange = new SettingRange(0.5f, 15f, 5f, 0.5f);

        public static readonly SettingRange CarCountRange = new SettingRange(1f, 8f, 4f, 1f);

        public TrackTrain train;
        public Transform entry;
        public Transform exit;
        public float Length { get; private set; }

        [Header("Settings (full-size)")]
        [Tooltip("Speed the train slows to (or is driven up to) as it comes into the station, in m/s.")]
        public float entrySpeed = 4f;
        [Tooltip("Speed the train is driven out of the station at, in m/s.")]
        public float exitSpeed = 5f;
        [Tooltip("Number of cars in the train. The station is built to fit them.")]
        public int carCount = 4;

        [Header("Layout")]
        [Tooltip("Room left in front of and behind the parked train, in meters.")]
        public float endRoom = 0.02f;
        [Tooltip("Largest gap between railing posts, in meters.")]
        public float railingPostSpacing = 0.1f;
        [Tooltip("Largest gap between canopy posts on each side of the stairs, in meters.")]
        public float canopyPostSpacing = 0.5f;

        [Header("Kit")]
        [Tooltip("Length of the stretchable kit pieces as modeled, in meters.")]
        public float kitLength = 0.2f;

        [Header("Inverted kit")]
        [Tooltip("How much higher the track runs through the station for an inverted coaster, in meters.")]
        public float invertedTrackHeight = 0.18f;
        [Tooltip("Largest gap between the hangers holding the track from the roof, in meters.")]
        public float hangerSpacing = 0.12f;
        public MeshFilter model;
        public KitPiece deck, roof, platformRail, walkwayRail, platformRailingPost, walkwayRailingPost,
            platformCanopyPost, walkwayCanopyPost, platformStairs, walkwayStairs,
            invertedDeck, invertedRoof, invertedPlatformCanopyPost, invertedWalkwayCanopyPost, trackHanger;

        [Tooltip("Grab colliders covering the station, resized with it along the track.")]
        public BoxCollider[] grabColliders;

        public event Action Changed;

        public int Version { get; private set; }

        /// <summary>
        /// The farthest the train's forward edge can travel along this and still have room at the end.
        /// </summary>
        public float ParkDistance =>
            Length - endRoom - (train != null ? train.noseLength : 0f);

        bool m_Inverted;

        public bool Inverted => m_Inverted;

        int m_BuiltCars = -1;
        float m_BuiltLength = -1f;

        // One destination mesh carries every kit piece, split back into materials by submesh.
        readonly Dictionary<Material, Bucket> m_Buckets = new Dictionary<Material, Bucket>();
        readonly List<Material> m_Materials = new List<Material>();
        readonly List<Vector3> m_KitVertices = new List<Vector3>();
        readonly List<Vector3> m_KitNormals = new List<Vector3>();
        readonly List<int> m_KitTriangles = new List<int>();
        Mesh m_Mesh;

        void OnEnable()
        {
            // Forces Update's comparison to fail until a build has happened, and rebuilds now for
            // the enabled state.
            m_BuiltCars = -1;
            Rebuild();
        }

        void OnDestroy()
        {
            if (m_Mesh != null)
            {
                // Destroy is not allowed outside play mode, so edit-mode teardown uses
                // DestroyImmediate.
                if (Application.isPlaying)
                    Destroy(m_Mesh);
                else
                    DestroyImmediate(m_Mesh);
            }
        }

        void Update()
        {
            // Rebuilds whenever the train's dimensions or carCount change, including edits in the
            // editor.
            if (carCount != m_BuiltCars || !Mathf.Approximately(FitLength(), m_BuiltLength))
                Rebuild();
        }

        public void SetInverted(bool value)
        {
            if (value == m_Inverted)
                return;

            m_Inverted = value;
            Rebuild();
        }

        /// <summary>
        /// The length that fits the train's cars with room at each end, or a fixed length without a train.
        /// </summary>
        float FitLength()
        {
            // Example: 4 cars, carSpacing 0.1, tail 0.03, nose 0.03, endRoom 0.02 gives 0.3 + 0.06
            // + 0.04 = 0.4 m.
            var cars = Mathf.Clamp(carCount, (int)CarCountRange.min, (int)CarCountRange.max);

            return train != null
                ? (cars - 1) * train.carSpacing + train.tailLength + train.noseLength + endRoom * 2f
                : 0.75f;
        }

        public void SetEntrySpeed(float value)
        {
            value = Mathf.Clamp(value, EntrySpeedRange.min, EntrySpeedRange.max);

            if (Mathf.Approximately(value, entrySpeed))
                return;

            entrySpeed = value;
            Changed?.Invoke();
        }

        public void SetExitSpeed(float value)
        {
            value = Mathf.Clamp(value, ExitSpeedRange.min, ExitSpeedRange.max);

            if (Mathf.Approximately(value, exitSpeed))
                return;

            exitSpeed = value;
            Changed?.Invoke();
        }

        /// <summary>
        /// Resizes the station to fit this many cars, and resizes the train to match so the two always agree.
        /// Can't be done while the train is running.
        /// </summary>
        public void SetCarCount(int value)
        {
            value = Mathf.Clamp(value, (int)CarCountRange.min, (int)CarCountRange.max);

            // Does nothing while the train runs, so the station and the train can't disagree
            // mid-ride.
            if (value == carCount || (train != null && train.IsRunning))
                return;

            carCount = value;
            Rebuild();
        }

        void Rebuild()
        {
            carCount = Mathf.Clamp(carCount, (int)CarCountRange.min, (int)CarCountRange.max);
            // Recorded before building so Update doesn't trigger again for the same values.
            m_BuiltCars = carCount;

            Length = FitLength();
            m_BuiltLength = Length;

            // The station and the train have to describe the same number of cars. Only done while the train
            // isn't running.
            if (train != null && train.carCount != carCount && !train.IsRunning)
            {
                train.carCount = carCount;
                train.RebuildCars();
            }

            // The exit anchors the station. Without an exit, the station starts at z = 0.
            var exitZ = exit != null ? exit.localPosition.z : Length * 0.5f;
            // The mesh is centred half a length behind the exit.
            var meshCenter = exitZ - Length * 0.5f;

            // The exit keeps its position along the track, raised when inverted; the entry lies one station
            // length behind it.
            if (entry != null && exit != null)
            {
                exit.localPosition = new Vector3(exit.localPosition.x, m_Inverted ? invertedTrackHeight : 0f, exitZ);
                entry.localPosition = exit.localPosition - Vector3.forward * Length;
            }

            // The colliders reach a little past the station's ends.
            if (grabColliders != null)
            {
                // 0.022 m past each end.
                const float kOverhang = 0.022f * 2f;

                foreach (var boxCollider in grabColliders)
                {
                    if (boxCollider == null)
                        continue;

                    boxCollider.center = new Vector3(boxCollider.center.x, boxCollider.center.y, meshCenter);
                    boxCollider.size = new Vector3(boxCollider.size.x, boxCollider.size.y, Length + kOverhang);
                }
            }

            BuildModel(meshCenter);

            // Lets readers detect any rebuild by comparing versions, even if they missed the
            // Changed event.
            Version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Everything the station is built from, as one mesh: the deck and roof run its whole length, the
        /// railings run either side of the stairs with evenly spaced posts, canopy posts stand on each side of
        /// the stairs, and, inverted, hangers hold the track from the roof.
        /// </summary>
        void BuildModel(float center)
        {
            if (model == null)
                return;

            // Buckets are reused across builds. They are cleared, not removed, so their lists keep
            // their capacity.
            foreach (var bucket in m_Buckets.Values)
            {
                bucket.vertices.Clear();
                bucket.normals.Clear();
                bucket.triangles.Clear();
            }

            // The order of first use sets the submesh order. Only materials used in this build end
            // up in it.
            m_Materials.Clear();

            var half = Length * 0.5f;
            // The inverted kit is used only if its deck mesh exists. Otherwise the upright pieces
            // stand in.
            var inverted = m_Inverted && invertedDeck != null && invertedDeck.mesh != null;

            Add(inverted ? invertedDeck : deck, center, Length);
            Add(inverted ? invertedRoof : roof, center, Length);

            Add(platformStairs, center);
            Add(walkwayStairs, center);

            // The railings leave a gap around the stairs in the middle.
            const float kStairHalfWidth = 0.045f;

            // Railings stop 0.01 m short of each end and 0.045 m from the centre.
            var railingEnd = half - 0.01f;

            AddRailing(center - railingEnd, center - kStairHalfWidth);
            AddRailing(center + kStairHalfWidth, center + railingEnd);

            // Canopy posts on each side of the stairs, between them and the ends.
            const float kPostMargin = 0.06f;

            var postSpan = half - 0.04f;

            if (postSpan > kPostMargin)
            {
                // Example: Length 0.4 gives postSpan 0.16 and (0.16 - 0.06) / 0.5 rounded up to 1
                // segment, so there is one post pair at ±0.16.
                var segments = Mathf.Max(1, Mathf.CeilToInt((postSpan - kPostMargin) / canopyPostSpacing));

                for (var segment = 0; segment < segments; segment++)
                {
                    // Offsets step from postSpan down toward kPostMargin, but never reach the
                    // margin itself.
                    var offset = postSpan - (postSpan - kPostMargin) * segment / segments;

                    foreach (var side in new[] { -1f, 1f })
                    {
                        Add(inverted ? invertedPlatformCanopyPost : platformCanopyPost, center + side * offset);
                        Add(inverted ? invertedWalkwayCanopyPost : walkwayCanopyPost, center + side * offset);
                    }
                }
            }

            // Inverted, the track hangs from the roof on hangers at a regular spacing.
            if (inverted)
            {
                // At least two hangers, spread evenly between 0.02 m inside each end. Example:
                // Length 0.4 gives ceil(0.36 / 0.12) + 1 = 4.
                var hangers = Mathf.Max(2, Mathf.CeilToInt((Length - 0.04f) / hangerSpacing) + 1);

                for (var hanger = 0; hanger < hangers; hanger++)
                    Add(trackHanger, center + Mathf.Lerp(-half + 0.02f, half - 0.02f, hanger / (hangers - 1f)));
            }

            if (m_Mesh == null)
            {
                // DontSave keeps this generated mesh out of the scene file. It is freed in
                // OnDestroy.
                m_Mesh = new Mesh { name = "Station", hideFlags = HideFlags.DontSave };
                m_Mesh.MarkDynamic();
            }

            m_Mesh.Clear();

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();

            foreach (var material in m_Materials)
            {
                vertices.AddRange(m_Buckets[material].vertices);
                normals.AddRange(m_Buckets[material].normals);
            }

            // 16-bit indices cap at 65535 vertices, so larger meshes need 32-bit indices.
            m_Mesh.indexFormat = vertices.Count > 0xFFFF ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m_Mesh.SetVertices(vertices);
            m_Mesh.SetNormals(normals);
            m_Mesh.subMeshCount = m_Materials.Count;

            var offsetBase = 0;

            for (var i = 0; i < m_Materials.Count; i++)
            {
                var bucket = m_Buckets[m_Materials[i]];
                // Bucket triangles are local to the bucket. The base vertex shifts them to where
                // that bucket's vertices start in the combined list.
                m_Mesh.SetTriangles(bucket.triangles, i, false, offsetBase);
                offsetBase += bucket.vertices.Count;
            }

            m_Mesh.RecalculateBounds();

            model.sharedMesh = m_Mesh;

            if (model.TryGetComponent(out MeshRenderer meshRenderer))
                meshRenderer.sharedMaterials = m_Materials.ToArray();
        }

        /// <summary>
        /// Rails stretched over a span, with posts spread evenly along it at no more than about the post spacing.
        /// </summary>
        void AddRailing(float from, float to)
        {
            var span = to - from;

            if (span < 0.02f)
                return;

            var at = (from + to) * 0.5f;

            Add(platformRail, at, span);
            Add(walkwayRail, at, span);

            // Example: span 0.155 and spacing 0.1 need 2 gaps, which gives 3 posts including
            // both ends.
            var posts = Mathf.Max(2, Mathf.CeilToInt(span / railingPostSpacing) + 1);

            for (var post = 0; post < posts; post++)
            {
                var z = Mathf.Lerp(from, to, post / (float)(posts - 1));

                Add(platformRailingPost, z);
                Add(walkwayRailingPost, z);
            }
        }

        /// <summary>
        /// Drops one kit piece into the station at the given offset along it, stretching it out over extra
        /// length if the piece runs the length of it.
        /// </summary>
        void Add(KitPiece piece, float z, float stretchTo = 0f)
        {
            // Vertex data is read on the CPU, so unreadable meshes are skipped silently.
            if (piece == null || piece.mesh == null || !piece.mesh.isReadable)
                return;

            var mesh = piece.mesh;

            // A piece that runs the whole station is modeled at the kit's length: each half is moved outward
            // by half the extra length, so the ends keep their shape.
            var stretch = stretchTo > 0f ? (stretchTo - kitLength) * 0.5f : 0f;

            mesh.GetVertices(m_KitVertices);
            mesh.GetNormals(m_KitNormals);

            // Each used submesh copies the piece's full vertex list into its bucket, so vertices
            // are duplicated across materials.
            for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                var material = piece.materials != null && submesh < piece.materials.Length ? piece.materials[submesh] : null;

                if (material == null)
                    continue;

                if (!m_Buckets.TryGetValue(material, out var bucket))
                {
                    bucket = new Bucket();
                    m_Buckets.Add(material, bucket);
                }

                if (!m_Materials.Contains(material))
                    m_Materials.Add(material);

                var start = bucket.vertices.Count;

                var count = m_KitVertices.Count;

                for (var i = 0; i < count; i++)
                {
                    var vertex = m_KitVertices[i];
                    // Mathf.Sign returns 1 for zero, so vertices at z = 0 move with the front
                    // half.
                    vertex.z += Mathf.Sign(vertex.z) * stretch + z;

                    bucket.vertices.Add(vertex);
                    // A mesh without normals gets an up normal for each vertex.
                    bucket.normals.Add(i < m_KitNormals.Count ? m_KitNormals[i] : Vector3.up);
                }

                mesh.GetTriangles(m_KitTriangles, submesh);

                foreach (var index in m_KitTriangles)
                    bucket.triangles.Add(start + index);
            }
        }
    }
}
