using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Copies the track mesh, the supports and the station into colliders on the
    /// walkable layer, so the player can stand on them. Each sits on a child object
    /// carrying a <see cref="TeleportationArea"/> that copies its settings from a
    /// template, so the player can also teleport onto them.
    /// <para>
    /// While <see cref="Solid"/> is set, the colliders are refreshed at most every
    /// <see cref="refreshInterval"/> seconds, and only when a mesh version says
    /// they are stale.
    /// </para>
    /// </summary>
    public class WalkableCoaster : MonoBehaviour
    {
        [Tooltip("Layer the player collides with but pointers ignore.")]
        public int walkableLayer = 8;
        [Tooltip("While solid, colliders are refreshed from rebuilt meshes at most this often, in seconds.")]
        public float refreshInterval = 0.5f;
        [Tooltip("Only surfaces within this angle of level can be teleported onto, in degrees.")]
        public float teleportSlopeLimit = 30f;
        [Tooltip("Teleport target whose settings the walkable surfaces copy, so you can teleport onto them. Found automatically if left empty.")]
        public TeleportationArea teleportTemplate;
        public TrackMeshBuilder trackMesh;
        public TrackSupports supports;
        public Transform station;

        MeshCollider m_Track;
        MeshCollider m_Supports;
        GameObject m_Station;
        CoasterStation m_StationShape;
        int m_StationVersion = -1;
        int m_TrackVersion = -1;
        int m_SupportsVersion = -1;
        float m_NextRefresh;
        bool m_Solid;

        /// <summary>
        /// Whether the walk is walkable. Setting it to false deactivates the
        /// colliders, so nothing of the walk blocks the player or a ray.
        /// </summary>
        public bool Solid
        {
            get => m_Solid;
            set
            {
                // Re-setting the same value returns early, so a repeated true neither rebuilds nor
                // force-refreshes the colliders.
                if (m_Solid == value)
                {
                    return;
                }
                m_Solid = value;
                if (value)
                {
                    // Colliders are created only on the first switch to solid and kept afterwards;
                    // false merely deactivates them.
                    EnsureColliders();
                }
                SetActive(value);
                if (value)
                {
                    // A forced refresh reassigns the meshes even when the versions match, because
                    // they may have changed while the colliders were inactive.
                    Refresh(true);
                }
            }
        }

        void EnsureColliders()
        {
            if (m_Track == null && trackMesh != null)
            {
                m_Track = CreateMeshCollider("Walkable Track", trackMesh.transform);
            }
            if (m_Supports == null && supports != null && supports.output != null)
            {
                m_Supports = CreateMeshCollider("Walkable Supports", supports.output.transform);
            }
            if (m_Station == null && station != null)
            {
                if (m_StationShape == null)
                {
                    station.TryGetComponent(out m_StationShape);
                }
                // Without a CoasterStation component the version stays 0 and the station collider
                // is never rebuilt.
                m_StationVersion = m_StationShape != null ? m_StationShape.Version : 0;
                m_Station = new GameObject("Walkable Station") { layer = walkableLayer };
                m_Station.transform.SetParent(station, false);
                // The true argument includes inactive children, so hidden station parts still get
                // colliders.
                foreach (MeshFilter childMesh in station.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Meshes without geometry and those of the station's buttons
                    // and panels get no collider.
                    if (childMesh.sharedMesh == null
                        || childMesh.GetComponentInParent<TestRunButton>() != null
                        || childMesh.GetComponentInParent<CoasterTypePanel>() != null)
                    {
                        continue;
                    }
                    var copy = new GameObject("Walkable " + childMesh.name) { layer = walkableLayer };
                    copy.transform.SetParent(m_Station.transform, false);
                    // Copies sit under the station, so their world pose is set directly and not
                    // taken from the child's local transform.
                    copy.transform.SetPositionAndRotation(childMesh.transform.position, childMesh.transform.rotation);
                    // Dividing the child's world scale by the station's world scale gives the
                    // local scale under the station; a zero station scale axis would divide by
                    // zero.
                    copy.transform.localScale = Vector3.Scale(childMesh.transform.lossyScale,
                        new Vector3(1f / station.lossyScale.x, 1f / station.lossyScale.y, 1f / station.lossyScale.z));
                    var collider = copy.AddComponent<MeshCollider>();
                    collider.sharedMesh = childMesh.sharedMesh;
                }
                AddTeleportArea(m_Station);
            }
        }

        /// <summary>
        /// The collider starts with no mesh; Refresh assigns it.
        /// </summary>
        MeshCollider CreateMeshCollider(string name, Transform parent)
        {
            var surface = new GameObject(name) { layer = walkableLayer };
            surface.transform.SetParent(parent, false);
            var collider = surface.AddComponent<MeshCollider>();
            AddTeleportArea(surface);
            return collider;
        }

        // Makes the surface a teleport target: only where its normal stays within
        // the slope limit of up, and with the template's interaction layers,
        // trigger, orientation and reticle.
        void AddTeleportArea(GameObject surface)
        {
            if (teleportTemplate == null)
            {
                // Searched only while no template is set, so one found template is reused for
                // every surface.
                teleportTemplate = FindAnyObjectByType<TeleportationArea>();
            }
            var area = surface.AddComponent<TeleportationArea>();
            area.filterSelectionByHitNormal = true;
            area.upNormalToleranceDegrees = teleportSlopeLimit;
            // Without any template the area keeps its default layers, trigger and reticle, and
            // only the slope filter applies.
            if (teleportTemplate != null)
            {
                area.interactionLayers = teleportTemplate.interactionLayers;
                area.teleportTrigger = teleportTemplate.teleportTrigger;
                area.matchOrientation = teleportTemplate.matchOrientation;
                area.customReticle = teleportTemplate.customReticle;
            }
        }

        void SetActive(bool active)
        {
            if (m_Track != null)
            {
                m_Track.gameObject.SetActive(active);
            }
            if (m_Supports != null)
            {
                m_Supports.gameObject.SetActive(active);
            }
            if (m_Station != null)
            {
                m_Station.SetActive(active);
            }
        }

        void LateUpdate()
        {
            if (m_Solid && Time.unscaledTime >= m_NextRefresh)
            {
                Refresh(false);
            }
        }

        void Refresh(bool force)
        {
            // The next check is scheduled before any work, so a forced refresh also pushes the
            // periodic one back by a full interval.
            m_NextRefresh = Time.unscaledTime + refreshInterval;
            // A rebuilt station takes a new collider along with its new mesh.
            if (m_Station != null && m_StationShape != null && m_StationShape.Version != m_StationVersion)
            {
                // Destroying and recreating also adds a fresh teleport area and takes up the
                // station's new version.
                Destroy(m_Station);
                m_Station = null;
                EnsureColliders();
            }
            // A version check keeps the refresh to the meshes that actually changed.
            if (m_Track != null && trackMesh != null && (force || trackMesh.Version != m_TrackVersion))
            {
                // The version is recorded before the assignment, so a mesh that fails to assign is
                // not retried until the version changes.
                m_TrackVersion = trackMesh.Version;
                Assign(m_Track, trackMesh.GetComponent<MeshFilter>().sharedMesh);
            }
            if (m_Supports != null && supports != null && (force || supports.Version != m_SupportsVersion))
            {
                m_SupportsVersion = supports.Version;
                // A disabled supports component clears its collider instead of keeping the old
                // mesh.
                Assign(m_Supports, supports.isActiveAndEnabled ? supports.output.sharedMesh : null);
            }
        }

        /// <summary>
        /// Clears the collider, then gives it the mesh only if the mesh has
        /// vertices.
        /// </summary>
        static void Assign(MeshCollider collider, Mesh mesh)
        {
            // Clearing first makes the collider take the mesh again even when it is the same
            // object, so edits to it are picked up.
            collider.sharedMesh = null;
            if (mesh != null && mesh.vertexCount > 0)
            {
                collider.sharedMesh = mesh;
            }
        }
    }
}
