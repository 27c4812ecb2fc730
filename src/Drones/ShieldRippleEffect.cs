/*
 * Shows a short-lived shield hit on a grabbable object. A static spawn method creates a standalone
 * GameObject at the contact point, and Initialize builds an overlay for each renderer, plus a
 * point light, a particle burst and, on non-shatter hits only, a generated tick sound. Each frame,
 * Update advances one shared timer, keeps the effect on the target's moving contact point, dims
 * the light and recolors the overlays through UpdateWaveVisuals, until the object destroys itself.
 * OnDestroy then frees the overlay holders, copied meshes and materials it made. The shard texture
 * and the deflect clip are built once and kept in static fields that all instances share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoMarketHub.Drones;

/// <summary>
/// Visual/audio feedback when the Shield Drone stops a projectile or an enemy touches its mesh.
/// Per-object ripple overlays spread out from the exact contact point on the shield geometry.
/// </summary>
public sealed class ShieldRippleEffect : MonoBehaviour
{
    /// <summary>
    /// Overlay state for one renderer. Readable meshes get an offset vertex copy whose colors are
    /// rewritten every frame; all others reuse the source mesh and only pulse their material color,
    /// which IsVertexAnimated records.
    /// </summary>
    private sealed class MeshWaveTarget
    {
        public GameObject Holder;
        public MeshFilter MeshFilter;
        public Mesh DynamicMesh;
        public Material Material;
        public Vector3[] LocalVertices;
        /// <summary>
        /// One entry per vertex, reused every frame so recoloring allocates nothing.
        /// </summary>
        public Color32[] VertexColors;

        /// <summary>Wave source in the child mesh's local space.</summary>
        public Vector3 LocalImpact;

        /// <summary>
        /// Farthest offset-vertex distance from LocalImpact (readable case) or the source bounds
        /// diagonal (fallback), with a floor of 0.18 or 0.25; it sets how far the ripple reaches
        /// and how wide its band is.
        /// </summary>
        public float MaxDistance;
        public bool IsVertexAnimated;
    }

    /// <summary>
    /// Built on first use and shared by all effects; OnDestroy leaves them in place.
    /// </summary>
    private static Texture2D _shardTexture;
    private static AudioClip _deflectClip;

    private readonly List<MeshWaveTarget> _targets = [];
    /// <summary>
    /// Particle materials this effect owns; they are destroyed along with it.
    /// </summary>
    private readonly List<Material> _extraMaterials = [];

    private Transform _followTarget;
    /// <summary>
    /// Contact point in the target's local space, so the effect moves and turns with the object.
    /// </summary>
    private Vector3 _followLocalContact;
    private Light _flashLight;
    private Color _startColor;
    private Color _baseColor;
    private float _duration;
    private float _elapsed;
    private float _initialFlashIntensity;
    private bool _shattered;

    /// <summary>
    /// chargePercent is divided by ShieldBarrierDrone.MaxCharge to pick the settled shield color. A
    /// non-negative preHitChargePercent picks the color the wave starts from; otherwise start and
    /// end colors match. A shattered hit uses red for both. A null targetObj means nothing is
    /// spawned.
    /// </summary>
    public static void SpawnImpact(
        PhysGrabObject targetObj,
        Vector3 worldContactPoint,
        float chargePercent,
        bool shattered,
        float preHitChargePercent = -1f)
    {
        if (targetObj == null)
        {
            return;
        }

        var shieldColor = shattered
            ? ShieldDroneRegistry.ShieldRedColor
            : ShieldDroneRegistry.EvaluateShieldColor(chargePercent / ShieldBarrierDrone.MaxCharge, false);

        var beamColor = shattered
            ? ShieldDroneRegistry.ShieldRedColor
            : preHitChargePercent >= 0f
                ? ShieldDroneRegistry.EvaluateShieldColor(preHitChargePercent / ShieldBarrierDrone.MaxCharge, false)
                : shieldColor;

        var origin = worldContactPoint;
        var colliders = targetObj.GetComponentsInChildren<Collider>(false);

        // Prefer the physics contact point, but fall back to the object's midpoint or the
        // nearest collider surface point when the contact is missing or too far away.
        if (origin.sqrMagnitude < 0.0001f ||
            (origin - targetObj.transform.position).sqrMagnitude > 100f)
        {
            origin = targetObj.midPoint;

            // Only the first active collider is tried, aiming 0.2 above the pivot; with no
            // colliders the midpoint stays.
            if (colliders.Length > 0 && colliders[0] != null)
            {
                origin = colliders[0].ClosestPoint(
                    targetObj.transform.position + Vector3.up * 0.2f);
            }
        }

        // This object is not parented to the target. Update keeps it on the target's contact point
        // each frame, and it destroys itself.
        var go = new GameObject(shattered ? "ShieldShatterEffect" : "ShieldWaveEffect")
        {
            transform = { position = origin }
        };

        var effect = go.AddComponent<ShieldRippleEffect>();
        // The pre-hit color is the start and the settled color the end, so a normal hit's wave
        // blends from one to the other.
        effect.Initialize(
            targetObj.transform,
            origin,
            beamColor,
            shieldColor,
            shattered);
    }

    /// <summary>
    /// Must run right after AddComponent and before the first Update. It stores the contact in
    /// target-local space, sets the wave duration (0.52 s shatter, 0.62 s normal) and creates every
    /// child visual.
    /// </summary>
    private void Initialize(
        Transform targetRoot,
        Vector3 worldContact,
        Color startColor,
        Color endColor,
        bool shattered)
    {
        _followTarget = targetRoot;
        _followLocalContact = targetRoot.InverseTransformPoint(worldContact);
        _startColor = startColor;
        _baseColor = endColor;
        _shattered = shattered;
        _duration = shattered ? 0.52f : 0.62f;
        _elapsed = 0f;

        BuildMeshWaves(targetRoot, worldContact, startColor);
        SpawnImpactFlash(worldContact, startColor, shattered);
        SpawnContactParticles(worldContact, startColor, shattered);
        PlayShieldSound(shattered);
    }

    private void BuildMeshWaves(Transform targetRoot, Vector3 worldContact, Color shieldColor)
    {
        // Shaders are tried in order; if none exists, no overlays are made, but the light,
        // particles and sound still run.
        var shader = Shader.Find("Sprites/Default")
            ?? Shader.Find("Particles/Standard Unlit")
            ?? Shader.Find("Standard");

        if (shader == null)
        {
            return;
        }

        var renderers = targetRoot.GetComponentsInChildren<MeshRenderer>(false);
        foreach (var renderer in renderers)
        {
            if (renderer == null || !renderer.enabled)
            {
                continue;
            }

            // Renderers under an ItemDrone are skipped, so the drone gets no overlay.
            if (renderer.GetComponentInParent<ItemDrone>() != null)
            {
                continue;
            }

            var sourceFilter = renderer.GetComponent<MeshFilter>();
            var sourceMesh = sourceFilter != null ? sourceFilter.sharedMesh : null;
            if (sourceMesh == null)
            {
                continue;
            }

            // The holder is a child of the source renderer with an identity transform, so it sits
            // exactly on the renderer and shares the local space that LocalImpact is measured in.
            var holder = new GameObject("ShieldFilmOverlay");
            holder.transform.SetParent(renderer.transform, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            // Queue 3150 lies in the transparent range, so the overlay draws after opaque
            // geometry.
            var material = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 3150
            };

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }

            var overlayRenderer = holder.AddComponent<MeshRenderer>();
            overlayRenderer.sharedMaterial = material;
            overlayRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            overlayRenderer.receiveShadows = false;

            var overlayFilter = holder.AddComponent<MeshFilter>();
            var localImpact = renderer.transform.InverseTransformPoint(worldContact);

            // Per-vertex coloring needs CPU-readable data; meshes above 25000 vertices also take
            // the pulse fallback, which keeps the per-frame vertex loop bounded.
            if (sourceMesh.isReadable && sourceMesh.vertexCount > 0 && sourceMesh.vertexCount <= 25000)
            {
                var dynamicMesh = BuildExtrudedCopy(
                    sourceMesh,
                    out var localVerts,
                    out var maxDist,
                    localImpact);

                overlayFilter.sharedMesh = dynamicMesh;

                _targets.Add(new MeshWaveTarget
                {
                    Holder = holder,
                    MeshFilter = overlayFilter,
                    DynamicMesh = dynamicMesh,
                    Material = material,
                    LocalVertices = localVerts,
                    VertexColors = new Color32[localVerts.Length],
                    LocalImpact = localImpact,
                    MaxDistance = Mathf.Max(0.18f, maxDist),
                    IsVertexAnimated = true
                });

                continue;
            }

            // Non-readable mesh (common for imported props): fall back to a slightly
            // inflated copy with a vertex-independent pulse from the contact center.
            holder.transform.localScale = Vector3.one * 1.025f;
            overlayFilter.sharedMesh = sourceMesh;

            _targets.Add(new MeshWaveTarget
            {
                Holder = holder,
                MeshFilter = overlayFilter,
                DynamicMesh = null,
                Material = material,
                LocalVertices = null,
                VertexColors = null,
                LocalImpact = localImpact,
                MaxDistance = Mathf.Max(0.25f, sourceMesh.bounds.size.magnitude),
                IsVertexAnimated = false
            });
        }

        // Applies progress 0 at once, which leaves the overlays almost invisible (radius 0, pulse
        // sin 0) instead of showing the material's plain white until the first Update.
        UpdateWaveVisuals(0f);
    }

    /// <summary>
    /// Clone geometry with a tiny outward normal push so the ripple renders on top
    /// of the original surface without z-fighting.
    /// </summary>
    private static Mesh BuildExtrudedCopy(
        Mesh src,
        out Vector3[] outVerts,
        out float maxDist,
        Vector3 localImpact)
    {
        var verts = src.vertices;
        var normals = src.normals;
        var hasNormals = normals != null && normals.Length == verts.Length;
        var radius = src.bounds.extents.magnitude;
        // The push is 1.5% of the bounds half-diagonal, clamped to 0.004–0.014; for example, a
        // half-diagonal of 0.5 gives 0.0075.
        var offset = Mathf.Clamp(radius * 0.015f, 0.004f, 0.014f);

        outVerts = new Vector3[verts.Length];
        maxDist = 0f;
        var center = src.bounds.center;

        for (var i = 0; i < verts.Length; i++)
        {
            var v = verts[i];
            // Vertices with missing or near-zero normals are pushed away from the bounds center
            // instead.
            var normal = hasNormals && normals[i].sqrMagnitude > 0.0001f
                ? normals[i].normalized
                : (v - center).normalized;

            var ev = v + normal * offset;
            outVerts[i] = ev;

            // maxDist is measured on the pushed vertices, the same positions UpdateWaveVisuals
            // measures against.
            var d = Vector3.Distance(ev, localImpact);
            if (d > maxDist)
            {
                maxDist = d;
            }
        }

        // The index format is copied so that meshes with 32-bit indices keep valid triangles.
        var mesh = new Mesh
        {
            hideFlags = HideFlags.HideAndDontSave,
            indexFormat = src.indexFormat,
            vertices = outVerts,
        };

        if (hasNormals)
        {
            mesh.normals = normals;
        }

        mesh.subMeshCount = src.subMeshCount;
        for (var sm = 0; sm < src.subMeshCount; sm++)
        {
            mesh.SetTriangles(src.GetTriangles(sm), sm);
        }

        // Source bounds are reused without recalculation; they are smaller than the pushed
        // vertices by at most the offset.
        mesh.bounds = src.bounds;

        return mesh;
    }

    /// <summary>
    /// The light is a child of this object, so it follows the contact point; Update fades it out.
    /// </summary>
    private void SpawnImpactFlash(Vector3 pos, Color shieldColor, bool shattered)
    {
        var lightGo = new GameObject("ShieldFlashLight");
        lightGo.transform.SetParent(transform, false);
        lightGo.transform.position = pos;

        _flashLight = lightGo.AddComponent<Light>();
        _flashLight.type = LightType.Point;
        _flashLight.color = shieldColor;
        _flashLight.range = shattered ? 5.2f : 3.2f;
        _initialFlashIntensity = shattered ? 4.2f : 2.3f;
        _flashLight.intensity = _initialFlashIntensity;
        _flashLight.shadows = LightShadows.None;
    }

    private void SpawnContactParticles(Vector3 pos, Color shieldColor, bool shattered)
    {
        var shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
        if (shader == null)
        {
            return;
        }

        var shardTex = GetOrCreateShardTexture();
        var mat = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        _extraMaterials.Add(mat);

        if (mat.HasProperty("_MainTex"))
        {
            mat.SetTexture("_MainTex", shardTex);
        }

        if (mat.HasProperty("_Color"))
        {
            mat.SetColor("_Color", Color.white);
        }

        var go = new GameObject(shattered ? "ShieldShatterShards" : "ShieldImpactSparks");
        go.transform.SetParent(transform, false);
        go.transform.position = pos;

        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared before setup, because settings such as main.duration cannot be
        // changed while the system is playing.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.duration = 0.65f;
        main.loop = false;
        main.playOnAwake = false;
        // World space keeps shards that are already out from being dragged along as the effect
        // tracks the target.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = shattered
            ? new ParticleSystem.MinMaxCurve(0.45f, 0.85f)
            : new ParticleSystem.MinMaxCurve(0.2f, 0.38f);
        main.startSpeed = shattered
            ? new ParticleSystem.MinMaxCurve(2.2f, 5.8f)
            : new ParticleSystem.MinMaxCurve(1f, 2.8f);
        main.startSize = shattered
            ? new ParticleSystem.MinMaxCurve(0.055f, 0.14f)
            : new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
        main.gravityModifier = shattered ? 0.72f : 0.15f;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            Color.Lerp(shieldColor, Color.white, shattered ? 0.25f : 0.45f),
            shieldColor);
        main.maxParticles = shattered ? 48 : 18;

        var emission = ps.emission;
        emission.enabled = true;
        // No steady emission, only one burst at time 0: 38 shards on a shatter, 14 sparks
        // otherwise.
        emission.rateOverTime = 0f;
        emission.SetBursts(
        [
            new ParticleSystem.Burst(0f, shattered ? (short)38 : (short)14)
        ]);

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = shattered ? 0.16f : 0.05f;

        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-9f, 9f);

        var sizeOverLifetime = ps.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        var sizeCurve = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.75f, 0.55f),
            new Keyframe(1f, 0f));
        // Particles shrink to 55% at three quarters of their life and to nothing at the end.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        var psRenderer = go.GetComponent<ParticleSystemRenderer>();
        psRenderer.sharedMaterial = mat;
        psRenderer.renderMode = ParticleSystemRenderMode.Billboard;

        ps.Play();
    }

    private void PlayShieldSound(bool shattered)
    {
        // Shatter hits play no sound.
        if (shattered)
        {
            return;
        }

        var clip = GetOrCreateDeflectClip();
        // The source lives on this GameObject and dies with it after 0.72 s, well after the 0.11 s
        // clip ends.
        var src = gameObject.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 1f;
        src.minDistance = 1.5f;
        src.maxDistance = 16f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.volume = 0.14f;
        src.pitch = UnityEngine.Random.Range(0.96f, 1.05f);
        src.Play();
    }

    private void Update()
    {
        _elapsed += Time.deltaTime;
        // t is normalized progress; the 0.05 floor avoids dividing by zero.
        var t = Mathf.Clamp01(_elapsed / Mathf.Max(0.05f, _duration));

        if (_followTarget != null)
        {
            transform.position = _followTarget.TransformPoint(_followLocalContact);
        }

        if (_flashLight != null)
        {
            // Steep falloff: at t = 0.5 the light is at 0.5^2.2 ≈ 0.22 of its starting intensity.
            var flashT = 1f - Mathf.Clamp01(t);
            flashT = Mathf.Pow(flashT, 2.2f);
            _flashLight.intensity = _initialFlashIntensity * flashT;
        }

        UpdateWaveVisuals(t);

        // Destruction comes later than the wave duration (0.72 vs 0.62 s, 1.15 vs 0.52 s), so
        // overlays are hidden at t = 1 while particles keep flying for the rest.
        var destroyAfter = _shattered ? 1.15f : 0.72f;
        if (_elapsed >= destroyAfter)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Normal hit: fresh color ring expands from the render/contact color (which may
    /// have changed) into the post-hit shield color, slower with a long soft trail.
    /// Shatter: bright red diffusion from the exact contact point.
    /// </summary>
    private void UpdateWaveVisuals(float progress)
    {
        // Normal hits use a slower, softer wave with a long fade-out trail behind it.
        var intensityEnvelope = _shattered
            ? Mathf.Pow(1f - progress, 1.4f)
            : Mathf.SmoothStep(1f, 0f, Mathf.Clamp01((progress - 0.35f) / 0.65f));

        // The envelope above holds at 1 for normal hits until progress 0.35 and then eases to 0; a
        // shatter decays as (1 − p)^1.4. A shatter keeps one color, while a normal hit eases from
        // the pre-hit color to the settled one.
        var colorBlend = _shattered
            ? _baseColor
            : Color.Lerp(_startColor, _baseColor, Mathf.SmoothStep(0f, 1f, progress));

        // Crest color, pulled 50% (shatter) or 65% (normal) toward white.
        var waveGlow = Color.Lerp(colorBlend, Color.white, _shattered ? 0.5f : 0.65f);

        for (var i = _targets.Count - 1; i >= 0; i--)
        {
            var target = _targets[i];
            // Holders that are already gone, for example destroyed along with their renderer, are
            // skipped.
            if (target.Holder == null)
            {
                continue;
            }

            // At full progress each overlay is hidden, not destroyed; OnDestroy removes it later.
            if (progress >= 1f)
            {
                target.Holder.SetActive(false);
                continue;
            }

            if (!target.IsVertexAnimated ||
                target.DynamicMesh == null ||
                target.LocalVertices == null ||
                target.VertexColors == null)
            {
                // Fallback pulse: alpha follows sin(p·π) and peaks mid-effect. At p = 0.5 a normal
                // hit gives 0.58 × 1 × 0.865 ≈ 0.50. A material without _Color never changes.
                if (target.Material.HasProperty("_Color"))
                {
                    var glowAlpha = (_shattered ? 0.75f : 0.58f)
                        * Mathf.Sin(progress * Mathf.PI)
                        * intensityEnvelope;

                    target.Material.SetColor(
                        "_Color",
                        new Color(colorBlend.r, colorBlend.g, colorBlend.b, glowAlpha));
                }

                continue;
            }

            var verts = target.LocalVertices;
            var colors = target.VertexColors;
            var localImpact = target.LocalImpact;

            // Ripple radius starts at the contact point and grows outward over the surface.
            var waveEase = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / (_shattered ? 0.72f : 0.78f)));
            // The radius reaches 1.18 × MaxDistance by progress 0.72 (shatter) or 0.78, so even
            // the farthest vertex ends up inside the wave.
            var radius = waveEase * (target.MaxDistance * 1.18f);

            // Leading wavefront band; normal hits trail much farther behind the wave.
            var band = Mathf.Max(0.14f, target.MaxDistance * (_shattered ? 0.42f : 0.3f));

            for (var vi = 0; vi < verts.Length; vi++)
            {
                var dist = Vector3.Distance(verts[vi], localImpact);
                // signed is how far behind the wavefront the vertex lies; a negative value means
                // the wave has not reached it, so it stays fully transparent.
                var signed = radius - dist;

                if (signed < 0f)
                {
                    colors[vi] = new Color32(0, 0, 0, 0);
                    continue;
                }

                float alpha;
                Color vertexColor;

                // Inside the band the crest is sin(u·π), brightest mid-band. With MaxDistance 1 on
                // a normal hit the band is 0.3, so a vertex 0.15 behind the front has u = 0.5,
                // crest 1 and alpha 0.85 × envelope.
                if (signed <= band)
                {
                    var u = signed / band;
                    var crest = Mathf.Sin(u * Mathf.PI);
                    alpha = Mathf.Clamp01((0.35f + 0.65f * crest)
                        * (_shattered ? 0.92f : 0.85f)
                        * intensityEnvelope);

                    vertexColor = Color.Lerp(colorBlend, waveGlow, crest * 0.78f);
                }
                else
                {
                    // Behind the band, the alpha factor falls from 0.42 to 0.18 across 0.85 ×
                    // MaxDistance + 0.1, then stays at 0.18.
                    var trail = Mathf.Clamp01(1f - (signed - band) / (target.MaxDistance * 0.85f + 0.1f));
                    alpha = Mathf.Clamp01((0.18f + 0.24f * trail)
                        * (_shattered ? 0.65f : 0.72f)
                        * intensityEnvelope);

                    vertexColor = colorBlend;
                }

                colors[vi] = (Color32)new Color(vertexColor.r, vertexColor.g, vertexColor.b, alpha);
            }

            // The mesh shows the new colors only once the array is assigned back to it.
            target.DynamicMesh.colors32 = colors;
        }
    }

    /// <summary>
    /// Overlay holders are parented to the target rather than to this object, so they must be
    /// destroyed here. Fallback overlays never destroy the source mesh, since their DynamicMesh is
    /// null.
    /// </summary>
    private void OnDestroy()
    {
        for (var i = 0; i < _targets.Count; i++)
        {
            var t = _targets[i];
            if (t.Holder != null)
            {
                Destroy(t.Holder);
            }

            if (t.DynamicMesh != null)
            {
                Destroy(t.DynamicMesh);
            }

            if (t.Material != null)
            {
                Destroy(t.Material);
            }
        }

        _targets.Clear();

        for (var i = 0; i < _extraMaterials.Count; i++)
        {
            if (_extraMaterials[i] != null)
            {
                Destroy(_extraMaterials[i]);
            }
        }

        _extraMaterials.Clear();
    }

    /// <summary>
    /// A 32×32 white texture whose alpha forms a diamond, solid at the center and narrower along x
    /// (weight 1.15) than along y (0.85); at the center both core and spark clamp to 1, giving
    /// alpha 1.
    /// </summary>
    private static Texture2D GetOrCreateShardTexture()
    {
        if (_shardTexture != null)
        {
            return _shardTexture;
        }

        const int size = 32;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };

        // center = 15.5 falls between the two middle pixels, so dx and dy are 1 at the edges.
        var center = size / 2f - 0.5f;

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = Mathf.Abs(x - center) / center;
                var dy = Mathf.Abs(y - center) / center;

                var radial = dx * 1.15f + dy * 0.85f;
                var core = Mathf.Clamp01((1f - radial) * 3.2f);
                var spark = Mathf.Clamp01((0.65f - radial) * 2.5f);

                var a = Mathf.Clamp01(core * 0.75f + spark * 0.25f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }

        tex.Apply();
        _shardTexture = tex;
        return tex;
    }

    /// <summary>
    /// A mono 44.1 kHz tick of about 4851 samples (0.11 s) that glides from 820 Hz down to 620 Hz,
    /// built once and cached.
    /// </summary>
    private static AudioClip GetOrCreateDeflectClip()
    {
        if (_deflectClip != null)
        {
            return _deflectClip;
        }

        const int sampleRate = 44100;
        const float duration = 0.11f;
        const float baseFreq = 820f;
        const float endFreq = 620f;

        var sampleCount = Mathf.CeilToInt(sampleRate * duration);
        var samples = new float[sampleCount];
        var phase = 0.0;

        for (var i = 0; i < sampleCount; i++)
        {
            var t = i / (float)sampleRate;
            var norm = t / duration;

            // Quick crisp tick: attack → fast exp decay, slight downward chirp
            var attack = Mathf.Sin(Mathf.Min(1f, t / 0.01f) * Mathf.PI * 0.5f);
            // The quarter-sine attack reaches full level after 10 ms; exp(−11·norm) leaves about
            // exp(−11) of it by the end.
            var decay = Mathf.Exp(-11f * norm);
            var env = attack * decay;

            var targetFreq = Mathf.Lerp(baseFreq, endFreq, norm);
            // Phase is summed sample by sample in double, so the waveform stays continuous while
            // the frequency sweeps.
            phase += Math.PI * 2.0 * targetFreq / sampleRate;

            // With the envelope at most 1, the peak is 0.35, so the ±0.95 clamp never cuts in.
            var tone = (float)Math.Sin(phase) * env * 0.35f;
            samples[i] = Mathf.Clamp(tone, -0.95f, 0.95f);
        }

        var clip = AudioClip.Create("ShieldDeflectSFX", sampleCount, 1, sampleRate, false);
        clip.hideFlags = HideFlags.HideAndDontSave;
        clip.SetData(samples, 0);

        _deflectClip = clip;
        return clip;
    }
}
