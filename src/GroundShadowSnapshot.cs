using UnityEngine;
using UnityEngine.Rendering;

namespace BrameNix.CoasterCreator
{
  /// Records the shadows of the scenery into a texture covering the whole ground, so flat ground can
  /// be shaded like any other object instead of being lit from above with nothing between.
  ///
  /// Shadows here are faked: every caster is flattened straight down onto the ground plane. The
  /// texture is redrawn only when something it was made from changes, so at rest the cost is nothing.
  [ExecuteAlways]
  [DefaultExecutionOrder(200)]
  public class GroundShadowSnapshot : MonoBehaviour
  {
    [Tooltip("The sun. Shadows fall along its direction.")]
    public Light sun;
    [Tooltip("Renderers whose shadows go into the snapshot. Each needs a MeshFilter.")]
    public Renderer[] casters = new Renderer[0];
    [Tooltip("Width and height of the shadow texture, in pixels.")]
    public int resolution = 2048;
    [Tooltip("Extra ground covered around the shadows, in meters.")]
    public float margin = 0.3f;
    [Tooltip("Blur radius for soft shadow edges, in texels.")]
    public float blur = 1.5f;
    [Tooltip("Color the ground is multiplied by in full shadow.")]
    public Color shadowColor = new Color(0.62f, 0.66f, 0.75f, 1f);
    [Tooltip("World height of the ground.")]
    public float groundHeight;
    [Tooltip("While things keep changing, redraw at most this often, in seconds.")]
    [Min(0)] public float minInterval = 0.1f;
    [Tooltip("Rebuilt meshes are noticed through these; anything else that changes is noticed by moving.")]
    public TrackMeshBuilder trackMesh;
    public TrackSupports supports;
    [Tooltip("Darken flat ground with a see-through layer. Off when the terrain shader reads the snapshot itself.")]
    public bool drawOverlay = true;
    public Shader silhouetteShader;
    public Shader overlayShader;

    static readonly int k_GlobalTexId = Shader.PropertyToID("_GroundShadowTex");
    static readonly int k_GlobalRectId = Shader.PropertyToID("_GroundShadowRect");
    static readonly int k_GlobalParamsId = Shader.PropertyToID("_GroundShadowParams");

    Material m_Silhouette;
    Material m_OverlayMaterial;
    MeshRenderer m_Overlay;
    RenderTexture m_Shadow;
    CommandBuffer m_Commands;

    int m_TrackVersion = -1;
    int m_SupportsVersion = -1;
    Matrix4x4[] m_CasterPoses = new Matrix4x4[0];
    Vector3 m_SunDirection;
    bool m_Pending = true;
    float m_LastRender = float.NegativeInfinity;

    public int Renders { get; private set; }
    public RenderTexture ShadowTexture => m_Shadow;
    public Vector4 ShadowRect { get; private set; }

    void OnEnable()
    {
      // Without both shaders nothing is created, and LateUpdate then does nothing because
      // m_Commands stays null.
      if (!silhouetteShader || !overlayShader)
        return;
      m_Silhouette = new Material(silhouetteShader) { hideFlags = HideFlags.HideAndDontSave };
      m_OverlayMaterial = new Material(overlayShader) { hideFlags = HideFlags.HideAndDontSave };
      m_Commands = new CommandBuffer { name = "Ground Shadow Snapshot" };
      m_Overlay = CreateOverlay();
      // The snapshot stands in for these renderers' real shadows on the ground, so their own
      // shadow casting is switched off.
      foreach (var r in casters)
        if (r)
          r.shadowCastingMode = ShadowCastingMode.Off;
      m_Pending = true;
    }

    void OnDisable()
    {
      if (m_Overlay)
      {
        if (Application.isPlaying)
          Destroy(m_Overlay.gameObject);
        else
          DestroyImmediate(m_Overlay.gameObject);
      }
      // A zero w tells shaders that read the globals that there is no valid snapshot.
      Shader.SetGlobalVector(k_GlobalParamsId, Vector4.zero);
      Release(m_Shadow);
      m_Shadow = null;
      DestroySafely(m_Silhouette);
      DestroySafely(m_OverlayMaterial);
      // With no snapshot to stand in for them, the casters cast their own shadows again.
      if (m_Commands != null)
        foreach (var r in casters)
          if (r)
            r.shadowCastingMode = ShadowCastingMode.On;
      m_Commands?.Release();
      m_Commands = null;
    }

    static void DestroySafely(Object target)
    {
      if (!target)
        return;
      if (Application.isPlaying)
        Destroy(target);
      else
        DestroyImmediate(target);
    }

    static void Release(RenderTexture texture)
    {
      if (texture)
      {
        texture.Release();
        DestroySafely(texture);
      }
    }

    MeshRenderer CreateOverlay()
    {
      var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
      go.name = "Ground Shadow Overlay";
      // DontSave keeps the generated quad out of saved scenes; OnDisable destroys it.
      go.hideFlags = HideFlags.DontSave;
      // The quad is only drawn, so its collider is removed to keep it out of physics.
      DestroySafely(go.GetComponent<Collider>());
      go.transform.SetParent(transform, false);
      var r = go.GetComponent<MeshRenderer>();
      r.sharedMaterial = m_OverlayMaterial;
      r.shadowCastingMode = ShadowCastingMode.Off;
      r.receiveShadows = false;
      r.enabled = false;
      return r;
    }

    void LateUpdate()
    {
      if (m_Commands == null || !sun)
        return;
      if (Changed())
        m_Pending = true;
      if (!m_Pending)
        return;
      // In edit mode the interval is skipped, so changes show at once. unscaledTime keeps the
      // throttle working while time is paused.
      if (Application.isPlaying && Time.unscaledTime - m_LastRender < minInterval)
        return;
      Render();
    }

    /// Draw now, even if nothing looks changed since the last time.
    public void RenderNow()
    {
      // Updates the stored versions and poses so that the next LateUpdate does not redraw the same
      // state a second time.
      Changed();
      Render();
    }

    bool Changed()
    {
      bool changed = false;

      int track = trackMesh ? trackMesh.Version : 0;
      int sup = supports ? supports.Version : 0;
      if (track != m_TrackVersion || sup != m_SupportsVersion)
      {
        m_TrackVersion = track;
        m_SupportsVersion = sup;
        changed = true;
      }

      if (m_CasterPoses.Length != casters.Length)
      {
        // Resizing resets every stored pose, so each caster is compared against zero and the next
        // draw is forced.
        m_CasterPoses = new Matrix4x4[casters.Length];
        changed = true;
      }
      for (int i = 0; i < casters.Length; i++)
      {
        if (casters[i] == null)
          continue;
        var pose = casters[i].localToWorldMatrix;
        // A pose that stays all zero for a missing caster never compares as changed, which avoids
        // redrawing every frame.
        if (pose != m_CasterPoses[i])
        {
          m_CasterPoses[i] = pose;
          changed = true;
        }
      }

      var direction = sun.transform.forward;
      if (direction != m_SunDirection)
      {
        m_SunDirection = direction;
        changed = true;
      }
      return changed;
    }

    void Render()
    {
      m_Pending = false;
      m_LastRender = Time.unscaledTime;

      var light = sun.transform.forward;
      // Render divides by light.y, so a sun at or near the horizon is turned off here before any
      // division can happen.
      if (light.y > -0.05f)
      {
        // Straight from the side: nothing would be seen, and dividing by zero is no way to find out.
        m_Overlay.enabled = false;
        Shader.SetGlobalVector(k_GlobalParamsId, Vector4.zero);
        return;
      }

      // The ground under everything that casts a shadow — the whole circuit however far apart it is.
      bool any = false;
      float minX = 0, maxX = 0, minZ = 0, maxZ = 0;
      foreach (var caster in casters)
      {
        if (caster == null || !caster.enabled || !caster.gameObject.activeInHierarchy)
          continue;
        var bounds = caster.bounds;
        for (int corner = 0; corner < 8; corner++)
        {
          var point = new Vector3(
            (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
            (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
            (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
          var shadow = Flatten(point, light);
          if (!any)
          {
            minX = maxX = shadow.x;
            minZ = maxZ = shadow.y;
            any = true;
          }
          else
          {
            minX = Mathf.Min(minX, shadow.x);
            maxX = Mathf.Max(maxX, shadow.x);
            minZ = Mathf.Min(minZ, shadow.y);
            maxZ = Mathf.Max(maxZ, shadow.y);
          }
        }
      }
      if (!any)
      {
        m_Overlay.enabled = false;
        Shader.SetGlobalVector(k_GlobalParamsId, Vector4.zero);
        return;
      }

      // One square, always, so the texels are square and shadows do not stretch with the
      // circuit's shape.
      float size = Mathf.Max(maxX - minX, maxZ - minZ) + margin * 2f;
      float centreX = (minX + maxX) * 0.5f;
      float centreZ = (minZ + maxZ) * 0.5f;
      minX = centreX - size * 0.5f;
      minZ = centreZ - size * 0.5f;

      EnsureTextures();

      // The silhouettes are drawn with 4x MSAA for smooth edges, then resolved into the
      // single-sample blur targets.
      var work = RenderTexture.GetTemporary(Descriptor(4));
      m_Commands.Clear();
      m_Commands.SetRenderTarget(work);
      // A black clear means uncovered; the silhouette pass writes where casters cover the ground.
      m_Commands.ClearRenderTarget(false, true, Color.black);
      m_Commands.SetViewProjectionMatrices(Matrix4x4.identity, Projection(light, minX, minZ, size));

      foreach (var caster in casters)
      {
        if (caster == null || !caster.enabled || !caster.gameObject.activeInHierarchy)
          continue;
        if (!caster.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
          continue;
        var mesh = filter.sharedMesh;
        for (int sub = 0; sub < mesh.subMeshCount; sub++)
          m_Commands.DrawMesh(mesh, caster.localToWorldMatrix, m_Silhouette, sub, 0);
      }
      Graphics.ExecuteCommandBuffer(m_Commands);

      var blurred = RenderTexture.GetTemporary(Descriptor(1));
      // The blur is split into a horizontal pass and then a vertical pass. Dividing by resolution
      // turns the texel radius into uv: 1.5 at 2048 is about 0.00073.
      m_Silhouette.SetVector("_BlurStep", new Vector4(blur / resolution, 0, 0, 0));
      Graphics.Blit(work, blurred, m_Silhouette, 1);
      m_Silhouette.SetVector("_BlurStep", new Vector4(0, blur / resolution, 0, 0));
      Graphics.Blit(blurred, m_Shadow, m_Silhouette, 1);
      RenderTexture.ReleaseTemporary(blurred);
      RenderTexture.ReleaseTemporary(work);

      // The overlay is a flat square sized to the circuit, sitting where the ground is.
      var t = m_Overlay.transform;
      // Raised 2 mm above the ground so the overlay does not z-fight with it.
      t.position = new Vector3(centreX, groundHeight + 0.002f, centreZ);
      t.rotation = Quaternion.Euler(90f, 0f, 0f);
      // Divided by the parent's scale, because the quad is a child and its world size must come
      // out as size metres.
      t.localScale = new Vector3(size / transform.lossyScale.x, size / transform.lossyScale.z, 1f);

      m_OverlayMaterial.SetTexture("_ShadowTex", m_Shadow);
      // Stored as origin and reciprocal size, so a shader finds uv as (x - minX) * z and (z -
      // minZ) * w with no division.
      ShadowRect = new Vector4(minX, minZ, 1f / size, 1f / size);
      m_OverlayMaterial.SetVector("_ShadowRect", ShadowRect);
      m_OverlayMaterial.SetColor("_ShadowColor", shadowColor);
      m_Overlay.enabled = drawOverlay;

      // And the same picture for terrain shaders to read for themselves.
      Shader.SetGlobalTexture(k_GlobalTexId, m_Shadow);
      Shader.SetGlobalVector(k_GlobalRectId, ShadowRect);
      // Shaders get the same lean values as Projection, so they can flatten a world point
      // themselves; w = 1 marks the data as valid, and every path that leaves the snapshot unused
      // sets the vector to zero instead.
      Shader.SetGlobalVector(k_GlobalParamsId,
        new Vector4(light.x / light.y, light.z / light.y, groundHeight, 1f));
      Renders++;
    }

    /// Where a point's shadow falls on the ground plane.
    Vector2 Flatten(Vector3 point, Vector3 light)
    {
      // Distance along the light from the point down to the ground plane, in units of light.y.
      // Light points downward (y < 0), so t is negative for points above ground and the shadow
      // moves along +light. Example: point (0,2,0), ground 0, light (0.5,-1,0) gives t = -2 and a
      // shadow at x = 1.
      float t = (point.y - groundHeight) / light.y;
      return new Vector2(point.x - light.x * t, point.z - light.z * t);
    }

    /// Looking straight down at minX,minZ..minX+size,minZ+size, and nothing else — so every
    /// texel is the same size and the texture can be read directly as X,Z.
    Matrix4x4 Projection(Vector3 light, float minX, float minZ, float size)
    {
      // World to light space: move sideways by how much the sun is leaning and forward as height grows.
      float leanX = light.x / light.y;
      float leanZ = light.z / light.y;
      // Maps a span of size metres onto clip space -1..1, so with size 40 one metre is 0.05 in
      // clip space.
      float s = 2f / size;
      var m = Matrix4x4.zero;
      m.m00 = s;
      // Shears x by height so each vertex lands where Flatten puts its shadow, with no perspective
      // divide since m33 is 1.
      m.m01 = -s * leanX;           // x' = s*x - s*leanX*(y - h) - 1
      m.m03 = s * (leanX * groundHeight - minX) - 1f;
      m.m11 = -s * leanZ;           // z' = s*z - s*leanZ*(y - h) - 1
      m.m12 = s;
      m.m13 = s * (leanZ * groundHeight - minZ) - 1f;
      m.m23 = 0.5f;                 // depth does not matter, only covered / not covered
      m.m33 = 1f;
      return m;
    }

    RenderTextureDescriptor Descriptor(int msaa)
    {
      // Falls back to ARGB32 where single-channel R8 targets are not supported.
      var format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
        ? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32;
      return new RenderTextureDescriptor(resolution, resolution, format, 0)
      {
        msaaSamples = msaa,
        useMipMap = false
      };
    }

    void EnsureTextures()
    {
      // Only the width is checked, since the texture is always square at resolution.
      if (m_Shadow != null && m_Shadow.width == resolution)
        return;
      Release(m_Shadow);
      m_Shadow = new RenderTexture(Descriptor(1))
      {
        name = "Ground Shadow",
        hideFlags = HideFlags.HideAndDontSave,
        wrapMode = TextureWrapMode.Clamp,
        filterMode = FilterMode.Bilinear
      };
      m_Shadow.Create();
    }
  }
}
