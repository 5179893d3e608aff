/*
 * Keeps the park's ground as a grid of voxel densities with four paint coverages per voxel, builds
 * chunked surface-net meshes and colliders from it, answers height, density and ray queries, edits
 * it through undoable strokes, floods enclosed lakes and saves or loads it as gzipped base64 text.
 * Edits flow from Apply into m_Density and m_Paint, and MarkDirty then flags the affected chunks.
 * LateUpdate redraws flagged chunk meshes every frame, but colliders, the lake flood and Version
 * change only in Committed, which EndStroke, Undo, Clear, Generate and Load all end with. Awake
 * must allocate the arrays, chunks and water mesh before any of these run, and OnEnable publishes
 * the component as Active for the static height helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;

namespace BrameNix.CoasterCreator
{
    // How the ground under the park is shaped.
    //
    // It's a grid of voxel densities: positive is solid, zero or less is air. The surface is drawn,
    // collided with and queried from that one shape, and reshaping it means moving densities up or
    // down and redrawing the chunks that changed.
    //
    // The voxels are nodes here, not cells: the grid runs from `heightLimits.x` up to
    // `heightLimits.y`, and there's always a whole layer of them sitting on each limit. The one at
    // the bottom is solid everywhere and the one at the top is empty, so every column always has a
    // surface somewhere inside the grid.
    //
    // Running order -50: the grid is built in Awake, and it has to exist before anything that asks
    // it for heights.
    [DefaultExecutionOrder(-50)]
    public class CoasterTerrain : MonoBehaviour
    {
        // --- Water ---

        // A lake is kept as where it was poured and how high it stands, rather than as every voxel
        // that's wet: the wet voxels are found again by flood fill whenever the ground changes.
        private struct WaterBody
        {
            /// <summary>
            /// Comes from m_NextWaterId, which starts at 1, so a 0 in m_WaterId always means a dry
            /// voxel.
            /// </summary>
            public int id;
            /// <summary>
            /// Grid coordinates of the voxel the lake was last flooded from; RefillWater rewrites
            /// them to the seed it actually used, so the next refill starts there.
            /// </summary>
            public int x, y, z;
            /// <summary>
            /// Height of the surface in meters above this object's position, in the same frame as
            /// LayerHeight; TryGetWater adds Origin.y to give a world height.
            /// </summary>
            public float level;
            public WaterType type;
        }

        /// <summary>
        /// Entry i becomes the material of water submesh i; BuildWater leaves null for any type
        /// past the end of the array.
        /// </summary>
        [Header("Water")]
        [Tooltip("One per water type, in the order Clear, Smooth, Choppy, Tropical, Dirty.")]
        public Material[] waterMaterials = new Material[0];
        [Tooltip("How far from the point the water tool looks for lower ground to fill, in meters.")]
        public float waterSeedReach = 0.75f;

        /// <summary>
        /// Sets the submesh count of the water mesh and the number of triangle lists;
        /// RebuildWaterMesh clamps (int)type into 0..k_WaterTypes-1 to pick one.
        /// </summary>
        private static readonly int k_WaterTypes = Enum.GetValues(typeof(WaterType)).Length;

        /// <summary>
        /// RefillWater re-sorts this list by level, highest first, every time it runs.
        /// </summary>
        private readonly List<WaterBody> m_Water = new List<WaterBody>();
        /// <summary>
        /// Never reset by Load or Clear, so ids only grow.
        /// </summary>
        private int m_NextWaterId = 1;
        /// <summary>
        /// The lakes as they stood at BeginStroke; EndStroke stores this array in the stroke's undo
        /// step.
        /// </summary>
        private WaterBody[] m_StrokeWater;

        /// <summary>
        /// Shared by Fill, which queues voxel indices, and RebuildWaterMesh, which queues column
        /// indices; each clears it before use.
        /// </summary>
        private readonly Queue<int> m_FillQueue = new Queue<int>();
        /// <summary>
        /// Every voxel Fill dequeued, including the ones taken before it gave up at the grid edge;
        /// only a true return makes the list a whole lake.
        /// </summary>
        private readonly List<int> m_Filled = new List<int>();
        private Mesh m_WaterMesh;
        private readonly List<Vector3> m_WaterVertices = new List<Vector3>();
        private readonly List<Vector2> m_WaterDepths = new List<Vector2>();
        /// <summary>
        /// One triangle list per water type, in submesh order.
        /// </summary>
        private List<int>[] m_WaterTriangles;
        /// <summary>
        /// Per column (z * Resolution + x): whether the lake being meshed reaches that column.
        /// </summary>
        private bool[] m_WaterNear;
        /// <summary>
        /// Per column: the lake's level minus the ground under it, negative where the ground stands
        /// above the water.
        /// </summary>
        private float[] m_ColumnDepth;

        /// <summary>
        /// The most recently enabled terrain; OnDisable clears it only if the disabling component
        /// is still the one stored.
        /// </summary>
        public static CoasterTerrain Active { get; private set; }
        /// <summary>
        /// World-space x and z; the fallback is returned only when no terrain is active.
        /// </summary>
        public static float HeightAtOr(float fallback, float x, float z) =>
            Active != null ? Active.HeightAt(x, z) : fallback;
        /// <summary>
        /// Same as HeightAtOr, for the ground a point at world height y would stand on.
        /// </summary>
        public static float GroundBelowOr(float fallback, float x, float y, float z) =>
            Active != null ? Active.GroundBelow(x, y, z) : fallback;

        public bool HasWater => m_Water.Count > 0;

        // Flood fill on its own array: marking a voxel unvisited again between runs would mean
        // clearing it all out, which is a full pass per fill. A new stamp does the same for free.
        private int[] m_WaterId;
        /// <summary>
        /// The wet map from the previous RefillWater, kept so FindSeed can find a lake again after
        /// its old seed voxel has been filled in.
        /// </summary>
        private int[] m_PreviousWaterId;
        /// <summary>
        /// A voxel counts as visited in the current Fill when its entry equals m_Stamp.
        /// </summary>
        private int[] m_FillStamp;
        private int m_Stamp;

        // The empty voxel below `level` that sits closest to `point`, within `waterSeedReach`, or
        // -1 if there is none.
        private int FindLowerVoxel(Vector3 point, float level)
        {
            // Local is relative to Origin, so x and z are in grid units times spacing and y is in
            // the same frame as LayerHeight and `level`.
            var local = point - Origin;
            float spacing = Spacing;
            // The search box half-width in voxels, at least one; with the defaults (size 50, cells
            // 200, spacing 0.25) and waterSeedReach 0.75 it is 3.
            int reach = Mathf.Max(1, Mathf.CeilToInt(waterSeedReach / spacing));
            int cx = Mathf.RoundToInt(local.x / spacing);
            int cz = Mathf.RoundToInt(local.z / spacing);
            // The layer nearest the level, used as the top of the search; the voxelY >= level test
            // below drops it when it rounds up past the level.
            int layer = Mathf.RoundToInt((level - heightLimits.x) / spacing);

            int best = -1;
            // Starting at the squared reach rejects the corners of the search box that lie outside
            // the sphere of radius waterSeedReach.
            float bestDistance = waterSeedReach * waterSeedReach;

            for (int z = Mathf.Max(0, cz - reach); z <= Mathf.Min(cells, cz + reach); z++)
            {
                for (int x = Mathf.Max(0, cx - reach); x <= Mathf.Min(cells, cx + reach); x++)
                {
                    // Layers 1 to m_Layers - 2 only: the bottom layer is always solid and the top
                    // layer is never below any accepted level.
                    for (int y = Mathf.Max(1, layer - reach); y <= Mathf.Min(m_Layers - 2, layer); y++)
                    {
                        // At or above the surface, or solid ground - there's nothing to fill.
                        float voxelY = LayerHeight(y);
                        int voxel = Index(x, y, z);
                        if (voxelY >= level || m_Density[voxel] > 0f) continue;

                        float ox = x * spacing - local.x;
                        float oy = voxelY - local.y;
                        float oz = z * spacing - local.z;
                        float distance = ox * ox + oy * oy + oz * oz;
                        // A later voxel at exactly the best distance replaces the earlier one,
                        // since only strictly farther ones are skipped.
                        if (distance > bestDistance) continue;

                        best = voxel;
                        bestDistance = distance;
                    }
                }
            }

            return best;
        }

        // Walks the empty voxels out from the seed for as long as they're below `level`, collecting
        // them in `m_Filled`. Hitting the edge of the grid means the body isn't enclosed and isn't
        // worth keeping.
        private bool Fill(int seed, float level)
        {
            // Both collections are reused between calls, so they are emptied first.
            m_Filled.Clear();
            m_FillQueue.Clear();

            int layer, x, z;
            Coordinates(seed, out x, out layer, out z);
            // A solid seed or one at or above the level fails at once with m_Filled empty.
            if (m_Density[seed] > 0f || LayerHeight(layer) >= level) return false;

            // When the stamp would reach int.MaxValue the stamps are wiped and counting restarts
            // at 1, so no stale entry can match the new stamp.
            if (++m_Stamp == int.MaxValue)
            {
                Array.Clear(m_FillStamp, 0, m_FillStamp.Length);
                m_Stamp = 1;
            }
            // Highest layer strictly below the level; e.g. level 0.3 with the defaults gives
            // ceil(13.2) - 1 = 13 (height 0.25), while level exactly 0.25 gives 12 because layer
            // 13 is not below it.
            int top = Mathf.Min(m_Layers - 2,
                Mathf.CeilToInt((level - heightLimits.x) / Spacing) - 1);
            // Index distance between neighbouring z rows; m_Layers alone is the step between
            // neighbouring x columns.
            int stride = Resolution * m_Layers;
            m_FillStamp[seed] = m_Stamp;
            m_FillQueue.Enqueue(seed);

            while (m_FillQueue.Count > 0)
            {
                int i = m_FillQueue.Dequeue();
                m_Filled.Add(i);
                Coordinates(i, out x, out layer, out z);
                // Reaching a border column means the water could run off the grid, so the fill
                // fails; returning before the visits below also keeps the ±x and ±z neighbour
                // indices inside the array.
                if (x == 0 || z == 0 || x == cells || z == cells) return false;

                Visit(i - m_Layers);
                Visit(i + m_Layers);
                Visit(i - stride);
                Visit(i + stride);
                // Layer 0 is never visited, as it is always solid.
                if (layer > 1) Visit(i - 1);
                // Stopping at `top` keeps the flood below the lake's level.
                if (layer < top) Visit(i + 1);
            }
            return true;
        }

        private void Visit(int i)
        {
            // Stamping before enqueueing means each open voxel enters the queue once.
            if (m_FillStamp[i] == m_Stamp || m_Density[i] > 0f) return;
            m_FillStamp[i] = m_Stamp;
            m_FillQueue.Enqueue(i);
        }

        /// <summary>
        /// Inverse of Index: y varies fastest, then x, then z; e.g. with 37 layers and Resolution
        /// 201, i = (z * 201 + x) * 37 + y.
        /// </summary>
        private void Coordinates(int i, out int x, out int y, out int z)
        {
            y = i % m_Layers;
            int column = i / m_Layers;
            x = column % Resolution;
            z = column / Resolution;
        }

        // Floods every lake again after the ground's shape has - or might have - changed, and drops
        // the ones that no longer hold.
        //
        // Lakes are settled one at a time, highest first, and never into one another: a lake whose
        // seed is already wet from a higher one is taken back, as is one that now runs off the edge.
        private void RefillWater()
        {
            // The two wet maps swap so last run's map survives for FindSeed while the new one is
            // cleared and written below.
            var previous = m_WaterId;
            m_WaterId = m_PreviousWaterId;
            m_PreviousWaterId = previous;
            Array.Clear(m_WaterId, 0, m_WaterId.Length);

            // Higher lakes claim their voxels first; a lower lake whose seed they already cover is
            // dropped rather than merged.
            m_Water.Sort((a, b) => b.level.CompareTo(a.level));
            for (int i = 0; i < m_Water.Count; i++)
            {
                var body = m_Water[i];
                int seed = FindSeed(body);
                // A lake is dropped when no open seed is found, when a higher lake already wets
                // its seed, or when its flood reaches the grid edge.
                if (seed < 0 || m_WaterId[seed] != 0 || !Fill(seed, body.level))
                {
                    // The decrement keeps the loop on the element that moved into slot i.
                    m_Water.RemoveAt(i--);
                    continue;
                }

                // The seed's coordinates are written back so the next refill searches from here.
                Coordinates(seed, out body.x, out body.y, out body.z);
                m_Water[i] = body;
                foreach (int voxel in m_Filled)
                    m_WaterId[voxel] = body.id;
            }

            RebuildWaterMesh();
        }

        // An empty voxel to flood the lake from: near where it was last seeded if the ground there
        // is still open, otherwise anywhere it was wet last time and still is open below its level.
        private int FindSeed(WaterBody body)
        {
            // The stored layer is clamped to the inner layers before use.
            int layer = Mathf.Clamp(body.y, 1, m_Layers - 2);
            if (LayerHeight(layer) < body.level)
            {
                // Rings 0, 1 and 2 scan squares of half-width 0, 1 and 2 around the old seed at
                // its layer, returning the first open voxel in z-then-x order.
                for (int ring = 0; ring <= 2; ring++)
                    for (int z = Mathf.Max(0, body.z - ring); z <= Mathf.Min(cells, body.z + ring); z++)
                        for (int x = Mathf.Max(0, body.x - ring); x <= Mathf.Min(cells, body.x + ring); x++)
                        {
                            int voxel = Index(x, layer, z);
                            if (m_Density[voxel] <= 0f) return voxel;
                        }
            }

            // Fallback: the first voxel, in index order, that this lake wetted last time and that
            // is still open and below its level.
            for (int i = 0; i < m_PreviousWaterId.Length; i++)
            {
                if (m_PreviousWaterId[i] == body.id && m_Density[i] <= 0f && LayerHeight(i % m_Layers) < body.level)
                    return i;
            }
            return -1;
        }

        private void BuildWater()
        {
            // The three water maps match the density grid one entry per voxel.
            int voxelCount = m_Density.Length;
            m_WaterId = new int[voxelCount];
            m_PreviousWaterId = new int[voxelCount];
            m_FillStamp = new int[voxelCount];

            m_WaterTriangles = new List<int>[k_WaterTypes];
            for (int i = 0; i < k_WaterTypes; i++)
                m_WaterTriangles[i] = new List<int>();

            // A child on this object's layer; SetParent without keeping world position puts its
            // mesh in this object's space.
            var holder = new GameObject("Water") { layer = gameObject.layer };
            holder.transform.SetParent(transform, false);
            m_WaterMesh = new Mesh
            {
                name = "Water",
                subMeshCount = k_WaterTypes,
            };
            // Marked dynamic because it is rebuilt after every commit.
            m_WaterMesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = m_WaterMesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            var materials = new Material[k_WaterTypes];
            for (int i = 0; i < k_WaterTypes; i++)
                materials[i] = i < waterMaterials.Length ? waterMaterials[i] : null;
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Linear search by id over the current lakes.
        /// </summary>
        private bool FindLake(int id, out WaterBody body)
        {
            foreach (var candidate in m_Water)
                if (candidate.id == id) { body = candidate; return true; }
            body = default;
            return false;
        }

        // Which lake's surface the point is under, if any, with that lake's level in world space.
        public bool TryGetWater(Vector3 point, out float level, out WaterType type)
        {
            level = 0f;
            type = WaterType.Clear;
            if (m_Water.Count == 0) return false;

            var local = point - Origin;
            // Nearest node horizontally, and the layer at or below the point vertically.
            int cx = Mathf.RoundToInt(local.x / Spacing);
            int cz = Mathf.RoundToInt(local.z / Spacing);
            int y = Mathf.FloorToInt((local.y - heightLimits.x) / Spacing);

            // Points outside the grid are never under water.
            if (cx < 0 || cz < 0 || cx > cells || cz > cells || y < 0 || y >= m_Layers) return false;

            int id = m_WaterId[Index(cx, y, cz)];
            // A point at or above the lake's level is above the surface even when its voxel is
            // wet.
            if (id == 0 || !FindLake(id, out var body) || local.y >= body.level) return false;

            level = Origin.y + body.level;
            type = body.type;
            return true;
        }

        // The first lake found wet in the voxels around the point, looking at its layer and the two
        // above it, or 0.
        private int LakeAt(Vector3 point)
        {
            // With no lakes the wet map is not consulted.
            if (m_Water.Count == 0) return 0;

            var local = point - Origin;
            float u = local.x / Spacing;
            float v = local.z / Spacing;
            int y = Mathf.FloorToInt((local.y - heightLimits.x) / Spacing);
            // The 2x2 columns around the point start at the floored node, unlike TryGetWater's
            // rounding.
            int x0 = Mathf.FloorToInt(u), z0 = Mathf.FloorToInt(v);

            // Because the point's layer and the two above it are checked, a point on a lake bed,
            // where Raycast stops since it tests only density, still finds the water over it.
            for (int dy = 0; dy <= 2; dy++)
            {
                int yy = y + dy;
                if (yy < 0 || yy >= m_Layers) continue;
                for (int dz = 0; dz <= 1; dz++)
                {
                    for (int dx = 0; dx <= 1; dx++)
                    {
                        int xx = x0 + dx, zz = z0 + dz;
                        if (xx < 0 || zz < 0 || xx > cells || zz > cells) continue;
                        int id = m_WaterId[Index(xx, yy, zz)];
                        if (id != 0) return id;
                    }
                }
            }
            return 0;
        }

        public bool IsUnderWater(Vector3 point) => LakeAt(point) != 0;

        // Pours water in where the tool points, with its level at the point's height. The lake
        // is only kept if the space it floods is enclosed.
        public WaterResult AddWater(Vector3 point, WaterType type = WaterType.Clear)
        {
            // A running stroke is closed first so its undo step comes before this one.
            if (m_Stroking) EndStroke();

            // Level in this object's height frame, capped at the second-highest layer so the top
            // layer stays dry.
            float level = Mathf.Min(point.y - Origin.y, LayerHeight(m_Layers - 2));
            int seed = FindLowerVoxel(point, level);
            // NoHole when no open voxel below the level lies within waterSeedReach.
            if (seed < 0) return WaterResult.NoHole;
            // A seed already under a lake at least this high has nothing left to fill.
            if (m_WaterId[seed] != 0 && FindLake(m_WaterId[seed], out var wet) && wet.level >= level) return WaterResult.NoHole;

            // This fill is a trial: it rejects lakes that reach the grid edge before anything
            // changes; RefillWater floods all lakes again below.
            if (!Fill(seed, level)) return WaterResult.Overflows;

            // The undo step holds only the lake list, so undoing it restores lakes without
            // touching the ground.
            PushUndo(new UndoStep { water = m_Water.ToArray() });
            Coordinates(seed, out int x, out int y, out int z);
            m_Water.Add(new WaterBody
            {
                id = m_NextWaterId++,
                x = x, y = y, z = z,
                level = level,
                type = type,
            });
            RefillWater();
            return WaterResult.Filled;
        }

        // Takes out the whole lake the point is in, as one undoable step.
        public bool RemoveWater(Vector3 point)
        {
            if (m_Stroking) EndStroke();

            // LakeAt checks upwards from the point, so pointing at the bed of a lake picks that
            // lake.
            int id = LakeAt(point);
            if (id == 0) return false;

            // Undo puts the whole list back, including the removed lake.
            PushUndo(new UndoStep { water = m_Water.ToArray() });
            m_Water.RemoveAll(body => body.id == id);
            RefillWater();
            return true;
        }

        /// <summary>
        /// Densities live in -1..1 (ClampVoxel); Capture maps -k_MaxDensity to byte 0 and
        /// +k_MaxDensity to byte 255.
        /// </summary>
        private const float k_MaxDensity = 1f;

        // --- Grid ---

        public Material material;
        [Tooltip("Terrain the game starts with (a .ccs). None starts flat.")]
        public TextAsset startTerrain;
        [Tooltip("Width and depth of the terrain, in meters. It's centered on this object.")]
        public float size = 50f;
        /// <summary>
        /// With the defaults, 50 m over 200 cells gives 0.25 m between voxels and 201 nodes per
        /// side.
        /// </summary>
        [Tooltip("Grid cells along each side. Voxels are size / cells apart, up and down too.")]
        public int cells = 200;
        /// <summary>
        /// Awake falls back to one chunk covering the whole grid when this does not divide cells.
        /// </summary>
        [Tooltip("Grid cells along each side of a chunk. Must divide the cell count.")]
        public int chunkCells = 25;
        [Tooltip("Lowest and highest the ground can go, in meters.")]
        public Vector2 heightLimits = new Vector2(-3f, 6f);
        /// <summary>
        /// PushUndo keeps at least one step even when this is zero or negative.
        /// </summary>
        [Tooltip("Strokes that can be undone.")]
        public int undoSteps = 20;

        /// <summary>
        /// Rendering and collision state of one square of chunkCells by chunkCells cells.
        /// </summary>
        private class Chunk
        {
            public Mesh mesh;
            public MeshCollider collider;
            /// <summary>
            /// Set by MarkDirty and cleared when RebuildMesh runs, in LateUpdate or Committed.
            /// </summary>
            public bool meshDirty;
            /// <summary>
            /// Cleared only in Committed, so colliders keep their old shape until a stroke ends.
            /// </summary>
            public bool colliderDirty;
        }

        // Corner pairs of a cell's twelve edges; a corner's bits are its x, y and z offsets.
        private static readonly int[] k_EdgeA = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
        /// <summary>
        /// Edges 0-3 run along x, 4-7 along y and 8-11 along z; RebuildMesh loads corner c from the
        /// voxel offset by those bits, so the numbering matches.
        /// </summary>
        private static readonly int[] k_EdgeB = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };

        /// <summary>
        /// Voxel layers per column; with the defaults, (6 - -3) / 0.25 = 36 steps gives 37 layers.
        /// </summary>
        private int m_Layers;
        /// <summary>
        /// One column of m_Layers floats per node, columns stored x-major within each z row (see
        /// Index).
        /// </summary>
        private float[] m_Density;
        /// <summary>
        /// Four bytes per voxel, starting at voxel * k_PaintChannels.
        /// </summary>
        private byte[] m_Paint;
        /// <summary>
        /// Per column, the height of the topmost solid-to-air crossing in this object's frame, kept
        /// current by RecomputeTop for HeightAt.
        /// </summary>
        private float[] m_Top;
        /// <summary>
        /// The density column of flat ground at height 0: -LayerHeight(y) clamped, so the layer at
        /// -0.25 holds 0.25 and the one at +0.25 holds -0.25.
        /// </summary>
        private float[] m_FlatColumn;
        private Chunk[] m_Chunks;
        private int m_ChunksPerSide;

        private bool m_Stroking;
        private float[] m_StrokeDensity;
        private byte[] m_StrokePaint;
        /// <summary>
        /// Inclusive column rectangle edited since the last commit; MaxValue minimum and MinValue
        /// maximum mean nothing is dirty.
        /// </summary>
        private int m_DirtyX0, m_DirtyZ0, m_DirtyX1, m_DirtyZ1;
        /// <summary>
        /// Where the stroke began, relative to Origin; the flatten tools level to the plane through
        /// it.
        /// </summary>
        private Vector3 m_StrokeStart;
        private Vector3 m_StrokeNormal;

        private readonly List<Vector3> m_MeshVertices = new List<Vector3>();
        private readonly List<Vector3> m_MeshNormals = new List<Vector3>();
        private readonly List<Color32> m_MeshColors = new List<Color32>();
        private readonly List<int> m_MeshTriangles = new List<int>();
        /// <summary>
        /// Maps each cell of the chunk being meshed to its vertex index, or -1; grown as needed and
        /// shared by all chunks.
        /// </summary>
        private int[] m_CellVertex = new int[0];
        private readonly float[] m_Corner = new float[8];
        /// <summary>
        /// Copy of densities that smoothing reads from; allocated on first use.
        /// </summary>
        private float[] m_Scratch = new float[0];

        /// <summary>
        /// Increments on every commit, so callers can tell whether the terrain changed since they
        /// last looked.
        /// </summary>
        public int Version { get; private set; }
        public bool Stroking => m_Stroking;
        public bool CanUndo => m_Undo.Count > 0;
        public int Resolution => cells + 1;
        public int Layers => m_Layers;
        public float Spacing => size / cells;

        // Flat, unpainted and dry.
        public bool IsDefault
        {
            get
            {
                if (m_Water.Count > 0) return false;
                // Exact float comparison of every column with the flat column.
                for (int column = 0; column < m_Density.Length; column += m_Layers)
                    for (int y = 0; y < m_Layers; y++)
                        if (m_Density[column + y] != m_FlatColumn[y]) return false;
                foreach (byte paint in m_Paint)
                    if (paint != 0) return false;
                return true;
            }
        }

        /// <summary>
        /// World position of the grid's corner node column (x = 0, z = 0) at this object's height;
        /// LayerHeight values are added to its y.
        /// </summary>
        private Vector3 Origin => transform.position - new Vector3(size * 0.5f, 0f, size * 0.5f);

        /// <summary>
        /// y is fastest, so a column's layers are contiguous and a z row of columns is one
        /// contiguous block.
        /// </summary>
        private int Index(int x, int y, int z) => (z * Resolution + x) * m_Layers + y;

        /// <summary>
        /// Relative to this object's height; layer 0 sits on heightLimits.x.
        /// </summary>
        private float LayerHeight(int y) => heightLimits.x + y * Spacing;

        private void Awake()
        {
            // Falls back to a single chunk when the chunk size does not divide the grid.
            if (cells % chunkCells != 0) chunkCells = cells;
            int resolution = Resolution;
            // The small subtraction keeps a range that is an exact multiple of the spacing from
            // gaining an extra layer through float error.
            m_Layers = Mathf.CeilToInt((heightLimits.y - heightLimits.x) / Spacing - 0.0001f) + 1;

            m_FlatColumn = new float[m_Layers];
            for (int y = 0; y < m_Layers; y++)
                m_FlatColumn[y] = ClampVoxel(y, -LayerHeight(y));

            // One float per voxel: Resolution² columns of m_Layers each.
            m_Density = new float[resolution * resolution * m_Layers];
            m_Paint = new byte[m_Density.Length * k_PaintChannels];
            m_Top = new float[resolution * resolution];
            // The arrays must exist before FillFlat writes them, BuildChunks meshes them and
            // BuildWater sizes its maps from m_Density.
            FillFlat();
            BuildChunks();
            BuildWater();

            // The start terrain is a JSON scenery save whose terrain field is loaded; any failure
            // is logged and the ground is flattened instead.
            if (startTerrain != null)
            {
                try
                {
                    var save = JsonUtility.FromJson<ScenerySave>(startTerrain.text);
                    Load(save != null ? save.terrain : null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Clear();
                }
            }
        }

        private void OnEnable()
        {
            Active = this;
        }

        private void OnDisable()
        {
            if (Active == this) Active = null;
        }

        // Teleporting lands on the chunks' colliders, which only exist once Awake has run.
        private void Start()
        {
            // Puts every chunk collider into the teleportation area's list, including chunks whose
            // collider has no mesh yet.
            if (TryGetComponent<TeleportationArea>(out var area))
            {
                area.enabled = false;
                area.colliders.Clear();
                foreach (var chunk in m_Chunks)
                    area.colliders.Add(chunk.collider);
                area.enabled = true;
            }
        }

        private void OnDestroy()
        {
            // Chunk and water meshes were created in code, so they are destroyed here; their
            // holder objects are children of this one.
            if (m_Chunks != null)
            {
                foreach (var chunk in m_Chunks)
                    if (chunk.mesh != null) Destroy(chunk.mesh);
            }
            if (m_WaterMesh != null) Destroy(m_WaterMesh);
        }

        // Meshes follow a stroke every frame; colliders wait for it to be committed.
        private void LateUpdate()
        {
            // Only meshes are redrawn per frame; colliders and water wait for Committed.
            for (int i = 0; i < m_Chunks.Length; i++)
                if (m_Chunks[i].meshDirty) RebuildMesh(i);
        }

        private float ClampVoxel(int y, float density)
        {
            // Keeps the layer rule from the class comment: the bottom layer is pinned solid at 1,
            // the top layer pinned to air at -1, everything else clamped to -1..1.
            if (y == 0) return 1f;
            if (y == m_Layers - 1) return -1f;
            return Mathf.Clamp(density, -1f, 1f);
        }

        private void FillFlat()
        {
            for (int column = 0; column < m_Density.Length; column += m_Layers)
                Array.Copy(m_FlatColumn, 0, m_Density, column, m_Layers);
            Array.Clear(m_Paint, 0, m_Paint.Length);
            RecomputeTop(0, 0, cells, cells);
        }

        // --- Queries ---

        // Trilinear density at a world point: solid below the grid, air above it.
        public float DensityAt(Vector3 point)
        {
            var origin = Origin;
            // Fractional layer of the point; e.g. 0.1 m above layer 13 at spacing 0.25 gives fy =
            // 13.4, so y = 13 and ty = 0.4.
            float fy = (point.y - origin.y - heightLimits.x) / Spacing;
            // At or below the bottom layer counts as solid, at or above the top layer as air.
            if (fy <= 0f) return 1f;
            if (fy >= m_Layers - 1) return -1f;

            // Clamping makes points off the grid read the edge columns' densities.
            float fx = Mathf.Clamp((point.x - origin.x) / Spacing, 0f, cells);
            float fz = Mathf.Clamp((point.z - origin.z) / Spacing, 0f, cells);
            // The cell index stops at cells - 1 so x + 1 stays in range; at the far edge fx =
            // cells gives x = cells - 1 and tx = 1.
            int x = Mathf.Min((int)fx, cells - 1);
            int y = Mathf.Min((int)fy, m_Layers - 2);
            int z = Mathf.Min((int)fz, cells - 1);
            float tx = fx - x, ty = fy - y, tz = fz - z;

            int i00 = Index(x, y, z);
            // +m_Layers is the next x column, +Resolution * m_Layers the next z row and +1 the
            // layer above.
            int i10 = i00 + m_Layers;
            int i01 = i00 + Resolution * m_Layers;
            int i11 = i01 + m_Layers;
            float below = Mathf.Lerp(
                Mathf.Lerp(m_Density[i00], m_Density[i10], tx),
                Mathf.Lerp(m_Density[i01], m_Density[i11], tx), tz);
            float above = Mathf.Lerp(
                Mathf.Lerp(m_Density[i00 + 1], m_Density[i10 + 1], tx),
                Mathf.Lerp(m_Density[i01 + 1], m_Density[i11 + 1], tx), tz);
            return Mathf.Lerp(below, above, ty);
        }

        public bool IsInside(Vector3 point) => DensityAt(point) > 0f;

        // Height of the topmost surface at a world position.
        public float HeightAt(float x, float z)
        {
            var origin = Origin;
            // Positions off the grid clamp to the edge, and the result is a bilinear blend of the
            // four surrounding columns' top heights.
            float fx = Mathf.Clamp((x - origin.x) / Spacing, 0f, cells);
            float fz = Mathf.Clamp((z - origin.z) / Spacing, 0f, cells);
            int cx = Mathf.Min((int)fx, cells - 1);
            int cz = Mathf.Min((int)fz, cells - 1);
            float tx = fx - cx, tz = fz - cz;
            int resolution = Resolution;
            float near = Mathf.Lerp(m_Top[cz * resolution + cx], m_Top[cz * resolution + cx + 1], tx);
            float far = Mathf.Lerp(m_Top[(cz + 1) * resolution + cx], m_Top[(cz + 1) * resolution + cx + 1], tx);
            return origin.y + Mathf.Lerp(near, far, tz);
        }

        // Height of the ground a point at this height would stand on, which may be a cave floor
        // rather than the top surface.
        public float GroundBelow(float x, float y, float z)
        {
            var origin = Origin;
            float fx = Mathf.Clamp((x - origin.x) / Spacing, 0f, cells);
            float fz = Mathf.Clamp((z - origin.z) / Spacing, 0f, cells);
            // Fractional layer of the point, which ColumnGround uses to decide whether the point
            // is in air or inside the ground.
            float layer = (y - origin.y - heightLimits.x) / Spacing;
            int cx = Mathf.Min((int)fx, cells - 1);
            int cz = Mathf.Min((int)fz, cells - 1);
            float tx = fx - cx, tz = fz - cz;
            // Each of the four columns may find a different surface, such as a cave floor in one
            // and the top in another, and the results are blended bilinearly.
            float near = Mathf.Lerp(ColumnGround(cx, cz, layer), ColumnGround(cx + 1, cz, layer), tx);
            float far = Mathf.Lerp(ColumnGround(cx, cz + 1, layer), ColumnGround(cx + 1, cz + 1, layer), tx);
            return origin.y + Mathf.Lerp(near, far, tz);
        }

        // In one column: from a point in air, the surface below it; from a point inside the ground,
        // the surface above it.
        private float ColumnGround(int x, int z, float layer)
        {
            int column = Index(x, 0, z);
            // At or above the top layer the answer is the top surface.
            if (layer >= m_Layers - 1) return SurfaceDown(column, m_Layers - 1);
            if (layer <= 0f) layer = 0f;

            int y = Mathf.Min((int)layer, m_Layers - 2);
            // The density interpolated at the point decides the case: air walks down from the
            // layer above the point.
            if (Mathf.Lerp(m_Density[column + y], m_Density[column + y + 1], layer - y) <= 0f)
                return SurfaceDown(column, y + 1);

            // Inside the ground, walk up to the first air voxel and interpolate where the density
            // crosses zero; e.g. 0.2 below and -0.6 above gives LayerHeight + 0.25 spacing.
            for (int above = y + 1; above < m_Layers; above++)
            {
                float density = m_Density[column + above];
                if (density <= 0f)
                {
                    float solid = m_Density[column + above - 1];
                    return LayerHeight(above - 1) + solid / (solid - density) * Spacing;
                }
            }
            return LayerHeight(m_Layers - 1);
        }

        // The first crossing from solid to air found walking down the column from `from`.
        private float SurfaceDown(int column, int from)
        {
            // Stops above layer 0, as each step reads the voxel below.
            for (int y = Mathf.Min(from, m_Layers - 1); y > 0; y--)
            {
                float air = m_Density[column + y];
                float solid = m_Density[column + y - 1];
                // A crossing is only a solid voxel under an air voxel; the height is where the
                // linear blend between them reaches zero.
                if (solid > 0f && air <= 0f)
                    return LayerHeight(y - 1) + solid / (solid - air) * Spacing;
            }
            // With no crossing, the column reports the bottom of the grid.
            return LayerHeight(0);
        }

        private void RecomputeTop(int x0, int z0, int x1, int z1)
        {
            // The rectangle is clamped to the grid, so callers may pass ranges that run past it.
            x0 = Mathf.Max(0, x0);
            z0 = Mathf.Max(0, z0);
            x1 = Mathf.Min(cells, x1);
            z1 = Mathf.Min(cells, z1);
            int resolution = Resolution;
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    m_Top[z * resolution + x] = SurfaceDown(Index(x, 0, z), m_Layers - 1);
        }

        // Outward surface normal from the density gradient, sampled `reach` away on each axis.
        public Vector3 NormalAt(Vector3 point, float reach)
        {
            // Sampling less than one spacing apart would fall inside a single trilinear cell, so
            // the reach is at least one spacing.
            reach = Mathf.Max(reach, Spacing);
            var gradient = new Vector3(
                DensityAt(point + Vector3.right * reach) - DensityAt(point - Vector3.right * reach),
                DensityAt(point + Vector3.up * reach) - DensityAt(point - Vector3.up * reach),
                DensityAt(point + Vector3.forward * reach) - DensityAt(point - Vector3.forward * reach));
            // Density rises into the ground, so the outward normal is the negated gradient; a
            // vanishing gradient falls back to straight up.
            return gradient.sqrMagnitude > 1e-10f ? -gradient.normalized : Vector3.up;
        }

        // Marches along the ray until it enters the ground over the grid, then narrows the hit down
        // by bisection. Steps grow with distance. A ray starting inside the ground hits nothing.
        public bool Raycast(Ray ray, float maxDistance, out Vector3 point)
        {
            point = default;
            // Marching starts at half a voxel; the step grows with distance below.
            float step = Spacing * 0.5f;
            if (DensityAt(ray.origin) > 0f) return false;

            var origin = Origin;
            float distance = step;
            while (distance <= maxDistance)
            {
                var sample = ray.GetPoint(distance);
                // Off the grid DensityAt repeats the edge columns, so without this test a ray
                // passing outside the park could hit ground that isn't drawn.
                bool overGrid = !(sample.x < origin.x || sample.z < origin.z ||
                                  sample.x > origin.x + size || sample.z > origin.z + size);
                if (overGrid && DensityAt(sample) > 0f)
                {
                    // The hit lies between the last air sample and this solid one; `step` is still
                    // the amount just added.
                    float near = distance - step;
                    float far = distance;
                    // Twelve halvings shrink the bracket 4096 times, e.g. from 0.125 m to about
                    // 0.00003 m.
                    for (int i = 0; i < 12; i++)
                    {
                        float middle = (near + far) * 0.5f;
                        if (DensityAt(ray.GetPoint(middle)) > 0f) far = middle;
                        else near = middle;
                    }
                    point = ray.GetPoint((near + far) * 0.5f);
                    return true;
                }
                // Past the start the step is 1% of the distance, never under half a voxel; at 20 m
                // it is 0.2 m.
                step = Mathf.Max(Spacing * 0.5f, distance * 0.01f);
                distance += step;
            }
            return false;
        }

        // --- Sculpting ---

        // A stroke keeps a copy of the grid and the lakes from before it, so the whole stroke
        // undoes as one step. The flatten tools level to the plane through where it began.
        public void BeginStroke(Vector3 point, float radius)
        {
            // A new stroke first commits any open one.
            if (m_Stroking) EndStroke();
            m_Stroking = true;
            // The snapshot buffers are allocated on the first stroke and reused after.
            if (m_StrokeDensity == null) m_StrokeDensity = new float[m_Density.Length];
            if (m_StrokePaint == null) m_StrokePaint = new byte[m_Paint.Length];
            // The whole grid and paint are copied at each stroke start; EndStroke keeps only the
            // dirty rectangle of this copy.
            Array.Copy(m_Density, m_StrokeDensity, m_Density.Length);
            Array.Copy(m_Paint, m_StrokePaint, m_Paint.Length);
            // Empty dirty rectangle, in the form MarkDirty widens and EndStroke tests.
            m_DirtyX0 = m_DirtyZ0 = int.MaxValue;
            m_DirtyX1 = m_DirtyZ1 = int.MinValue;
            m_StrokeStart = point - Origin;
            // Sampled at half the brush radius, so the surface flatten plane follows the ground's
            // average slope.
            m_StrokeNormal = NormalAt(point, radius * 0.5f);
            m_StrokeWater = m_Water.ToArray();
        }

        // One frame of a tool: a sphere of `radius` around `center` (a cylinder reaching twice as
        // far up and down for the flatten tools), weighted to fall off smoothly towards its edge.
        public void Apply(TerrainTool tool, Vector3 center, float radius, float strength, GroundType paint, float deltaTime)
        {
            // The first Apply starts a stroke at this point.
            if (!m_Stroking) BeginStroke(center, radius);

            var local = center - Origin;
            float spacing = Spacing;
            bool flatten = tool == TerrainTool.FlattenHorizon || tool == TerrainTool.FlattenSurface;
            // Half-height of the affected region: equal to the radius for a sphere, twice it for
            // the flatten cylinder.
            float height = flatten ? radius * 2f : radius;

            // The voxel box around the brush, clamped to the grid; it is empty when the brush lies
            // entirely off the grid.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((local.x - radius) / spacing));
            int x1 = Mathf.Min(cells, Mathf.CeilToInt((local.x + radius) / spacing));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((local.z - radius) / spacing));
            int z1 = Mathf.Min(cells, Mathf.CeilToInt((local.z + radius) / spacing));
            int y0 = Mathf.Max(0, Mathf.FloorToInt((local.y - height - heightLimits.x) / spacing));
            int y1 = Mathf.Min(m_Layers - 1, Mathf.CeilToInt((local.y + height - heightLimits.x) / spacing));
            if (x0 > x1 || z0 > z1 || y0 > y1) return;

            // Neighbour distance for smoothing, about a fifth of the radius in voxels and held to
            // 1..4; e.g. radius 2 at spacing 0.25 gives 2.
            int smoothReach = Mathf.Clamp(Mathf.RoundToInt(radius * 0.2f / spacing), 1, 4);
            if (tool == TerrainTool.Smooth)
                CopyForSmoothing(x0 - smoothReach, z0 - smoothReach, x1 + smoothReach, z1 + smoothReach);

            // Density change per second at the brush center for push and pull.
            float push = radius * 0.6f * strength;
            // Fraction of the way to the target moved this frame, independent of frame rate;
            // strength 1 at 60 fps gives 1 - e^-0.1, about 0.095.
            float ease = 1f - Mathf.Exp(-6f * strength * deltaTime);
            var start = m_StrokeStart;
            var normal = m_StrokeNormal;

            for (int z = z0; z <= z1; z++)
            {
                float wz = z * spacing;
                for (int x = x0; x <= x1; x++)
                {
                    float wx = x * spacing;
                    // Squared horizontal distance from the center, as a fraction of the squared
                    // radius.
                    float across = ((wx - local.x) * (wx - local.x) + (wz - local.z) * (wz - local.z)) / (radius * radius);
                    if (across >= 1f) continue;

                    int column = Index(x, 0, z);
                    for (int y = y0; y <= y1; y++)
                    {
                        float wy = LayerHeight(y);
                        float up = (wy - local.y) / height;
                        // Flatten uses the larger of the horizontal and vertical terms, which
                        // gives a cylinder; the other tools add them, which gives a sphere.
                        float distance = flatten ? Mathf.Max(across, up * up) : across + up * up;
                        if (distance >= 1f) continue;

                        // Squared falloff: 1 at the center, 0.25 at distance 0.5 and 0 at the
                        // edge.
                        float falloff = (1f - distance) * (1f - distance);
                        int voxel = column + y;
                        float value = m_Density[voxel];
                        switch (tool)
                        {
                            case TerrainTool.Push:
                                // Lowering density turns solid into air, so Push digs and Pull
                                // builds.
                                value -= push * falloff * deltaTime;
                                break;
                            case TerrainTool.Pull:
                                value += push * falloff * deltaTime;
                                break;
                            case TerrainTool.FlattenHorizon:
                                // Target density start.y - wy has the same form as the flat
                                // column, just shifted to the stroke's start height.
                                value = Mathf.Lerp(value, start.y - wy, ease * falloff);
                                break;
                            case TerrainTool.FlattenSurface:
                            {
                                // Negated signed distance from the plane through the stroke start,
                                // so points on the opposite side from the normal become solid.
                                float plane = -(normal.x * (wx - start.x) + normal.y * (wy - start.y) + normal.z * (wz - start.z));
                                value = Mathf.Lerp(value, plane, ease * falloff);
                                break;
                            }
                            case TerrainTool.Smooth:
                                value = Mathf.Lerp(value, SmoothedAt(x, y, z, smoothReach), ease * falloff);
                                break;
                            case TerrainTool.Paint:
                                // Paint changes only the paint bytes; `continue` skips the density
                                // write below.
                                PaintAt(voxel, paint, ease * falloff * 1.5f);
                                continue;
                        }
                        // Every density write goes through ClampVoxel, which keeps the bottom
                        // layer solid and the top layer empty.
                        m_Density[voxel] = ClampVoxel(y, value);
                    }
                }
            }

            // Painting leaves the shape alone, so top heights are recomputed only for the shaping
            // tools.
            if (tool != TerrainTool.Paint) RecomputeTop(x0, z0, x1, z1);
            MarkDirty(x0, z0, x1, z1);
        }

        // Smoothing reads from a copy, so voxels already smoothed this frame don't feed their
        // neighbours.
        private void CopyForSmoothing(int x0, int z0, int x1, int z1)
        {
            // Only the needed rectangle is copied; the rest of the scratch array may hold old
            // values.
            if (m_Scratch.Length != m_Density.Length) m_Scratch = new float[m_Density.Length];
            x0 = Mathf.Max(0, x0);
            z0 = Mathf.Max(0, z0);
            x1 = Mathf.Min(cells, x1);
            z1 = Mathf.Min(cells, z1);
            for (int z = z0; z <= z1; z++)
                Array.Copy(m_Density, Index(x0, 0, z), m_Scratch, Index(x0, 0, z), (x1 - x0 + 1) * m_Layers);
        }

        // Average of the voxel and the six `reach` away from it along the axes, clamped to the grid.
        private float SmoothedAt(int x, int y, int z, int reach)
        {
            // Horizontal neighbours are clamped to the grid edge, so edge voxels average partly
            // with themselves.
            int left = Index(Mathf.Max(x - reach, 0), y, z);
            int right = Index(Mathf.Min(x + reach, cells), y, z);
            int back = Index(x, y, Mathf.Max(z - reach, 0));
            int front = Index(x, y, Mathf.Min(z + reach, cells));
            int column = Index(x, 0, z);
            // Vertical neighbours come from the same column, clamped to the bottom and top layers.
            float below = m_Scratch[column + Mathf.Max(y - reach, 0)];
            float above = m_Scratch[column + Mathf.Min(y + reach, m_Layers - 1)];
            return (m_Scratch[column + y] + m_Scratch[left] + m_Scratch[right] + m_Scratch[back] + m_Scratch[front] + below + above) / 7f;
        }

        // Paint: four ground materials as 0..255 coverages per voxel; whatever isn't covered is the
        // bare ground. Ground type n (1 to 4) is channel n - 1.
        private const int k_PaintChannels = 4;

        // Moves every channel of the voxel towards the chosen type by `amount`, at least one step
        // once the amount is noticeable so a slow brush still gets all the way there.
        private void PaintAt(int voxel, GroundType type, float amount)
        {
            // Apply passes up to 1.5 times the falloff, so the amount is clamped to one full step.
            amount = Mathf.Clamp01(amount);
            int channel = voxel * k_PaintChannels;
            for (int c = 0; c < k_PaintChannels; c++)
            {
                // Only the chosen type's channel heads to 255; any type not in 1..4 fades every
                // channel to 0, giving bare ground.
                int target = (int)type == c + 1 ? 255 : 0;
                int current = m_Paint[channel + c];
                int step = Mathf.RoundToInt((target - current) * amount);
                // Rounding alone can stall: at 250 heading to 255 with amount 0.1 the step rounds
                // to 0, so it becomes +1.
                if (step == 0 && current != target && amount > 0.02f)
                    step = target > current ? 1 : -1;
                m_Paint[channel + c] = (byte)(current + step);
            }
        }

        public void EndStroke()
        {
            if (!m_Stroking) return;
            m_Stroking = false;
            // A stroke that touched no voxels leaves no undo step.
            if (m_DirtyX0 > m_DirtyX1) return;

            var step = new UndoStep
            {
                x0 = m_DirtyX0, z0 = m_DirtyZ0, x1 = m_DirtyX1, z1 = m_DirtyZ1,
                water = m_StrokeWater,
            };
            // Saves the pre-stroke snapshot, not the current grid, for the rectangle the stroke
            // touched.
            CopyRect(m_StrokeDensity, m_StrokePaint, step);
            PushUndo(step);
            Committed();
        }

        public void Undo()
        {
            if (m_Stroking) EndStroke();
            if (m_Undo.Count == 0) return;

            var step = m_Undo.Last.Value;
            m_Undo.RemoveLast();
            // The lake list is restored before the ground, and Committed or RefillWater floods it
            // again.
            m_Water.Clear();
            if (step.water != null) m_Water.AddRange(step.water);
            // A step with no densities changed only lakes.
            if (step.density == null)
            {
                RefillWater();
                return;
            }

            // Length of one z row of the rectangle in voxels.
            int width = (step.x1 - step.x0 + 1) * m_Layers;
            for (int z = step.z0; z <= step.z1; z++)
            {
                int row = (z - step.z0) * width;
                // Restores densities and paint row by row; paint rows are four bytes per voxel.
                Array.Copy(step.density, row, m_Density, Index(step.x0, 0, z), width);
                Array.Copy(step.paint, row * k_PaintChannels, m_Paint, Index(step.x0, 0, z) * k_PaintChannels, width * k_PaintChannels);
            }
            RecomputeTop(step.x0, step.z0, step.x1, step.z1);
            MarkDirty(step.x0, step.z0, step.x1, step.z1);
            Committed();
        }

        // Flattens everything, as one undoable step.
        public void ResetAll()
        {
            if (m_Stroking) EndStroke();
            // Nothing is pushed to history when the ground is already flat, unpainted and dry.
            if (IsDefault) return;

            // Saves the whole grid and the lakes, so the reset undoes in one step.
            var step = new UndoStep { x0 = 0, z0 = 0, x1 = cells, z1 = cells, water = m_Water.ToArray() };
            CopyRect(m_Density, m_Paint, step);
            PushUndo(step);
            Clear();
        }

        public void Clear()
        {
            // Drops any open stroke without saving an undo step; the history itself is kept.
            m_Stroking = false;
            m_Water.Clear();
            FillFlat();
            MarkDirty(0, 0, cells, cells);
            Committed();
        }

        // Fills the whole grid from a density function and, optionally, a ground type function,
        // both taking positions relative to this object. Clears the undo history and the water.
        public void Generate(Func<Vector3, float> density, Func<Vector3, GroundType> ground)
        {
            // History and lakes are dropped before the grid is overwritten.
            m_Undo.Clear();
            m_Water.Clear();
            float half = size * 0.5f;

            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                    for (int y = 0; y < m_Layers; y++)
                    {
                        // Positions relative to this object, centered on it horizontally.
                        var world = new Vector3(x * Spacing - half, LayerHeight(y), z * Spacing - half);
                        int entry = Index(x, y, z);
                        m_Density[entry] = ClampVoxel(y, density(world));
                        // With no ground function every voxel is unpainted.
                        var type = ground != null ? ground(world) : default(GroundType);
                        for (int c = 0; c < k_PaintChannels; c++)
                            m_Paint[entry * k_PaintChannels + c] = (int)type == c + 1 ? (byte)255 : (byte)0;
                    }

            RecomputeTop(0, 0, cells, cells);
            MarkDirty(0, 0, cells, cells);
            Committed();
        }

        // --- History ---

        private class UndoStep
        {
            /// <summary>
            /// Inclusive column rectangle; density holds (x1 - x0 + 1) * m_Layers floats per z row
            /// and paint four bytes per voxel.
            /// </summary>
            public int x0, z0, x1, z1;
            public float[] density;
            public byte[] paint;
            /// <summary>
            /// The whole lake list at the time of the step; null density marks a water-only step.
            /// </summary>
            public WaterBody[] water;
        }

        /// <summary>
        /// Oldest step first, newest last.
        /// </summary>
        private readonly LinkedList<UndoStep> m_Undo = new LinkedList<UndoStep>();

        private void CopyRect(float[] density, byte[] paint, UndoStep step)
        {
            // Copies the rectangle out of the given arrays row by row into new compact arrays in
            // the step.
            int width = (step.x1 - step.x0 + 1) * m_Layers;
            int depth = step.z1 - step.z0 + 1;
            step.density = new float[width * depth];
            step.paint = new byte[width * depth * k_PaintChannels];
            for (int z = step.z0; z <= step.z1; z++)
            {
                int row = (z - step.z0) * width;
                Array.Copy(density, Index(step.x0, 0, z), step.density, row, width);
                Array.Copy(paint, Index(step.x0, 0, z) * k_PaintChannels, step.paint, row * k_PaintChannels, width * k_PaintChannels);
            }
        }

        private void PushUndo(UndoStep step)
        {
            // Steps past the limit are dropped from the old end.
            m_Undo.AddLast(step);
            while (m_Undo.Count > Mathf.Max(1, undoSteps)) m_Undo.RemoveFirst();
        }

        private void MarkDirty(int x0, int z0, int x1, int z1)
        {
            // The stroke's dirty rectangle grows to cover this edit.
            m_DirtyX0 = Mathf.Min(m_DirtyX0, x0);
            m_DirtyZ0 = Mathf.Min(m_DirtyZ0, z0);
            m_DirtyX1 = Mathf.Max(m_DirtyX1, x1);
            m_DirtyZ1 = Mathf.Max(m_DirtyZ1, z1);

            // A chunk's mesh reads one block past its own range on the low side, so an edit on a
            // chunk edge changes the neighbouring chunk as well.
            int minCol = Mathf.Clamp((x0 - 1) / chunkCells, 0, m_ChunksPerSide - 1);
            int maxCol = Mathf.Clamp((x1 + 1) / chunkCells, 0, m_ChunksPerSide - 1);
            int minRow = Mathf.Clamp((z0 - 1) / chunkCells, 0, m_ChunksPerSide - 1);
            int maxRow = Mathf.Clamp((z1 + 1) / chunkCells, 0, m_ChunksPerSide - 1);
            for (int row = minRow; row <= maxRow; row++)
                for (int col = minCol; col <= maxCol; col++)
                {
                    var chunk = m_Chunks[row * m_ChunksPerSide + col];
                    chunk.meshDirty = true;
                    chunk.colliderDirty = true;
                }
        }

        private void Committed()
        {
            // Everything dirty is now committed, so the rectangle resets to empty.
            m_DirtyX0 = m_DirtyZ0 = int.MaxValue; m_DirtyX1 = m_DirtyZ1 = int.MinValue;
            for (int i = 0; i < m_Chunks.Length; i++)
            {
                var chunk = m_Chunks[i];
                if (chunk.meshDirty) RebuildMesh(i);
                if (chunk.colliderDirty)
                {
                    // Clearing first is what lets a chunk's mesh be emptied without the collider
                    // keeping the old geometry.
                    chunk.collider.sharedMesh = null;
                    // A chunk with no surface gets no collider mesh.
                    if (chunk.mesh.vertexCount > 0) chunk.collider.sharedMesh = chunk.mesh;
                    chunk.colliderDirty = false;
                }
            }
            // Every committed change floods the lakes again, since ground edits may open or close
            // them.
            RefillWater();
            Version++;
        }

        // --- Saving ---

        // The terrain as saved, or null while it's flat, unpainted and dry. Densities are stored a
        // byte each, gzipped.
        public TerrainSave Capture()
        {
            // A flat, unpainted, dry terrain saves as nothing.
            if (IsDefault) return null;
            var voxels = new byte[m_Density.Length];
            for (int i = 0; i < voxels.Length; i++)
                voxels[i] = (byte)Mathf.RoundToInt((m_Density[i] / k_MaxDensity * 0.5f + 0.5f) * 255f);
            // Size, layer count and height limits are stored so Load can resample onto a grid with
            // other settings.
            return new TerrainSave
            {
                size = size,
                resolution = Resolution,
                layers = m_Layers,
                minHeight = heightLimits.x,
                maxHeight = heightLimits.y,
                densityRange = k_MaxDensity,
                density = Pack(voxels),
                voxelPaint = Pack(m_Paint),
                water = CaptureWater(),
            };
        }

        // A saved lake holds the position of the voxel it was last seeded from, in meters relative
        // to this object, so it keeps its place in a grid of a different resolution.
        private WaterSave[] CaptureWater()
        {
            if (m_Water.Count == 0) return null;
            var saves = new WaterSave[m_Water.Count];
            float half = size * 0.5f;
            for (int i = 0; i < saves.Length; i++)
            {
                var body = m_Water[i];
                saves[i] = new WaterSave
                {
                    x = body.x * Spacing - half,
                    y = LayerHeight(body.y),
                    z = body.z * Spacing - half,
                    level = body.level,
                    type = body.type.ToString(),
                };
            }
            return saves;
        }

        private void LoadWater(WaterSave[] saves, bool heightmap)
        {
            // The wet map is cleared; Load's Committed floods the loaded lakes again.
            m_Water.Clear();
            Array.Clear(m_WaterId, 0, m_WaterId.Length);
            if (saves == null) return;

            float half = size * 0.5f;
            foreach (var save in saves)
            {
                if (save == null) continue;
                // Levels are capped at the second-highest layer, as AddWater does.
                float level = Mathf.Min(save.level, LayerHeight(m_Layers - 2));

                // Heightmap saves have no seed height to go by, so the seed is taken half a voxel
                // below the lake's level.
                float seedY = heightmap ? level - Spacing * 0.5f : save.y;
                WaterType type;
                m_Water.Add(new WaterBody
                {
                    id = m_NextWaterId++,
                    x = Mathf.Clamp(Mathf.RoundToInt((save.x + half) / Spacing), 0, cells),
                    y = Mathf.Clamp(Mathf.FloorToInt((seedY - heightLimits.x) / Spacing), 1, m_Layers - 2),
                    z = Mathf.Clamp(Mathf.RoundToInt((save.z + half) / Spacing), 0, cells),
                    level = level,
                    type = Enum.TryParse(save.type, out type) ? type : WaterType.Clear,
                });
            }
        }

        // Replaces the terrain with a saved one, resampled to this grid; null or an empty save
        // flattens it. Saves either hold voxels or, in the older form, one height per column.
        public void Load(TerrainSave save)
        {
            // History from before the load no longer applies and is dropped.
            m_Undo.Clear();
            // A save with fewer than two columns per side is treated as empty.
            if (save == null || save.resolution < 2)
            {
                Clear();
                return;
            }

            // The older heightmap form is recognized by having no voxel densities.
            bool heightmap = string.IsNullOrEmpty(save.density);
            if (heightmap) LoadHeightmap(save);
            else LoadVoxels(save);
            LoadWater(save.water, heightmap);

            RecomputeTop(0, 0, cells, cells);
            MarkDirty(0, 0, cells, cells);
            Committed();
        }

        // The saved grid's column nearest to column `x` of this one.
        private int SavedColumn(int x, float savedSize, int savedResolution)
        {
            // Maps by position from the center, so saves of another size stay centered; e.g. a 100
            // m save with 101 columns gives this grid's column 0 (at -25 m) saved column 25.
            // Beyond the save's extent the edge column repeats.
            return Mathf.Clamp(
                Mathf.RoundToInt((x * Spacing - size * 0.5f) / savedSize * (savedResolution - 1) + (savedResolution - 1) * 0.5f),
                0, savedResolution - 1);
        }

        private void LoadVoxels(TerrainSave save)
        {
            int savedResolution = save.resolution;
            int savedLayers = save.layers;
            byte[] density = Unpack(save.density);
            byte[] paint = string.IsNullOrEmpty(save.voxelPaint) ? new byte[0] : Unpack(save.voxelPaint);
            // A mismatched voxel count throws, which Awake catches and turns into flat ground.
            if (savedLayers < 2 || density.Length != savedResolution * savedResolution * savedLayers)
                throw new FormatException("terrain voxels are the wrong size");

            // Paint is used only when it holds exactly four bytes per saved voxel.
            bool hasPaint = paint.Length == density.Length * k_PaintChannels;
            // Saves without a density range are read as -1..1.
            float range = save.densityRange > 0f ? save.densityRange : 1f;
            float savedSpacing = (save.maxHeight - save.minHeight) / (savedLayers - 1);

            for (int z = 0; z <= cells; z++)
            {
                int savedZ = SavedColumn(z, save.size, savedResolution);
                for (int x = 0; x <= cells; x++)
                {
                    int savedX = SavedColumn(x, save.size, savedResolution);
                    int savedColumn = (savedZ * savedResolution + savedX) * savedLayers;
                    for (int y = 0; y < m_Layers; y++)
                    {
                        int voxel = Index(x, y, z);
                        // Where this layer's height falls in the saved column, in saved layers.
                        float savedY = (LayerHeight(y) - save.minHeight) / savedSpacing;
                        float value;
                        int source = -1;
                        // More than half a layer below the saved grid is solid, more than half a
                        // layer above it is air; otherwise the nearest saved layer is used.
                        if (savedY < -0.5f)
                        {
                            value = 1f;
                        }
                        else if (savedY > savedLayers - 0.5f)
                        {
                            value = -1f;
                        }
                        else
                        {
                            source = savedColumn + Mathf.Clamp(Mathf.RoundToInt(savedY), 0, savedLayers - 1);
                            // Byte 0 becomes -range and byte 255 becomes +range.
                            value = (density[source] / 255f * 2f - 1f) * range;
                        }
                        m_Density[voxel] = ClampVoxel(y, value);
                        for (int c = 0; c < k_PaintChannels; c++)
                            m_Paint[voxel * k_PaintChannels + c] = hasPaint && source >= 0 ? paint[source * k_PaintChannels + c] : (byte)0;
                    }
                }
            }
        }

        // Heights are 16-bit, low byte first, spread between the save's height limits.
        private void LoadHeightmap(TerrainSave save)
        {
            int savedResolution = save.resolution;
            // Missing fields decode as empty arrays, which the size check below rejects.
            byte[] heights = Convert.FromBase64String(save.heights ?? "");
            byte[] paint = Convert.FromBase64String(save.paint ?? "");
            if (heights.Length != savedResolution * savedResolution * 2)
                throw new FormatException("terrain heights are the wrong size");

            // Heightmap paint is per column, four bytes each, and applied to every layer of the
            // column.
            bool hasPaint = paint.Length == savedResolution * savedResolution * k_PaintChannels;
            for (int z = 0; z <= cells; z++)
            {
                int savedZ = SavedColumn(z, save.size, savedResolution);
                for (int x = 0; x <= cells; x++)
                {
                    int savedX = SavedColumn(x, save.size, savedResolution);
                    int column = savedZ * savedResolution + savedX;
                    // Little-endian 16-bit height.
                    int raw = heights[column * 2] | (heights[column * 2 + 1] << 8);
                    // 0 maps to the save's lowest height and 65535 to its highest, then clamped to
                    // this terrain's limits.
                    float height = Mathf.Clamp(Mathf.Lerp(save.minHeight, save.maxHeight, raw / 65535f), heightLimits.x, heightLimits.y);
                    for (int y = 0; y < m_Layers; y++)
                    {
                        int voxel = Index(x, y, z);
                        // Height minus layer height: positive below the ground line, negative
                        // above it, like the flat column shifted up.
                        m_Density[voxel] = ClampVoxel(y, height - LayerHeight(y));
                        for (int c = 0; c < k_PaintChannels; c++)
                            m_Paint[voxel * k_PaintChannels + c] = hasPaint ? paint[column * k_PaintChannels + c] : (byte)0;
                    }
                }
            }
        }

        private static string Pack(byte[] data)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen keeps the buffer usable after the gzip stream is disposed, which
                // writes out the last compressed data.
                using (var zip = new GZipStream(buffer, CompressionLevel.Optimal, true))
                    zip.Write(data, 0, data.Length);
                return Convert.ToBase64String(buffer.ToArray());
            }
        }

        private static byte[] Unpack(string text)
        {
            // Base64 text is decoded, then inflated into a new array.
            using (var buffer = new MemoryStream(Convert.FromBase64String(text)))
            using (var zip = new GZipStream(buffer, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }

        // --- Meshes ---

        private void BuildChunks()
        {
            // Awake has already made chunkCells divide cells.
            m_ChunksPerSide = cells / chunkCells;
            m_Chunks = new Chunk[m_ChunksPerSide * m_ChunksPerSide];
            for (int row = 0; row < m_ChunksPerSide; row++)
                for (int col = 0; col < m_ChunksPerSide; col++)
                {
                    var holder = new GameObject("Terrain Chunk " + col + "," + row);
                    holder.layer = gameObject.layer;
                    holder.transform.SetParent(transform, false);

                    var mesh = new Mesh { name = holder.name };
                    mesh.MarkDynamic();
                    holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = holder.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Chunks receive shadows but cast none.
                    renderer.receiveShadows = true;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    var collider = holder.AddComponent<MeshCollider>();

                    int index = row * m_ChunksPerSide + col;
                    m_Chunks[index] = new Chunk { mesh = mesh, collider = collider };
                    // The first mesh is built right away so the collider can take it.
                    RebuildMesh(index);
                    if (mesh.vertexCount > 0) collider.sharedMesh = mesh;
                }
        }

        // Surface nets: one vertex per cell the surface passes through, at the average of its edge
        // crossings, and one quad per voxel edge with a sign change, joining the four cells around
        // it. The chunk builds the cells one step outside its low edges too, so its quads meet the
        // neighbour's without a seam.
        private void RebuildMesh(int index)
        {
            var chunk = m_Chunks[index];
            chunk.meshDirty = false;
            // First node column and row owned by this chunk.
            int startX = index % m_ChunksPerSide * chunkCells;
            int startZ = index / m_ChunksPerSide * chunkCells;
            float spacing = Spacing;
            float half = size * 0.5f;
            int resolution = Resolution;
            int layers = m_Layers;
            int strideX = layers;
            int strideZ = resolution * layers;

            // Cells from one before the chunk's start, for seamless joins, up to its last cell;
            // cell x spans voxels x and x + 1, so cells - 1 is the last one.
            int cellX0 = Mathf.Max(0, startX - 1);
            int cellX1 = Mathf.Min(cells - 1, startX + chunkCells - 1);
            int cellZ0 = Mathf.Max(0, startZ - 1);
            int cellZ1 = Mathf.Min(cells - 1, startZ + chunkCells - 1);
            int spanX = cellX1 - cellX0 + 1;
            // Cells per column: one fewer than the layers.
            int spanY = layers - 1;
            // Looks up a cell's vertex index; -1 means the surface doesn't pass through that cell.
            int Cell(int x, int y, int z) => m_CellVertex[((z - cellZ0) * spanY + y) * spanX + (x - cellX0)];

            int spanZ = cellZ1 - cellZ0 + 1;
            if (m_CellVertex.Length < spanX * spanY * spanZ)
                m_CellVertex = new int[spanX * spanY * spanZ];

            m_MeshVertices.Clear();
            m_MeshNormals.Clear();
            m_MeshColors.Clear();
            m_MeshTriangles.Clear();
            float[] corner = m_Corner;

            for (int z = cellZ0; z <= cellZ1; z++)
            {
                for (int x = cellX0; x <= cellX1; x++)
                {
                    int column = Index(x, 0, z);
                    for (int y = 0; y < spanY; y++)
                    {
                        int cell = ((z - cellZ0) * spanY + y) * spanX + (x - cellX0);
                        // Every cell in range is reset, so stale indices from another chunk are
                        // never read.
                        m_CellVertex[cell] = -1;
                        int voxel = column + y;
                        // Corner c is the voxel offset by c's bits: bit 0 along x, bit 1 up one
                        // layer, bit 2 along z.
                        corner[0] = m_Density[voxel];
                        corner[1] = m_Density[voxel + strideX];
                        corner[2] = m_Density[voxel + 1];
                        corner[3] = m_Density[voxel + strideX + 1];
                        corner[4] = m_Density[voxel + strideZ];
                        corner[5] = m_Density[voxel + strideZ + strideX];
                        corner[6] = m_Density[voxel + strideZ + 1];
                        corner[7] = m_Density[voxel + strideZ + strideX + 1];

                        int mask = 0;
                        for (int c = 0; c < 8; c++)
                            if (corner[c] > 0f) mask |= 1 << c;
                        // A cell with all corners solid or all air holds no surface.
                        if (mask == 0 || mask == 255) continue;

                        var sum = Vector3.zero;
                        int crossings = 0;
                        for (int edge = 0; edge < 12; edge++)
                        {
                            int a = k_EdgeA[edge];
                            int b = k_EdgeB[edge];
                            if (((mask >> a) & 1) == ((mask >> b) & 1)) continue;
                            // Where the density crosses zero along the edge; e.g. 0.3 and -0.1
                            // give t = 0.75.
                            float t = corner[a] / (corner[a] - corner[b]);
                            sum += Vector3.Lerp(
                                new Vector3(a & 1, (a >> 1) & 1, (a >> 2) & 1),
                                new Vector3(b & 1, (b >> 1) & 1, (b >> 2) & 1), t);
                            crossings++;
                        }
                        // Mixed corners guarantee at least one crossing, so the division is safe.
                        var offset = sum / crossings;
                        // Sum of the four corner differences along each axis, which points into
                        // the ground.
                        var gradient = new Vector3(
                            corner[1] - corner[0] + corner[3] - corner[2] + corner[5] - corner[4] + corner[7] - corner[6],
                            corner[2] - corner[0] + corner[3] - corner[1] + corner[6] - corner[4] + corner[7] - corner[5],
                            corner[4] - corner[0] + corner[5] - corner[1] + corner[6] - corner[2] + corner[7] - corner[3]);

                        m_CellVertex[cell] = m_MeshVertices.Count;
                        // Vertex positions are in this object's space, centered horizontally.
                        m_MeshVertices.Add(new Vector3(
                            (x + offset.x) * spacing - half,
                            LayerHeight(y) + offset.y * spacing,
                            (z + offset.z) * spacing - half));
                        m_MeshNormals.Add(gradient.sqrMagnitude > 1e-12f ? -gradient.normalized : Vector3.up);
                        m_MeshColors.Add(CellPaint(voxel, strideX, strideZ, mask));
                    }
                }
            }

            // The quad pass covers only the chunk's own voxels; the last chunk stops at the final
            // node column, cells.
            int endX = Mathf.Min(startX + chunkCells, cells + 1);
            int endZ = Mathf.Min(startZ + chunkCells, cells + 1);
            for (int z = startZ; z < endZ; z++)
            {
                for (int x = startX; x < endX; x++)
                {
                    int column = Index(x, 0, z);
                    for (int y = 0; y < layers; y++)
                    {
                        int voxel = column + y;
                        bool solid = m_Density[voxel] > 0f;
                        // An x edge with a sign change joins the four cells around it (y-1..y,
                        // z-1..z); the bounds checks keep all four inside the grid.
                        if (x < cells && y > 0 && y < spanY && z > 0 && solid != (m_Density[voxel + strideX] > 0f))
                            AddQuad(Cell(x, y - 1, z - 1), Cell(x, y, z - 1), Cell(x, y, z), Cell(x, y - 1, z), solid);
                        // The same for a vertical edge, joining cells x-1..x and z-1..z.
                        if (y < spanY && x > 0 && z > 0 && solid != (m_Density[voxel + 1] > 0f))
                            AddQuad(Cell(x - 1, y, z - 1), Cell(x - 1, y, z), Cell(x, y, z), Cell(x, y, z - 1), solid);
                        // The same for a z edge, joining cells x-1..x and y-1..y.
                        if (z < cells && x > 0 && y > 0 && y < spanY && solid != (m_Density[voxel + strideZ] > 0f))
                            AddQuad(Cell(x - 1, y - 1, z), Cell(x, y - 1, z), Cell(x, y, z), Cell(x - 1, y, z), solid);
                    }
                }
            }

            var mesh = chunk.mesh;
            mesh.Clear();
            // 16-bit indices hold up to 65535 vertices, so larger meshes switch to 32-bit.
            mesh.indexFormat = m_MeshVertices.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(m_MeshVertices);
            mesh.SetNormals(m_MeshNormals);
            mesh.SetColors(m_MeshColors);
            // Only submesh 0; bounds are recomputed after.
            mesh.SetTriangles(m_MeshTriangles, 0);
            mesh.RecalculateBounds();
        }

        // Skips quads with a corner cell that has no vertex; `facingAxis` picks the winding.
        private void AddQuad(int a, int b, int c, int d, bool facingAxis)
        {
            // A missing corner vertex drops the whole quad.
            if (a < 0 || b < 0 || c < 0 || d < 0) return;
            // The flag says whether the voxel on the low side of the edge is solid; the two
            // windings give opposite faces, so the quad faces from solid towards air.
            if (facingAxis)
            {
                m_MeshTriangles.Add(a);
                m_MeshTriangles.Add(b);
                m_MeshTriangles.Add(c);
                m_MeshTriangles.Add(a);
                m_MeshTriangles.Add(c);
                m_MeshTriangles.Add(d);
                return;
            }
            m_MeshTriangles.Add(a);
            m_MeshTriangles.Add(c);
            m_MeshTriangles.Add(b);
            m_MeshTriangles.Add(a);
            m_MeshTriangles.Add(d);
            m_MeshTriangles.Add(c);
        }

        // The paint of a cell's solid corners, weighted by how solid each is, as a vertex color.
        private Color32 CellPaint(int voxel, int strideX, int strideZ, int mask)
        {
            float r = 0f, g = 0f, b = 0f, a = 0f, weight = 0f;
            for (int corner = 0; corner < 8; corner++)
            {
                // Only solid corners, the set bits of the mask, contribute paint.
                if (((mask >> corner) & 1) == 0) continue;
                // Same corner bit layout as RebuildMesh: bit 0 steps x, bit 1 steps a layer, bit 2
                // steps z.
                int i = voxel + ((corner & 1) != 0 ? strideX : 0) + ((corner & 2) != 0 ? 1 : 0) + ((corner & 4) != 0 ? strideZ : 0);
                // Solid densities are positive, so every weight is above 0.01 and the total is
                // never zero.
                float w = m_Density[i] + 0.01f;
                int channel = i * k_PaintChannels;
                r += m_Paint[channel] * w;
                g += m_Paint[channel + 1] * w;
                b += m_Paint[channel + 2] * w;
                a += m_Paint[channel + 3] * w;
                weight += w;
            }
            // Adding 0.5 before truncating rounds each channel to the nearest byte.
            return new Color32((byte)(r / weight + 0.5f), (byte)(g / weight + 0.5f), (byte)(b / weight + 0.5f), (byte)(a / weight + 0.5f));
        }

        // Every lake's surface, one submesh per water material.
        private void RebuildWaterMesh()
        {
            // Can be called before BuildWater has made the mesh; then there's nothing to update.
            if (m_WaterMesh == null) return;
            m_WaterVertices.Clear();
            m_WaterDepths.Clear();
            foreach (var group in m_WaterTriangles) group.Clear();
            float spacing = Spacing, half = size * 0.5f;
            int resolution = Resolution;

            // The per-column buffers are reallocated only when their size no longer matches the
            // grid.
            if (m_WaterNear == null || m_WaterNear.Length != resolution * resolution)
            {
                m_WaterNear = new bool[resolution * resolution];
                m_ColumnDepth = new float[resolution * resolution];
            }

            foreach (var body in m_Water)
            {
                // The topmost layer below the lake's level, where its columns are checked for water.
                int layer = Mathf.Min(m_Layers - 2, Mathf.CeilToInt((body.level - heightLimits.x) / spacing) - 1);
                // The level as a fractional layer; ColumnGround given this finds the ground under
                // the surface, or the ground it's buried in.
                float surfaceLayer = (body.level - heightLimits.x) / spacing;
                // The lake's triangles go to its type's submesh.
                var group = m_WaterTriangles[Mathf.Clamp((int)body.type, 0, k_WaterTypes - 1)];

                // Every column that's wet at that layer, with how deep the water stands over each
                // column's ground.
                Array.Clear(m_WaterNear, 0, m_WaterNear.Length);
                m_FillQueue.Clear();
                for (int vz = 0; vz < resolution; vz++)
                    for (int vx = 0; vx < resolution; vx++)
                    {
                        int column = vz * resolution + vx;
                        // Depth is computed for every column, since the spread below tests columns
                        // that aren't wet.
                        m_ColumnDepth[column] = body.level - ColumnGround(vx, vz, surfaceLayer);
                        // A column is wet if this lake's flood reached it at the layer just under
                        // the level.
                        if (m_WaterId[Index(vx, layer, vz)] == body.id)
                        {
                            m_WaterNear[column] = true;
                            m_FillQueue.Enqueue(column);
                        }
                    }

                // Spread on through neighbouring columns whose ground is still below the level, so
                // the surface reaches the shore.
                while (m_FillQueue.Count > 0)
                {
                    int column = m_FillQueue.Dequeue();
                    int vx = column % resolution, vz = column / resolution;
                    // Spreads to all eight neighbours with ground below the level, so cells along
                    // the shore get a corner marked.
                    for (int dz = Mathf.Max(0, vz - 1); dz <= Mathf.Min(resolution - 1, vz + 1); dz++)
                        for (int dx = Mathf.Max(0, vx - 1); dx <= Mathf.Min(resolution - 1, vx + 1); dx++)
                        {
                            int neighbour = dz * resolution + dx;
                            if (m_WaterNear[neighbour] || m_ColumnDepth[neighbour] <= 0f) continue;
                            m_WaterNear[neighbour] = true;
                            m_FillQueue.Enqueue(neighbour);
                        }
                }

                // One level quad per grid cell touching a wet column, skipped if the ground is above
                // the water at all four corners. UVs carry how deep each corner is.
                for (int dz = 0; dz < cells; dz++)
                    for (int dx = 0; dx < cells; dx++)
                    {
                        // Node index of the cell's near corner; +1 steps x and +resolution steps
                        // z.
                        int i = dz * resolution + dx;
                        int i2 = i + resolution;
                        // A cell is considered only when at least one of its four corner columns
                        // is marked.
                        if (!m_WaterNear[i] && !m_WaterNear[i + 1] && !m_WaterNear[i2] && !m_WaterNear[i2 + 1]) continue;
                        int start = m_WaterVertices.Count;
                        float d0 = AddWaterVertex(dx, dz, body.level, surfaceLayer, spacing, half);
                        float d1 = AddWaterVertex(dx + 1, dz, body.level, surfaceLayer, spacing, half);
                        float d2 = AddWaterVertex(dx, dz + 1, body.level, surfaceLayer, spacing, half);
                        float d3 = AddWaterVertex(dx + 1, dz + 1, body.level, surfaceLayer, spacing, half);
                        // When all four corners are dry, the four vertices just added are removed
                        // again.
                        if (d0 <= 0 && d1 <= 0 && d2 <= 0 && d3 <= 0)
                        {
                            m_WaterVertices.RemoveRange(start, 4);
                            m_WaterDepths.RemoveRange(start, 4);
                            continue;
                        }

                        // Split the quad along the diagonal whose ends differ least in depth.
                        if (Mathf.Abs(d0 - d3) <= Mathf.Abs(d1 - d2))
                        {
                            group.Add(start);
                            group.Add(start + 3);
                            group.Add(start + 1);
                            group.Add(start);
                            group.Add(start + 2);
                            group.Add(start + 3);
                        }
                        else
                        {
                            group.Add(start);
                            group.Add(start + 2);
                            group.Add(start + 1);
                            group.Add(start + 1);
                            group.Add(start + 2);
                            group.Add(start + 3);
                        }
                    }
            }

            m_WaterMesh.Clear();
            // Set again after Clear so all water types still have a submesh, even empty ones.
            m_WaterMesh.subMeshCount = k_WaterTypes;
            m_WaterMesh.indexFormat = m_WaterVertices.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            m_WaterMesh.SetVertices(m_WaterVertices);
            // UV channel 0 carries the depth in x, negative where ground stands above the water.
            m_WaterMesh.SetUVs(0, m_WaterDepths);
            for (int i = 0; i < k_WaterTypes; i++)
                m_WaterMesh.SetTriangles(m_WaterTriangles[i], i, updateBounds: false);
            m_WaterMesh.RecalculateBounds();
        }

        private float AddWaterVertex(int x, int z, float level, float surfaceLayer, float spacing, float half)
        {
            // Depth at this node, from the same ColumnGround lookup the spread used; each call
            // appends one vertex and one depth.
            float depth = level - ColumnGround(x, z, surfaceLayer);
            m_WaterVertices.Add(new Vector3(x * spacing - half, level, z * spacing - half));
            m_WaterDepths.Add(new Vector2(depth, 0));
            return depth;
        }
    }
}
