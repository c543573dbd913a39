// Stand-in for the game's own assembly (Assembly-CSharp): the game's part that starts its add-ons, and its
// flight scene as this stand-in builds it: the sun, stock Kerbin and the Mun, a craft and the flight camera.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

// The classes marked [KSPAddon] in the loaded assemblies that build on the game's, made at their stage;
// those marked once, once a game.
public static class Addons
{
    private static readonly HashSet<Type> started = new HashSet<Type>();
    private static readonly List<GameObject> flight = new List<GameObject>();

    public static void Start(KSPAddon.Startup stage)
    {
        var game = typeof(KSPAddon).Assembly.GetName().Name;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // The game looks for add-ons only in the assemblies it loaded from GameData. Here any
            // assembly in the process that references the game's is searched, which is why Program
            // loads the add-on by hand first.
            if (assembly.GetReferencedAssemblies().All(n => n.Name != game)) continue;
            foreach (var type in assembly.GetTypes())
            {
                var addon = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon));
                if (addon == null || addon.startup != stage || addon.once && !started.Add(type)) continue;
                var made = new GameObject(type.Name);
                made.AddComponent(type);
                if (stage == KSPAddon.Startup.Flight) flight.Add(made);
            }
        }
    }

    // The flight's add-ons destroyed, as the scene ends.
    public static void End()
    {
        foreach (var made in flight) UnityEngine.Object.Destroy(made);
        flight.Clear();
    }
}

public static class Flight
{
    public static Camera camera;

    // Under the camera and the craft: Kerbin's space centre.
    private static readonly Vector3d spot = new Vector3d(157000d, -3000d, -570000d).normalized;

    // Kerbin's land control's seeds; its other two noises are the ridged and the simplex layers'.
    private static readonly int[] landSeeds =
    {
        121214, 14554, 454545, 1247389, 121221, 44473, 4563456, 453737, 44445, 1,
        973572, 8687, 6858, 17857, 435345, 212121, 47373, 768453
    };

    private static readonly string[] groundLook =
    {
        "_saturation=1", "_contrast=1.2", "_groundTexStart=2000", "_groundTexEnd=10000", "_powerNear=0.6", "_powerFar=0.4",
        "_steepPower=1.5", "_steepTexStart=0", "_steepTexEnd=20000", "_steepNearTiling=50", "_steepTiling=5",
        "_lowNearTiling=1000", "_lowMultiFactor=10", "_midNearTiling=1000", "_midMultiFactor=10",
        "_highNearTiling=1000", "_highMultiFactor=10", "_lowStart=0", "_lowEnd=0.3", "_highStart=0.6", "_highEnd=1",
        "_PlanetOpacity=0"
    };

    private static readonly string[] faces = { "xn", "xp", "yn", "yp", "zn", "zp" };

    // The bodies, Kerbin given back; lights "cube", "six" or "config" lays the city-lights mod on it.
    public static CelestialBody Build(string lights = null)
    {
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.45f, 0.5f, 0.6f);
        RenderSettings.ambientEquatorColor = new Color(0.3f, 0.3f, 0.3f);
        RenderSettings.ambientGroundColor = new Color(0.1f, 0.1f, 0.1f);
        Shader.SetGlobalFloat("_globalDensity", 0.00008f);
        Shader.SetGlobalFloat("_heightDensityAtViewer", 0.9f);
        Planetarium.fetch.Sun = Body("Sun", 261600000d, new Vector3(0f, 0f, 1.36e10f));
        Sun.Instance = new Sun { sunLight = new GameObject("SunLight").AddComponent<Light>() };
        Sun.Instance.sunLight.color = new Color(1f, 0.96f, 0.9f);
        Body("Mun", 200000d, new Vector3(12000000f, 0f, 0f));
        var kerbin = Body("Kerbin", 600000d, Vector3.zero);

        var sphere = new GameObject("Kerbin");
        sphere.transform.parent = kerbin.transform;
        var pqs = kerbin.pqsController = sphere.AddComponent<PQS>();
        pqs.radius = 600000d;
        pqs.radiusMax = 607000d;
        var look = new Shader("Terrain/PQS/PQS Main Shader", groundLook.Select(p => p.Split('=')[0])
            .Concat(new[] { "_tintColor", "_lowTex", "_midTex", "_highTex", "_steepTex", "_fogColorRamp" }).ToArray());
        pqs.surfaceMaterial = new Material(look) { name = "Kerbin's ground", shaderKeywords = new[] { "AERIAL_ON", "LOW_TEXTURING_ON", "STEEP_TEXTURING_ON" } };
        foreach (var p in groundLook.Select(p => p.Split('=')))
            pqs.surfaceMaterial.SetFloat(p[0], float.Parse(p[1], CultureInfo.InvariantCulture));
        pqs.surfaceMaterial.SetColor("_tintColor", new Color(0.9f, 1f, 0.9f, 0.1f));
        foreach (var name in new[] { "_lowTex", "_midTex", "_highTex", "_steepTex", "_fogColorRamp" })
            pqs.surfaceMaterial.SetTexture(name, Blank(name));

        // 4096 x 2048 heights, gently rolling
        var across = Enumerable.Range(0, 4096).Select(x => 80 * Math.Sin(x * 0.0061)).ToArray();
        var heights = new byte[4096 * 2048];
        for (var y = 0; y < 2048; y++)
        {
            var along = Math.Cos(y * 0.0093);
            for (var x = 0; x < 4096; x++)
                heights[y * 4096 + x] = (byte)(110 + across[x] * along);
        }
        Mod<PQSMod_VertexHeightMap>(pqs, "_Height", m =>
        {
            m.heightMap = new MapSO("kerbin_height_new", 4096, 2048, 1, heights);
            m.heightMapOffset = -1500d;
            m.heightMapDeformity = 5000d;
        });
        Mod<PQSMod_VertexRidgedAltitudeCurve>(pqs, "_Height_Ridged", m =>
        {
            m.deformity = 750d;
            m.ridgedAddSeed = 1384047773;
            m.ridgedAddFrequency = 140d;
            m.ridgedAddLacunarity = 2.5d;
            m.ridgedAddOctaves = 3;
            m.ridgedMinimum = -0.7f;
            m.ridgedMode = LibNoise.NoiseQuality.Standard;
            m.simplexSeed = 248775058;
            m.simplexOctaves = 2d;
            m.simplexFrequency = 50d;
            m.simplexHeightEnd = 6000d;
            m.simplexCurve = new AnimationCurve(new Keyframe[8]);
        });
        Mod<PQSMod_VertexSimplexHeightAbsolute>(pqs, "_Height_Simplex", m =>
        {
            m.seed = 453453435;
            m.deformity = 485d;
            m.octaves = 8d;
            m.frequency = 24d;
        });
        Mod<PQSMod_VertexHeightNoiseVertHeightCurve2>(pqs, "_Height_Mountains", m =>
        {
            m.deformity = 4000d;
            m.ridgedAddSeed = 1384047773;
            m.ridgedAddFrequency = 48d;
            m.ridgedAddLacunarity = 4d;
            m.ridgedAddOctaves = 6;
            m.ridgedSubSeed = 2113370706;
            m.ridgedSubFrequency = 32d;
            m.ridgedSubLacunarity = 4d;
            m.ridgedSubOctaves = 6;
            m.ridgedMode = LibNoise.NoiseQuality.Low;
            m.simplexSeed = 248775058;
            m.simplexOctaves = 4d;
            m.simplexFrequency = 32d;
            m.simplexHeightStart = 800d;
            m.simplexHeightEnd = 4600d;
            m.simplexCurve = new AnimationCurve(new Keyframe[3]);
        });
        Decal<PQSMod_MapDecalTangent>(pqs, "IslandAirfield", 1200d, new Vector3(186100f, -15810f, -570000f), 110f, "island_runway_decal", 256, 200d, -85d, 0.2f, true);
        Decal<PQSMod_MapDecal>(pqs, "KSC2", 2000d, new Vector3(-468960f, 211164.7f, -310261f), 220f, "decal_spaceport_0_height", 1024, 100d, 400d, 0.1f, false);
        Decal<PQSMod_MapDecalTangent>(pqs, "KSC", 7500d, new Vector3(157000f, -3000f, -570000f), 220f, "ksc_decal_heightMap", 1024, 70d, 0d, 0f, false);
        Flat(pqs, "Pyramids", new Vector3d(-468635.1d, -68111.1d, -370297.1d), 400d, 1000d, 1300d);
        Flat(pqs, "Desert_Airfield", new Vector3d(-483136d, -68639.9d, -350503.8d), 2000d, 4500d, 820d);
        Mod<PQSLandControl>(pqs, "_LandClass", m =>
        {
            m.vHeightMax = 3500d;
            m.altitudeSeed = landSeeds[0];
            m.latitudeSeed = landSeeds[1];
            m.longitudeSeed = landSeeds[2];
            m.landClasses = Enumerable.Range(0, 11).Select(i => new PQSLandControl.LandClass
            { coverageSeed = landSeeds[3 + 2 * i % 15], noiseSeed = landSeeds[3 + (2 * i + 1) % 15] }).ToArray();
        });
        Mod<PQSMod_CelestialBodyTransform>(pqs, "_CelestialBodyTransform", m => m.planetFade = new PQSMod_CelestialBodyTransform.AltitudeFade
        { fadeFloatName = "_PlanetOpacity", fadeStart = 30000f, fadeEnd = 60000f, valueStart = 0f, valueEnd = 1f });
        if (lights != null) Lights(pqs, lights);
        return kerbin;
    }

    private static CelestialBody Body(string name, double radius, Vector3 at)
    {
        var body = new GameObject(name).AddComponent<CelestialBody>();
        body.bodyName = name;
        body.Radius = radius;
        body.transform.position = at;
        FlightGlobals.Bodies.Add(body);
        return body;
    }

    private static void Mod<T>(PQS pqs, string name, Action<T> set) where T : PQSMod
    {
        var made = new GameObject(name);
        made.transform.parent = pqs.transform;
        set(made.AddComponent<T>());
    }

    private static void Decal<T>(PQS pqs, string name, double radius, Vector3 at, float angle, string map, int size,
        double deformity, double offset, float smooth, bool cullBlack) where T : PQSMod_MapDecal
        => Mod<T>(pqs, name, m =>
        {
            m.radius = radius;
            m.position = at;
            m.angle = angle;
            // The decal's map is a byte ramp that repeats every 251 bytes, not an image from the
            // game's files.
            m.heightMap = new MapSO(map, size, size, 2, Enumerable.Range(0, size * size * 2).Select(i => (byte)(i % 251)).ToArray());
            m.heightMapDeformity = deformity;
            m.absolute = true;
            m.absoluteOffset = offset;
            m.smoothHeight = smooth;
            m.useAlphaHeightSmoothing = true;
            m.cullBlack = cullBlack;
        });

    private static void Flat(PQS pqs, string name, Vector3d at, double inner, double outer, double to)
        => Mod<PQSMod_FlattenArea>(pqs, name, m =>
        {
            m.position = at;
            m.innerRadius = inner;
            m.outerRadius = outer;
            m.flattenTo = to;
        });

    private static Texture2D Blank(string name) => new Texture2D(1, 1) { name = name };

    // The city-lights mod's material: a cube map, six faces on it, or six faces named only in its config.
    private static void Lights(PQS pqs, string kind)
    {
        var shader = new Shader("EVE/TerrainCityLight", faces.Select(f => "cube_CityOverlayTex" + f).Concat(new[]
        {
            "cube_CityOverlayTex", "_CityOverlayDetailScale", "_CityDarkOverlayDetailTex", "_CityLightOverlayDetailTex", "_PlanetOpacity"
        }).ToArray());
        var material = new Material(shader) { name = "Kerbin's city lights" };
        material.shaderKeywords = new[] { kind == "cube" ? "MAP_TYPE_CUBE_1" : "MAP_TYPE_CUBE6_1", "ALPHAMAP_1" };
        material.SetFloat("_CityOverlayDetailScale", 80f);
        material.SetFloat("_PlanetOpacity", 1f);
        material.SetTexture("_CityDarkOverlayDetailTex", Blank("CityDark"));
        material.SetTexture("_CityLightOverlayDetailTex", Blank("CityLight"));
        if (kind == "cube") material.SetTexture("cube_CityOverlayTex", new Cubemap(64, TextureFormat.RGBA32, false) { name = "KerbinCityLights" });
        if (kind == "six")
            foreach (var f in faces) material.SetTexture("cube_CityOverlayTex" + f, Blank("KerbinCityLights " + f));
        if (kind == "config")
        {
            var city = new ConfigNode("EVE_CITY_LIGHTS");
            var kerbin = city.AddNode(new ConfigNode("OBJECT"));
            kerbin.AddValue("body", "Kerbin");
            kerbin.AddNode(new ConfigNode("cityLightsMaterial")).AddNode(new ConfigNode("_CityOverlayTex")).AddValue("value", "KerbinCityLights");
            var textures = new ConfigNode("EVE_TEXTURE_CONFIG");
            var six = textures.AddNode(new ConfigNode("OBJECT"));
            six.AddValue("name", "KerbinCityLights");
            six.AddValue("type", "TEX_CUBE_6");
            six.AddValue("isNormalMap", "false");
            foreach (var f in faces)
            {
                var url = "CityLights/kerbin_" + f;
                six.AddValue("tex" + char.ToUpperInvariant(f[0]) + f.Substring(1), url);
                GameDatabase.Instance.Add(url, Blank(url));
            }
            GameDatabase.Instance.Add(city);
            GameDatabase.Instance.Add(textures);
        }
        Mod<MaterialPQS>(pqs, "CityLights", m => m.material = material);
    }

    // The flight over the body: the camera this high over the ground, a craft under it, the flight's add-ons.
    public static void Begin(CelestialBody body, double altitude, double pitch)
    {
        FlightGlobals.currentMainBody = body;
        camera = new GameObject("Camera 01").AddComponent<Camera>();
        Place(altitude, pitch);
        FlightGlobals.VesselsLoaded.Add(new Vessel { mainBody = body, CoMD = body.position + spot * Ground(body) });
        foreach (var each in FlightGlobals.Bodies)
            if (each.pqsController != null) each.pqsController.target = camera.transform;
        Addons.Start(KSPAddon.Startup.Flight);
    }

    private static double Ground(CelestialBody body)
        => body.pqsController != null ? body.pqsController.GetSurfaceHeight(spot) : body.Radius;

    // Over the ground at the spot, looking north, pitched down by degrees.
    public static void Place(double altitude, double pitch)
    {
        var body = FlightGlobals.currentMainBody;
        camera.transform.position = (Vector3)(body.position + spot * (Ground(body) + altitude));
        var north = (new Vector3d(0d, 1d, 0d) - spot * spot.y).normalized;
        var down = pitch * Math.PI / 180d;
        camera.transform.rotation = Quaternion.LookRotation((Vector3)(north * Math.Cos(down) - spot * Math.Sin(down)), (Vector3)spot);
    }

    // Frames of a tenth of a second.
    public static void Run(float seconds)
    {
        // Each frame here is a fixed tenth of a second, unlike the game's varying frame time.
        // Seconds are rounded to frames, so 0.34 gives 3 frames, 0.36 gives 4, and zero or less
        // runs none.
        for (var i = 0; i < Math.Round(seconds * 10f); i++) Engine.Frame(0.1f);
    }

    // The flight's add-ons destroyed first, then all else in the scene.
    public static void End()
    {
        Addons.End();
        foreach (var made in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.Destroy(made);
        FlightGlobals.Bodies.Clear();
        FlightGlobals.VesselsLoaded.Clear();
        FlightGlobals.currentMainBody = null;
        GameDatabase.Instance.Clear();
        camera = null;
    }
}
