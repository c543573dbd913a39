// Stand-in for the game's own assembly (Assembly-CSharp): a body's ground (the PQS), its quads and its mods,
// with the fields that the add-on reads. The quads are laid out and shown or hidden; nothing builds meshes.
using System;
using System.Linq;
using LibNoise;
using UnityEngine;

public class PQS : MonoBehaviour
{
    private const int Deepest = 10;

    public double radius, radiusMax;
    public Material surfaceMaterial;
    public double visRadSeaLevelValue = 200d, visRadAltitudeValue = 1.8d;
    public double horizonDistance, horizonAngle, visibleAltitude;
    public bool isActive = true;
    public Vector3d relativeTargetPositionNormalized;
    public PQ[] quads;
    public Transform target;
    private PQSMod[] mods;
    private int modCount;

    // The mods under it gathered and set up.
    private void Start()
    {
        mods = GetComponentsInChildren<PQSMod>(true);
        modCount = mods.Length;
        foreach (var mod in mods)
        {
            mod.sphere = this;
            mod.OnSetup();
        }
    }

    // Where the target is, its horizon, and the quads near it split finer; a leaf is drawn within the
    // visible radius times the horizon.
    private void Update()
    {
        if (target == null) return;
        var at = (Vector3d)transform.InverseTransformPoint(target.position);
        relativeTargetPositionNormalized = at.normalized;
        visibleAltitude = at.magnitude - radius;
        var over = Math.Max(0d, visibleAltitude);
        horizonDistance = Math.Sqrt(over * over + 2d * radius * over);
        horizonAngle = Math.Acos(radius / (radius + over));
        var shown = visRadSeaLevelValue * horizonDistance * Math.Sin(horizonAngle);
        quads = new[] { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward }
            .Select(face => Quad(face, 0d, 0d, 1d, 0, shown)).ToArray();
    }

    // The part of a cube's face around a, b, half s wide, on the sphere.
    private PQ Quad(Vector3 face, double a, double b, double s, int level, double shown)
    {
        var u = new Vector3(face.y, face.z, face.x);
        var v = Vector3.Cross(face, u);
        var quad = new PQ
        {
            positionPlanetRelative = ((Vector3d)face + (Vector3d)u * a + (Vector3d)v * b).normalized,
            scalePlaneRelative = s
        };
        var distance = Math.Acos(Math.Max(-1d, Math.Min(1d, Vector3d.Dot(quad.positionPlanetRelative, relativeTargetPositionNormalized)))) * radius;
        if (level < Deepest && distance - 1.42 * s * radius < 4d * s * radius)
        {
            var h = s / 2d;
            quad.isSubdivided = true;
            quad.subNodes = new[]
            {
                Quad(face, a - h, b - h, h, level + 1, shown), Quad(face, a + h, b - h, h, level + 1, shown),
                Quad(face, a - h, b + h, h, level + 1, shown), Quad(face, a + h, b + h, h, level + 1, shown)
            };
        }
        else quad.isVisible = quad.meshRenderer.enabled = distance <= shown;
        return quad;
    }

    // From the centre, by the height map.
    public double GetSurfaceHeight(Vector3d radial)
    {
        // Only the first height map counts here. The game's PQS runs every mod's height pass, so
        // the ridges, noise, decals and flat areas set on Kerbin leave this height unchanged.
        var heights = GetComponentsInChildren<PQSMod_VertexHeightMap>(true).FirstOrDefault();
        if (heights == null) return radius;
        var n = radial.normalized;
        var u = Math.Atan2(n.z, n.x) / (2d * Math.PI) + 0.5d;
        var v = Math.Asin(Math.Max(-1d, Math.Min(1d, n.y))) / Math.PI + 0.5d;
        return radius + heights.heightMapOffset + heights.heightMapDeformity * heights.heightMap.GetPixelFloat(u, v);
    }
}

public sealed class PQ
{
    public Vector3d positionPlanetRelative;
    public double scalePlaneRelative;
    public bool isSubdivided, isVisible;
    public PQ[] subNodes;
    public MeshRenderer meshRenderer = new MeshRenderer();
}

public class PQSMod : MonoBehaviour
{
    public PQS sphere;
    /// <summary>
    /// Setup is the only hook here. The game's PQSMod also has vertex-building passes that its mods
    /// override to shape the ground, and no mod here has them.
    /// </summary>
    public virtual void OnSetup() { }
}

public sealed class PQSMod_VertexHeightMap : PQSMod
{
    public MapSO heightMap;
    public double heightMapOffset, heightMapDeformity;
    public bool scaleDeformityByRadius;
}

public sealed class PQSMod_VertexRidgedAltitudeCurve : PQSMod
{
    public double deformity, ridgedAddFrequency, ridgedAddLacunarity, simplexOctaves, simplexFrequency, simplexHeightStart, simplexHeightEnd;
    public int ridgedAddSeed, ridgedAddOctaves, simplexSeed;
    public float ridgedMinimum;
    public NoiseQuality ridgedMode;
    public AnimationCurve simplexCurve;
    private Simplex simplex;
    public override void OnSetup() => simplex = new Simplex(simplexSeed);
}

public sealed class PQSMod_VertexSimplexHeightAbsolute : PQSMod
{
    public int seed;
    public double deformity, octaves, frequency;
    private Simplex simplex;
    public override void OnSetup() => simplex = new Simplex(seed);
}

public sealed class PQSMod_VertexHeightNoiseVertHeightCurve2 : PQSMod
{
    public double deformity, ridgedAddFrequency, ridgedAddLacunarity, ridgedSubFrequency, ridgedSubLacunarity,
        simplexOctaves, simplexFrequency, simplexHeightStart, simplexHeightEnd;
    public int ridgedAddSeed, ridgedAddOctaves, ridgedSubSeed, ridgedSubOctaves, simplexSeed;
    public NoiseQuality ridgedMode;
    public AnimationCurve simplexCurve;
}

public class PQSMod_MapDecal : PQSMod
{
    public double radius, heightMapDeformity, absoluteOffset;
    public Vector3 position;
    public float angle, smoothHeight;
    public MapSO heightMap, colorMap;
    public bool absolute, useAlphaHeightSmoothing, cullBlack;
}

public sealed class PQSMod_MapDecalTangent : PQSMod_MapDecal { }

public sealed class PQSMod_FlattenArea : PQSMod
{
    public Vector3d position;
    public double innerRadius, outerRadius, flattenTo, smoothStart, smoothEnd;
    private Vector3d posNorm;
    // Where it lies, over the radius.
    public override void OnSetup() => posNorm = position / sphere.radius;
}

public sealed class PQSLandControl : PQSMod
{
    public LandClass[] landClasses;
    public bool useHeightMap;
    public double vHeightMax;
    public int altitudeSeed, latitudeSeed, longitudeSeed;
    public Simplex altitudeSimplex, latitudeSimplex, longitudeSimplex;

    public override void OnSetup()
    {
        altitudeSimplex = new Simplex(altitudeSeed);
        latitudeSimplex = new Simplex(latitudeSeed);
        longitudeSimplex = new Simplex(longitudeSeed);
        foreach (var land in landClasses)
        {
            land.coverageSimplex = new Simplex(land.coverageSeed);
            land.noiseSimplex = new Simplex(land.noiseSeed);
        }
    }

    public sealed class LandClass
    {
        public int coverageSeed, noiseSeed;
        public Simplex coverageSimplex, noiseSimplex;
    }
}

// The body's ground fading into its far planet, by the target's altitude.
public sealed class PQSMod_CelestialBodyTransform : PQSMod
{
    public AltitudeFade planetFade;

    private void Update()
    {
        var fade = planetFade;
        if (fade == null || sphere == null || sphere.surfaceMaterial == null) return;
        var t = Mathf.Clamp01((float)(sphere.visibleAltitude - fade.fadeStart) / (fade.fadeEnd - fade.fadeStart));
        sphere.surfaceMaterial.SetFloat(fade.fadeFloatName, fade.valueStart + t * (fade.valueEnd - fade.valueStart));
    }

    public sealed class AltitudeFade
    {
        public string fadeFloatName;
        public float fadeStart, fadeEnd, valueStart, valueEnd, highQualityShaderFadeStart, highQualityShaderFadeEnd;
    }
}

// Stand-in for the city-lights mod's PQS mod, found by its type's name: it lays its material on the ground.
public sealed class MaterialPQS : PQSMod
{
    public Material material;
}
