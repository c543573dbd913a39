/*
 * Draws Kerbin's far terrain during flight in two stages. Just before the flight camera culls, a
 * full-screen triangle writes one float texel per point of a polar grid into a render texture; the
 * grid's rings run outward from under the camera and fan around its heading. A mesh holding only
 * grid indices then reads that texture in the camera's opaque pass, with optional depth and
 * city-lights passes after it. Each frame Update picks the body, switches on a 1 km altitude
 * hysteresis, shrinks the game's own ground (Cut, HoldFade) or restores it (Uncut, LetFade), and
 * measures Reach. PreCull then reads pqs, kerbin, cutM and reach to size and place the grid.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarGround
{
    // Kerbin's ground drawn to the horizon: beyond a set distance, rings of points laid out by a shader on
    // Kerbin's own heights and colours; within it, the game's own ground, cut back to that distance.
    [KSPAddon(KSPAddon.Startup.Flight, false)] // one Ground per flight; it outlives the bodies
    public sealed class Ground : MonoBehaviour
    {
        public const string Version = "0.2.0";
        /// <summary>
        /// Also sets upTo when Kerbin's fade is not found, and PreCull sizes the mesh's most rings
        /// from upTo.
        /// </summary>
        private const double Highest = 30000d;   // drawn up to this altitude where Kerbin has no fade of its own
        private const double Again = 29000d;     // and drawn again below this
        /// <summary>
        /// HoldFade moves the fade's start to no more than this far below its end: for a start of
        /// 60000 and an end of 100000, the start becomes 80000.
        /// </summary>
        private const float FadeOver = 20000f;
        /// <summary>
        /// Sent to the shaders as the z of _FGPush, in both the points pass and the draw.
        /// </summary>
        private const float PushMost = 25f;
        /// <summary>
        /// The innermost ring is never nearer than this, in metres, and the mesh's ring budget is
        /// counted outward from it.
        /// </summary>
        private const double Nearest = 300d;
        /// <summary>
        /// Added after scaling the cut: with cutM 6000 and a radius of 600000, the cut's w is (7800
        /// + 3000) / 600000 = 0.018.
        /// </summary>
        private const double BeyondCraft = 3000d;

        /// <summary>
        /// The settings page and its controls are static, so they are shared by every Ground of
        /// every flight; Setup fills them.
        /// </summary>
        private static Mod mod;
        private static Toggle on;
        private static Slider apart, own, sunlit, haze, beyond;

        /// <summary>
        /// Falls back to the given default while that slider is null; the float conversion from
        /// Slider is Keystone's.
        /// </summary>
        private static float Of(Slider slider, float installed)
            => slider != null ? (float)slider : installed;
        private static Shader pointsShader, drawShader, depthShader, lightsShader;
        /// <summary>
        /// Set before any loading is tried, so a failed load is not retried on later flights.
        /// </summary>
        private static bool shadersTried;

        private Material pointsMat, drawMat, depthMat, lightsMat;
        /// <summary>
        /// EVE's material, set only once Lights has laid its maps; the lights pass runs only while
        /// this is non-null.
        /// </summary>
        private Material eveLights;
        /// <summary>
        /// True only when six face textures are used and no single cube map is: sent as the z of
        /// _FGCity.
        /// </summary>
        private bool lightsSix;
        private Mesh sheet;
        private Mesh rings;
        /// <summary>
        /// meshAround and meshRings are the size the mesh and points texture were made at;
        /// meshDrawn is how many rings the sub-mesh currently covers.
        /// </summary>
        private int meshAround, meshRings, meshDrawn;
        /// <summary>
        /// The unscaled time at which the needed points round first fell below 70% of the mesh's;
        /// zero while no shrink is pending.
        /// </summary>
        private float lessSince;
        private RenderTexture points;
        private CommandBuffer pointsCmd; // where the points go
        private CommandBuffer drawCmd;   // and from them, the draw
        private CommandBuffer depthCmd;  // the draw's own copy of where the far ground is
        private Camera flightCamera;
        private CelestialBody world;
        private PQS pqs;
        private Kerbin kerbin;
        /// <summary>
        /// cutting is true while the PQS visible-radius values are overridden and keptSea and
        /// keptAlt hold the originals; above is the altitude hysteresis state.
        /// </summary>
        private bool cutting, above;
        private double keptSea, keptAlt;
        /// <summary>
        /// cutM is the range last cut to, in metres; best is the running minimum Walk narrows; away
        /// is the camera's arc distance from the PQS target.
        /// </summary>
        private double cutM, best, away;
        /// <summary>
        /// The camera's direction from Kerbin's centre in the PQS frame, a unit vector that Walk
        /// measures quads against.
        /// </summary>
        private Vector3d under;
        private int drawnAround, drawnRings;
        private double drawnNear;
        /// <summary>
        /// Kerbin's surface _PlanetOpacity, clamped to 0..1, while the camera is above the ground;
        /// zero otherwise.
        /// </summary>
        private float seenThrough;
        private PQSMod_CelestialBodyTransform.AltitudeFade fade;
        private float keptFadeStart, keptFadeStartHigh;
        private bool fadeHeld;
        private float sayAt;
        /// <summary>
        /// A 1x1 cube map, clear on every face, made once and shared.
        /// </summary>
        private static Cubemap noCube;

        /// <summary>
        /// The altitude limit in force, Highest or just under Kerbin's fade end; PreCull sizes the
        /// mesh so that rings reach the horizon from here plus 1 km.
        /// </summary>
        private double upTo = Highest;
        /// <summary>
        /// The event the depth buffer is attached at; Detach removes it from this same event, so
        /// this must change together with the attachment.
        /// </summary>
        private CameraEvent depthWhen = CameraEvent.AfterDepthTexture;
        private string why = "";
        /// <summary>
        /// Stays at double.MaxValue until the first Reach, and while it does, the status leaves out
        /// the gap-free distance.
        /// </summary>
        private double reach = double.MaxValue;

        /// <summary>
        /// Static, so the panel reads the last status even when no Ground exists.
        /// </summary>
        private static string said = "not in flight";
        private static string detail = "";
        private static string shadersWhy = "";

        /// <summary>
        /// Property IDs are looked up once, so each frame's many Set calls skip the string lookup.
        /// </summary>
        private static readonly int idUp = Shader.PropertyToID("_FGUp");
        private static readonly int idNorth = Shader.PropertyToID("_FGNorth");
        private static readonly int idEast = Shader.PropertyToID("_FGEast");
        private static readonly int idRound = Shader.PropertyToID("_FGRound");
        private static readonly int idSheet = Shader.PropertyToID("_FGSheet");
        private static readonly int idMap = Shader.PropertyToID("_KMap");
        private static readonly int idTables = Shader.PropertyToID("_KTables");
        private static readonly int idDecalMaps = Shader.PropertyToID("_KDecalMaps");
        private static readonly int idDecals = Shader.PropertyToID("_KDecals");
        private static readonly int idFlats = Shader.PropertyToID("_KFlats");
        private static readonly int idRow0 = Shader.PropertyToID("_FGRow0");
        private static readonly int idRow1 = Shader.PropertyToID("_FGRow1");
        private static readonly int idRow2 = Shader.PropertyToID("_FGRow2");
        private static readonly int idRow3 = Shader.PropertyToID("_FGRow3");
        private static readonly int idCam = Shader.PropertyToID("_FGCam");
        private static readonly int idPush = Shader.PropertyToID("_FGPush");
        private static readonly int idPoints = Shader.PropertyToID("_FGPoints");
        private static readonly int idSun = Shader.PropertyToID("_FGSun");
        private static readonly int idSunLight = Shader.PropertyToID("_FGSunLight");
        private static readonly int idAhead = Shader.PropertyToID("_FGAhead");
        private static readonly int idWorldX = Shader.PropertyToID("_FGWorldX");
        private static readonly int idWorldY = Shader.PropertyToID("_FGWorldY");
        private static readonly int idWorldZ = Shader.PropertyToID("_FGWorldZ");
        private static readonly int idTexAt = Shader.PropertyToID("_FGTexAt");
        private static readonly int idOrigin = Shader.PropertyToID("_floatingOriginOffset");
        private static readonly int idFog = Shader.PropertyToID("_FGFog");
        private static readonly int idFogSun = Shader.PropertyToID("_FGFogSun");
        private static readonly int idGlobalDensity = Shader.PropertyToID("_globalDensity");
        private static readonly int idHeightDensity = Shader.PropertyToID("_heightDensityAtViewer");
        private static readonly int idSunLightDirection = Shader.PropertyToID("_sunLightDirection");
        private static readonly int idCity = Shader.PropertyToID("_FGCity");
        private static readonly int idCut = Shader.PropertyToID("_FGCut");
        private static readonly int idPlanetOpacity = Shader.PropertyToID("_PlanetOpacity");
        /// <summary>
        /// Seven vectors of spherical harmonics that Harmonics fills: three A vectors, three B
        /// vectors and one C vector.
        /// </summary>
        private static readonly int[] idSh =
        {
            Shader.PropertyToID("_FGShA"), Shader.PropertyToID("_FGShB"), Shader.PropertyToID("_FGShC"),
            Shader.PropertyToID("_FGShD"), Shader.PropertyToID("_FGShE"), Shader.PropertyToID("_FGShF"),
            Shader.PropertyToID("_FGShG")
        };
        /// <summary>
        /// The cube face suffixes, used in EVE's property names, in its config keys and in the
        /// lights material's names.
        /// </summary>
        private static readonly string[] faces = { "xn", "xp", "yn", "yp", "zn", "zp" };

        // The controls made between Fine(true) and Fine(false) go under Advanced; a Keystone without
        // those calls throws, and the controls stay where they are.
        private static void Fine(bool fine)
        {
            // Any exception is swallowed, so Setup goes on and the controls land on the page as if
            // ungrouped.
            try { if (fine) Advanced(mod); else Simple(mod); }
            catch (Exception) { }
        }
        /// <summary>
        /// Kept out of line so that a Keystone lacking Mod.Advanced fails when this small method is
        /// compiled, which happens at its call inside Fine's try, and not when Fine itself is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Advanced(Mod page) => page.Advanced();
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Simple(Mod page) => page.Simple();

        public static void Setup()
        {
            // Once: the page already registered is the one these fields belong to.
            if (mod != null && Kit.Find("Far Ground") == mod)
                return;
            mod = Kit.Register("Far Ground", Version,
                "Kerbin's ground drawn to the horizon at a point every few pixels, from the game's own heights, decals and land, where the game draws a few coarse quads far off: from the clouds' height the ranges, ridges and valleys far away as they are.");
            on = mod.Toggle("on", "Far ground", true,
                            "Off: the game's own ground to the horizon, as the game draws it.");
            apart = mod.Slider("apart", "Points apart", 3, 2, 6, " px", 0,
                               "How far apart its points are on the screen: 2 the finest, which costs about twice as much as 3; 6 the coarsest and the cheapest.");
            own = mod.Slider("own", "The game's own ground within", 6, 4, 20, " km", 0,
                             "Within this distance of the camera the game's own ground is drawn, as the game draws it; beyond it, the far ground. Further: more of the game's own quads drawn, which costs the processor more.");
            Fine(true); // the controls under Advanced
            beyond = mod.Slider("beyond", "And beyond every craft by", 3, 1, 10, " km", 1,
                                "The game's own ground is kept this far beyond every craft that is loaded too, wherever the camera is: the game builds a piece of ground, and its colliders, only once it is drawn, and a craft on the ground needs its ground built.");
            sunlit = mod.Slider("sunlit", "How brightly the sun lights it", 1f, 0.5f, 1.5f, "x", 2,
                                "The sun's light on the far ground, against the game's on its own ground: 1, the same.");
            haze = mod.Slider("haze", "How hazy it is far off", 1f, 0f, 3f, "x", 2,
                              "How thick the game's haze over the far ground is, against over its own ground: 1, the same, so that the two meet as one; 0, none.");
            Fine(false);
            // detail is shown on its own line only when it is non-empty.
            mod.Panel = () => { GUILayout.Label(said); if (detail.Length > 0) GUILayout.Label(detail); };
            mod.Status = () => said;
        }

        /// <summary>
        /// If the points or draw shader is missing, the component disables itself and returns
        /// before subscribing to onPreCull, so nothing is drawn; the depth and lights materials are
        /// optional.
        /// </summary>
        private void Start()
        {
            if (!shadersTried) LoadShaders();
            if (pointsShader == null || drawShader == null)
            {
                Say("not drawn: " + shadersWhy);
                enabled = false;
                return;
            }
            pointsMat = new Material(pointsShader) { name = "Far Ground: points" };
            drawMat = new Material(drawShader) { name = "Far Ground: rings" };
            if (depthShader != null) depthMat = new Material(depthShader) { name = "Far Ground: rings, how far off" };
            if (lightsShader != null) lightsMat = new Material(lightsShader) { name = "Far Ground: EVE's city lights" };
            // One triangle large enough to cover the whole screen.
            sheet = new Mesh { name = "Far Ground: the sheet" };
            // Vertices at (-1,-1), (3,-1) and (-1,3) form a right triangle whose long side runs
            // along x + y = 2, which passes through the corner (1,1), so the whole -1..1 clip
            // square lies inside it.
            sheet.vertices = new[] { new Vector3(-1f, -1f, 0f), new Vector3(3f, -1f, 0f), new Vector3(-1f, 3f, 0f) };
            sheet.triangles = new[] { 0, 1, 2 };
            sheet.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            pointsCmd = new CommandBuffer { name = "Far Ground: points" };
            drawCmd = new CommandBuffer { name = "Far Ground: rings" };
            depthCmd = new CommandBuffer { name = "Far Ground: rings, how far off" };
            // onPreCull fires for every camera, so PreCull filters for the flight camera;
            // OnDestroy unsubscribes.
            Camera.onPreCull += PreCull;
        }

        // The shaders come from bundles: one per shader under OpenGL Core, one for Windows otherwise.
        private static void LoadShaders()
        {
            shadersTried = true;
            var here = KSPUtil.ApplicationRootPath + "GameData/FarGround/PluginData/";
            var glCore = SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore;
            var files = glCore
                ? new[] { "fargroundpoints.bundle", "fargrounddraw.bundle", "fargrounddepth.bundle", "fargroundlights.bundle" }
                : new[] { "farground-windows.bundle" };
            try
            {
                foreach (var file in files)
                {
                    if (!File.Exists(here + file)) { shadersWhy = glCore ? "its shaders' files are not there" : "no shaders for " + SystemInfo.graphicsDeviceType + " in this build yet"; continue; }
                    var bundle = AssetBundle.LoadFromFile(here + file);
                    if (bundle == null) { shadersWhy = "its shaders did not load"; continue; }
                    foreach (var shader in bundle.LoadAllAssets<Shader>())
                    {
                        // An unsupported shader is skipped, so it counts as missing.
                        if (shader == null || !shader.isSupported) continue;
                        if (shader.name == "FarGround/Points") pointsShader = shader;
                        else if (shader.name == "FarGround/Draw") drawShader = shader;
                        else if (shader.name == "FarGround/Depth") depthShader = shader;
                        else if (shader.name == "FarGround/Lights") lightsShader = shader;
                    }
                    // Unloading with false frees the bundle but keeps the shaders already loaded
                    // from it.
                    bundle.Unload(false);
                }
                // A reason is filled in only if none was set, so a more specific one from the loop
                // is kept.
                if ((pointsShader == null || drawShader == null) && shadersWhy.Length == 0)
                    shadersWhy = "its shaders did not load";
            }
            catch (Exception exception)
            { depthShader = null; drawShader = null; pointsShader = null; shadersWhy = "its shaders did not load (" + exception.Message + ")"; }
            Kit.Log("Far Ground", pointsShader != null && drawShader != null
                                      ? "shaders loaded" + (depthShader == null ? " (not the depth's: the air will not lie over the far ground)" : "")
                                      : "not drawn: " + shadersWhy);
        }

        /// <summary>
        /// Unsubscribes first so that PreCull does not run during teardown. Uncut restores the PQS
        /// values while pqs is still set. Detach comes before the buffers are released so that the
        /// camera keeps no released buffer. Forget then releases the texture and the rings mesh.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= PreCull;
            Uncut();
            Detach();
            if (pointsCmd != null) pointsCmd.Release();
            if (drawCmd != null) drawCmd.Release();
            if (depthCmd != null) depthCmd.Release();
            Forget();
            if (pointsMat != null) Destroy(pointsMat);
            if (drawMat != null) Destroy(drawMat);
            if (depthMat != null) Destroy(depthMat);
            if (lightsMat != null) Destroy(lightsMat);
            if (sheet != null) Destroy(sheet);
            said = "not in flight"; detail = "";
        }

        // What belongs to Kerbin, and to the rings: dropped when the body changes.
        private void Forget()
        {
            Uncut();
            LetFade();
            fade = null;
            if (kerbin != null) kerbin.Dispose();
            kerbin = null;
            eveLights = null;
            pqs = null;
            if (points != null) { points.Release(); Destroy(points); points = null; }
            if (rings != null) { Destroy(rings); rings = null; }
            meshAround = meshRings = 0;
            lessSince = 0f;
        }

        private void Update()
        {
            var body = FlightGlobals.currentMainBody;
            if (body != world)
            {
                // Forget comes before Begin, so the old body's ground is restored before a new
                // body is read.
                Forget();
                world = body;
                Begin();
            }
            FindCamera();
            // With no camera or body, the altitude is double.MaxValue, which turns above on and
            // stops the cutting.
            var altitude = flightCamera != null && world != null
                               ? world.GetAltitude(flightCamera.transform.position)
                               : double.MaxValue;
            // Where Kerbin fades into its far planet, the far ground gives way just below the fade's end.
            var top = Highest;
            var again = Again;
            if (fade != null)
            {
                // For a fade ending at 100000 m, the far ground stops above 99500 m and comes back
                // below 98500 m. PQS's visibleAltitude is used if it is higher than the camera's
                // altitude.
                top = FadeEnd() - 500d;
                again = top - 1000d;
                altitude = Math.Max(altitude, pqs.visibleAltitude);
            }
            upTo = top;
            // A two-edged switch: while not above, it turns on past top; while above, it turns off
            // only under again. At 30001 m it goes above and stays there until below 29000 m.
            if (above ? altitude < again : altitude > top) above = !above;
            if (on.Value && kerbin != null && flightCamera != null && !(above || !pqs.isActive))
            {
                // Cut runs before Reach because Reach starts its search from cutM.
                Cut();
                HoldFade();
                reach = Reach();
            }
            else
            {
                Uncut();
                LetFade();
                // Zeroing away drops the "of a point" clause from the status.
                away = 0d;
            }
            // Only the status text is throttled, to every half second of unscaled time; the cut
            // and fade above run every frame.
            if (Time.unscaledTime < sayAt) return;
            sayAt = Time.unscaledTime + 0.5f;
            if (!on.Value) { Say("off: the game's own ground"); return; }
            if (kerbin == null) { Say(why); return; }
            if (above) { Say("above " + (top / 1000d).ToString("F0") + " km: the game's own ground" + (fade != null ? ", gone into the far planet" : "")); return; }
            if (!pqs.isActive) { Say("not drawn: the game's own ground is put away"); return; }
            if (flightCamera == null) { Say("waiting for the flight camera"); return; }
            Say("drawing to the horizon",
                "a point every " + Apart().ToString("F0") + " px: " + drawnAround + " round x " + drawnRings + " rings from " + (drawnNear / 1000d).ToString("F1") + " km; the game's own ground within " + (cutM / 1000d).ToString("F1") + " km" + (away > 100d ? " of a point " + (away / 1000d).ToString("F1") + " km from the camera" : "") + (reach < double.MaxValue ? ", drawn without a gap to " + (reach / 1000d).ToString("F1") + " km from under the camera" : "") + (seenThrough > 0.005f ? "; the far planet through it by " + (seenThrough * 100f).ToString("F0") + " %" : ""));
        }

        private static void Say(string what, string more = "") { said = what; detail = more; }

        // The slider's whole steps, so that the points land on pixels.
        private float Apart() => Mathf.Clamp(Mathf.Round(apart.Value), 2f, 6f);

        /// <summary>
        /// Any early return leaves kerbin null, and Update then shows why as the status.
        /// </summary>
        private void Begin()
        {
            why = "not on Kerbin: only Kerbin's ground, as yet";
            if (world == null || world.bodyName != "Kerbin" || world.pqsController == null) return;
            string missing;
            var read = Kerbin.Read(world.pqsController, out missing);
            if (read == null)
            {
                why = "off: Kerbin's ground is not as its shader has it (" + missing + ")";
                Kit.Log("Far Ground", why);
                return;
            }
            kerbin = read;
            pqs = world.pqsController;
            // With no fade found, fade is null and Update keeps the fixed Highest and Again
            // limits.
            fade = KerbinFade(pqs);
            Look(read.Ground);
            Kit.Log("Far Ground", "Kerbin's layers found as the shader has them: " + read.Found
                                      + (fade != null ? "; its ground goes into the far planet from " + (fade.fadeStart / 1000f).ToString("F0") + " to " + (fade.fadeEnd / 1000f).ToString("F0") + " km" : "; its hand-over to the far planet not as Kerbin's: drawn up to 30 km"));
            Lights(read.CityLights);
        }

        // The ground material's own look, handed to the far ground's shader; what is missing takes the default.
        private void Look(Material ground)
        {
            float F(string name, float then) => ground.HasProperty(name) ? ground.GetFloat(name) : then;
            if (ground == null) { Kit.Log("Far Ground", "no ground material: the far ground is lit plainly"); return; }
            Kit.Log("Far Ground", "the ground's material: '" + ground.name + "', shader '" + ground.shader.name + "', keywords "
                                      + string.Join(" ", ground.shaderKeywords) + (ground.shader.name == "Terrain/PQS/PQS Main Shader" || ground.shader.name == "Terrain/PQS/PQS Main - Optimised" ? "" : " (not a shader the far ground was written from: its look may differ)"));
            var tint = ground.HasProperty("_tintColor") ? ground.GetColor("_tintColor") : new Color(0f, 0f, 0f, 0f);
            // The texturing switches as a bitmask.
            var texturing = (ground.IsKeywordEnabled("LOW_TEXTURING_ON") ? 1 : 0) + (ground.IsKeywordEnabled("HIGH_TEXTURING_ON") ? 2 : 0) + (ground.IsKeywordEnabled("STEEP_TEXTURING_ON") ? 4 : 0);
            drawMat.SetVector("_FGLook", new Vector4(F("_saturation", 1f), F("_contrast", 1f), F("_groundTexStart", 0f), F("_groundTexEnd", 1f)));
            drawMat.SetVector("_FGTint", tint);
            drawMat.SetVector("_FGPower", new Vector4(F("_powerNear", 0f), F("_powerFar", 0f), F("_steepPower", 1f), texturing));
            drawMat.SetVector("_FGSteep", new Vector4(F("_steepNearTiling", 1f), F("_steepTiling", 1f), F("_steepTexStart", 0f), F("_steepTexEnd", 1f)));
            drawMat.SetVector("_FGTile", new Vector4(F("_lowNearTiling", 1f), F("_lowMultiFactor", 1f), F("_midNearTiling", 1f), F("_midMultiFactor", 1f)));
            drawMat.SetVector("_FGTile2", new Vector4(F("_highNearTiling", 1f), F("_highMultiFactor", 1f), 0f, 0f));
            drawMat.SetVector("_FGBands", new Vector4(F("_lowStart", 0f), F("_lowEnd", 1f), F("_highStart", 0f), F("_highEnd", 1f)));
            // A missing texture is white.
            foreach (var name in new[] { "_lowTex", "_midTex", "_highTex", "_steepTex" })
                drawMat.SetTexture(name, ground.HasProperty(name) && ground.GetTexture(name) != null ? ground.GetTexture(name) : Texture2D.whiteTexture);
            // The ground's fog ramp is used only where Kerbin reads as Aerial; otherwise the ramp
            // is white.
            drawMat.SetTexture("_fogColorRamp", kerbin.Aerial ? ground.GetTexture("_fogColorRamp") : Texture2D.whiteTexture);
        }

        // Whether a material's shader declares such a uniform at all.
        private static bool Declared(Material m, string name) => m.shader != null && m.shader.FindPropertyIndex(name) >= 0;

        // EVE's city lights on Kerbin, laid on the far ground too where they are of a cube map or six faces.
        private void Lights(Material eve)
        {
            if (eve == null || lightsMat == null) return;
            var cube = eve.IsKeywordEnabled("MAP_TYPE_CUBE_1") && Declared(eve, "cube_CityOverlayTex") && eve.GetTexture("cube_CityOverlayTex") != null;
            var six = eve.IsKeywordEnabled("MAP_TYPE_CUBE6_1");
            var sides = new Texture[faces.Length];
            var whyNot = "";
            if (six)
            {
                for (var i = 0; i < faces.Length; i++)
                {
                    var name = "cube_CityOverlayTex" + faces[i];
                    sides[i] = Declared(eve, name) ? eve.GetTexture(name) : null;
                }
                if (Array.Exists(sides, t => t == null))
                {
                    var read = CityFaces(out whyNot);
                    if (read != null) sides = read;
                    else six = false;
                }
            }
            if (!eve.IsKeywordEnabled("ALPHAMAP_1") || !(cube || six))
            {
                Kit.Log("Far Ground", "EVE's city lights are of a kind the far ground does not lay (keywords " + string.Join(" ", eve.shaderKeywords) + (whyNot.Length > 0 ? "; " + whyNot : "") + "): none on it");
                return;
            }
            if (noCube == null)
            {
                noCube = new Cubemap(1, TextureFormat.RGBA32, false) { name = "Far Ground: no cube" };
                // Enum.GetValues includes CubemapFace.Unknown, which is no real face and so is
                // skipped.
                foreach (CubemapFace face in Enum.GetValues(typeof(CubemapFace)))
                    if (face != CubemapFace.Unknown) noCube.SetPixel(face, 0, 0, Color.clear);
                noCube.Apply();
            }
            // Whichever kind is not in use gets a neutral texture: the clear cube or black faces.
            lightsMat.SetTexture("_FGCityMap", cube ? eve.GetTexture("cube_CityOverlayTex") : noCube);
            for (var i = 0; i < faces.Length; i++)
                lightsMat.SetTexture("_FGCity" + faces[i].ToUpperInvariant(), six ? sides[i] : Texture2D.blackTexture);
            // When both kinds are present, the cube map takes precedence.
            lightsSix = six && !cube;
            lightsMat.SetTexture("_FGCityDark", eve.GetTexture("_CityDarkOverlayDetailTex") ?? Texture2D.blackTexture);
            lightsMat.SetTexture("_FGCityLight", eve.GetTexture("_CityLightOverlayDetailTex") ?? Texture2D.blackTexture);
            lightsMat.SetVector("_FGCityMask", Mask(eve));
            eveLights = eve;
            Kit.Log("Far Ground", "EVE's city lights laid on the far ground too (keywords " + string.Join(" ", eve.shaderKeywords) + (six ? "; its six faces " + sides[0].name + " ..." : "") + ")");
        }

        // Kerbin's six city-light faces as EVE's configuration names them, from the game's database.
        private static Texture2D[] CityFaces(out string why)
        {
            string map = null;
            foreach (var lights in GameDatabase.Instance.GetConfigNodes("EVE_CITY_LIGHTS"))
                foreach (var node in lights.GetNodes("OBJECT"))
                {
                    if (node.GetValue("body") != "Kerbin") continue;
                    var material = node.GetNode("cityLightsMaterial");
                    var overlay = material != null ? material.GetNode("_CityOverlayTex") : null;
                    map = overlay != null ? overlay.GetValue("value") : material != null ? material.GetValue("_CityOverlayTex") : null;
                }
            why = "";
            if (string.IsNullOrEmpty(map))
            {
                why = "no map named for Kerbin in EVE_CITY_LIGHTS";
                return null;
            }
            foreach (var config in GameDatabase.Instance.GetConfigNodes("EVE_TEXTURE_CONFIG"))
                foreach (var node in config.GetNodes("OBJECT"))
                {
                    if (node.GetValue("name") != map) continue;
                    if (node.GetValue("type") != "TEX_CUBE_6")
                    {
                        why = map + " is not of six faces";
                        return null;
                    }
                    bool normal;
                    // A missing or unparsable isNormalMap leaves normal false.
                    bool.TryParse(node.GetValue("isNormalMap"), out normal);
                    var read = new Texture2D[faces.Length];
                    for (var i = 0; i < faces.Length; i++)
                    {
                        // The key is "tex" plus the face with its first letter upper-cased: "xn"
                        // becomes "texXn".
                        var file = node.GetValue("tex" + char.ToUpperInvariant(faces[i][0]) + faces[i].Substring(1));
                        read[i] = string.IsNullOrEmpty(file) ? null : GameDatabase.Instance.GetTexture(file, normal);
                        // A face with no file named, or not in the database, fails the whole set.
                        if (read[i] == null)
                        {
                            why = map + "'s face " + faces[i] + " (" + file + ") not in the game's database";
                            return null;
                        }
                    }
                    return read;
                }
            why = "no EVE_TEXTURE_CONFIG of " + map;
            return null;
        }

        // Which channel of EVE's map holds the lights: red, green or blue, else alpha.
        private static Vector4 Mask(Material eve)
        {
            if (eve.IsKeywordEnabled("ALPHAMAP_R_1")) return new Vector4(1f, 0f, 0f, 0f);
            if (eve.IsKeywordEnabled("ALPHAMAP_G_1")) return new Vector4(0f, 1f, 0f, 0f);
            if (eve.IsKeywordEnabled("ALPHAMAP_B_1")) return new Vector4(0f, 0f, 1f, 0f);
            return new Vector4(0f, 0f, 0f, 1f);
        }

        // The scene's ambient light as spherical harmonics, packed the way Unity's own shaders read them.
        private static void Harmonics(Material m)
        {
            // Custom and Skybox modes read the baked ambient probe. Trilight is rebuilt with the
            // equator colour as the base, the sky colour's difference added straight up and the
            // ground's straight down. Any other mode uses the flat ambient colour.
            var mode = RenderSettings.ambientMode;
            SphericalHarmonicsL2 sh;
            if (mode == AmbientMode.Custom || mode == AmbientMode.Skybox)
                sh = RenderSettings.ambientProbe;
            else
            {
                sh = default(SphericalHarmonicsL2);
                if (mode == AmbientMode.Trilight)
                {
                    var sky = RenderSettings.ambientSkyColor.linear;
                    var equator = RenderSettings.ambientEquatorColor.linear;
                    var ground = RenderSettings.ambientGroundColor.linear;
                    sh.AddAmbientLight(equator);
                    sh.AddDirectionalLight(Vector3.up, sky - equator, 1f);
                    sh.AddDirectionalLight(Vector3.down, ground - equator, 1f);
                }
                else
                    sh.AddAmbientLight(RenderSettings.ambientLight.linear);
            }
            // For each colour channel, the A vector holds the three linear terms and the constant.
            // The sixth coefficient's constant part is moved into that constant, which is why it
            // is subtracted there and tripled in B. C takes the last coefficient of all three
            // channels.
            for (var c = 0; c < 3; c++)
            {
                m.SetVector(idSh[c], new Vector4(sh[c, 3], sh[c, 1], sh[c, 2], sh[c, 0] - sh[c, 6]));
                m.SetVector(idSh[3 + c], new Vector4(sh[c, 4], sh[c, 5], sh[c, 6] * 3f, sh[c, 7]));
            }
            m.SetVector(idSh[6], new Vector4(sh[0, 8], sh[1, 8], sh[2, 8], 1f));
        }

        private void FindCamera()
        {
            // Camera 01 is preferred to Camera 00.
            var cam = Names.CameraNamed("Camera 01", true) ?? Names.CameraNamed("Camera 00", true);
            // For the same camera, if its rendering path has changed, the depth buffer is moved to
            // the event that the new path needs.
            if (cam != null && cam == flightCamera && depthMat != null && DepthFor(cam) != depthWhen)
            {
                flightCamera.RemoveCommandBuffer(depthWhen, depthCmd);
                depthWhen = DepthFor(cam);
                flightCamera.AddCommandBuffer(depthWhen, depthCmd);
            }
            if (cam == null || cam == flightCamera) return;
            // A new camera: the buffers come off the old one first, then both go onto the new one.
            Detach();
            flightCamera = cam;
            flightCamera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, drawCmd);
            depthWhen = DepthFor(flightCamera);
            if (depthMat != null) flightCamera.AddCommandBuffer(depthWhen, depthCmd);
            Kit.Log("Far Ground", "on " + Names.Of(flightCamera) + " (" + flightCamera.nearClipPlane + " to " + flightCamera.farClipPlane + " m, drawn " + flightCamera.actualRenderingPath + ")");
        }

        /// <summary>
        /// Under deferred shading the depth buffer is attached before reflections; on any other
        /// path, after the depth texture.
        /// </summary>
        private static CameraEvent DepthFor(Camera cam)
            => cam.actualRenderingPath != RenderingPath.DeferredShading ? CameraEvent.AfterDepthTexture : CameraEvent.BeforeReflections;

        private void Detach()
        {
            if (flightCamera != null)
            {
                if (drawCmd != null) flightCamera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, drawCmd);
                if (depthCmd != null) flightCamera.RemoveCommandBuffer(depthWhen, depthCmd);
            }
            flightCamera = null;
        }

        // The game's own ground cut back to the set distance, and beyond every loaded craft by the set margin.
        private void Cut()
        {
            var within = own.Value;
            var craft = Craft() + 1000d * Of(beyond, 3f);
            var range = Math.Max(within * 1000d, craft);
            if (!cutting)
            {
                keptSea = pqs.visRadSeaLevelValue;
                keptAlt = pqs.visRadAltitudeValue;
                cutting = true;
            }
            // If the horizon is not positive, this frame changes nothing and cutM keeps its last
            // value.
            var horizon = pqs.horizonDistance * Math.Sin(pqs.horizonAngle);
            if (horizon <= 0d) return;
            // For a range of 6000 m and a horizon of 60000 m this gives 0.13, never more than the
            // saved sea-level value; both values get the same number.
            var value = Math.Min(1.3 * range / horizon, keptSea);
            pqs.visRadSeaLevelValue = value;
            pqs.visRadAltitudeValue = value;
            cutM = range;
        }

        private void Uncut()
        {
            if (!cutting) return;
            // If the body is already gone, only the flag is cleared.
            if (pqs != null)
            {
                pqs.visRadSeaLevelValue = keptSea;
                pqs.visRadAltitudeValue = keptAlt;
            }
            cutting = false;
        }

        // Kerbin's fade of its ground into the far planet, where it is as the stock one is.
        private static PQSMod_CelestialBodyTransform.AltitudeFade KerbinFade(PQS sphere)
        {
            // Inactive children are searched too. The first fade that drives _PlanetOpacity from 0
            // to 1 over a range whose end lies above its start is taken.
            foreach (var transform in sphere.GetComponentsInChildren<PQSMod_CelestialBodyTransform>(true))
            {
                var planetFade = transform.planetFade;
                if (planetFade != null && planetFade.fadeFloatName == "_PlanetOpacity" && planetFade.valueStart == 0f && planetFade.valueEnd == 1f && planetFade.fadeEnd > planetFade.fadeStart)
                    return planetFade;
            }
            return null;
        }

        /// <summary>
        /// The high-quality end counts only at terrain shader quality 2 or more and when it is set
        /// above zero.
        /// </summary>
        private double FadeEnd()
            => GameSettings.TERRAIN_SHADER_QUALITY >= 2 && fade.highQualityShaderFadeEnd > 0f ? fade.highQualityShaderFadeEnd : fade.fadeEnd;

        private void HoldFade()
        {
            // The original starts are saved once per hold, so repeated calls keep the true
            // originals.
            if (fade == null || fadeHeld) return;
            keptFadeStart = fade.fadeStart;
            keptFadeStartHigh = fade.highQualityShaderFadeStart;
            fade.fadeStart = Mathf.Max(fade.fadeStart, fade.fadeEnd - FadeOver);
            // The high-quality start moves only when both its start and end are set above zero.
            if (fade.highQualityShaderFadeStart > 0f && fade.highQualityShaderFadeEnd > 0f)
                fade.highQualityShaderFadeStart = Mathf.Max(fade.highQualityShaderFadeStart, fade.highQualityShaderFadeEnd - FadeOver);
            fadeHeld = true;
        }

        private void LetFade()
        {
            if (fade == null || !fadeHeld) return;
            fade.fadeStart = keptFadeStart;
            fade.highQualityShaderFadeStart = keptFadeStartHigh;
            fadeHeld = false;
        }

        // How far over the ground the farthest loaded craft on this world is from the ground's centre.
        private double Craft()
        {
            var most = 0d;
            var target = pqs.relativeTargetPositionNormalized;
            var frame = pqs.transform;
            foreach (var vessel in FlightGlobals.VesselsLoaded)
            {
                if (vessel == null || vessel.mainBody != world) continue;
                var at = ((Vector3d)frame.InverseTransformPoint((Vector3)vessel.CoMD)).normalized;
                var distance = Math.Acos(Math.Max(-1d, Math.Min(1d, Vector3d.Dot(at, target)))) * pqs.radius;
                if (distance > most) most = distance;
            }
            return most;
        }

        // How far from under the camera the game's own ground is drawn without a gap.
        private double Reach()
        {
            under = ((Vector3d)pqs.transform.InverseTransformPoint(flightCamera.transform.position)).normalized;
            away = Math.Acos(Math.Max(-1d, Math.Min(1d, Vector3d.Dot(under, pqs.relativeTargetPositionNormalized)))) * pqs.radius;
            best = cutM;
            var quads = pqs.quads;
            if (quads != null)
                for (var i = 0; i < quads.Length; i++)
                    Walk(quads[i]);
            return best;
        }

        /// <summary>
        /// best is shared across the recursion. A quad's distance is the arc to its centre less
        /// 1.42 times its scaled size. A quad already at best or beyond is skipped with all its
        /// children, and a shown leaf changes nothing. A hidden leaf nearer lowers best: with cutM
        /// 6000, a hidden leaf at 4200 m gives 4200.
        /// </summary>
        private void Walk(PQ quad)
        {
            if (quad == null) return;
            var distance = Math.Acos(Math.Max(-1d, Math.Min(1d, Vector3d.Dot(quad.positionPlanetRelative, under)))) * pqs.radius - 1.42 * quad.scalePlaneRelative * pqs.radius;
            if (distance >= best) return;
            if (quad.isSubdivided && quad.subNodes != null)
            {
                for (var i = 0; i < quad.subNodes.Length; i++)
                    Walk(quad.subNodes[i]);
                return;
            }
            if (quad.isVisible && quad.meshRenderer != null && quad.meshRenderer.enabled) return;
            best = Math.Max(0d, distance);
        }

        private void PreCull(Camera cam)
        {
            // Both buffers are cleared for every flight camera frame, so when not cutting, or when
            // the ring count is rejected below, nothing is drawn.
            if (cam != flightCamera || drawCmd == null) return;
            drawCmd.Clear();
            if (depthCmd != null) depthCmd.Clear();
            if (!cutting || kerbin == null) return;

            var frame = pqs.transform;
            var radius = pqs.radius;
            var camAt = frame.InverseTransformPoint(cam.transform.position);
            var up = camAt.normalized;
            // North is the frame's up laid flat onto the ground's tangent; straight over a pole,
            // where that vanishes, a fixed side axis stands in.
            var north = Vector3.up - up * Vector3.Dot(up, Vector3.up);
            north = north.sqrMagnitude > 1e-6f ? north.normalized : Vector3.Cross(up, Vector3.right).normalized;
            var east = Vector3.Cross(up, north);
            var ahead = frame.InverseTransformDirection(cam.transform.forward);
            // The heading is measured from north toward east, in radians.
            var heading = Mathf.Atan2(Vector3.Dot(ahead, east), Vector3.Dot(ahead, north));

            // How many points round: the screen's width at the set spacing, over the part of the circle in view.
            var tanHalfV = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // At a 60 degree vertical view, a 16:9 aspect and 1920 px wide, pixelsPerRadian is
            // about 1203, so 3 px gives a step near 0.0025 rad.
            var tanHalfH = tanHalfV * cam.aspect;
            var pixelsPerRadian = cam.pixelWidth / (2d * Math.Atan(tanHalfH));
            var step = Apart() / pixelsPerRadian;
            var halfDiagonal = Math.Atan(Math.Sqrt(tanHalfH * tanHalfH + tanHalfV * tanHalfV));
            var pitch = Math.Asin(Mathf.Clamp(-Vector3.Dot(ahead, up), -1f, 1f));
            // pitch is positive looking down. Once the view's half diagonal reaches within 0.1 rad
            // of straight down, the full circle is covered; level, the half span equals the half
            // diagonal, about 0.87 rad.
            var halfSpan = pitch + halfDiagonal >= Math.PI / 2d - 0.1 ? Math.PI : Math.Asin(Math.Min(1d, Math.Sin(halfDiagonal) / Math.Cos(pitch)));
            var halfFan = Math.Min(Math.PI, halfSpan * 1.5 + 10d * Math.PI / 180d);
            // Level, the half fan is 0.87 x 1.5 + 0.17 = about 1.47 rad, which gives about 1184
            // points round.
            var around = (int)Math.Ceiling(2d * halfFan / step) + 1;

            // How many rings out: from just inside the game's own ground to the horizon, each a step farther.
            var height = camAt.magnitude - radius;
            var groundHeight = pqs.GetSurfaceHeight((Vector3d)up) - radius;
            // With cutM 6000 and reach 6000, near is min(4200, 5650) = 4200, so the rings start
            // well inside the game's own ground.
            var near = Math.Max(Nearest, Math.Min(0.7 * cutM, reach * 0.95 - 50d));
            var over = Math.Max(0d, Math.Max(height, groundHeight));
            // farthest is the camera's horizon over the sphere plus the horizon seen from Kerbin's
            // highest ground. At 1000 m over a radius of 600000 m, the first part is about 34655
            // m.
            var farthest = Math.Sqrt(Math.Pow(radius + over, 2d) - radius * radius) + Math.Sqrt(kerbin.RadiusMax * kerbin.RadiusMax - radius * radius);
            var growth = 1d + 3d * step;
            // Rings grow geometrically by 1 + 3 steps: from 4200 m out to 120000 m at a step of
            // 0.0025, that is about 451 rings.
            var ringsNeeded = Math.Ceiling(Math.Log(farthest / near) / Math.Log(growth)) + 1d;
            // NaN fails both tests, so a bad height or an inner ring at or past the horizon draws
            // nothing this frame.
            if (!(ringsNeeded >= 2d) || !(ringsNeeded < 100000d)) return;
            var ringCount = (int)ringsNeeded;

            // The mesh grows at once and shrinks only once it has been far too big for five seconds.
            if (around < meshAround * 0.7)
            {
                if (lessSince == 0f) lessSince = Time.unscaledTime;
            }
            else lessSince = 0f;
            if (around > meshAround || ringCount > meshRings || lessSince > 0f && Time.unscaledTime - lessSince > 5f)
            {
                // most is the ring count from Nearest to the horizon at upTo plus 1 km, so
                // climbing does not rebuild the mesh. The 15% headroom and 2 extra keep small
                // changes from rebuilding it either.
                var most = Math.Ceiling(Math.Log((Math.Sqrt(Math.Pow(radius + upTo + 1000d, 2d) - radius * radius) + Math.Sqrt(kerbin.RadiusMax * kerbin.RadiusMax - radius * radius)) / Nearest) / Math.Log(growth)) + 1d;
                Make((int)(around * 1.15) + 2, (int)Math.Min(Math.Max(ringCount * 1.15, most) + 2d, 100000d));
                lessSince = 0f;
            }
            if (ringCount != meshDrawn)
            {
                // The sub-mesh covers the first ringCount rings at the mesh's full width, so the
                // ring count can change without rebuilding.
                rings.SetSubMesh(0, new SubMeshDescriptor(0, (meshAround - 1) * (ringCount - 1) * 6, MeshTopology.Triangles),
                                 MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                meshDrawn = ringCount;
            }
            drawnAround = around;
            drawnRings = ringCount;
            drawnNear = near;

            // Converting to Vector4 sets w to zero; north's w then carries near over the radius,
            // and east's carries the log of the growth.
            Vector4 upV = up;
            Vector4 northV = north;
            Vector4 eastV = east;
            northV.w = (float)(near / radius);
            eastV.w = (float)Math.Log(growth);
            // round holds the starting angle, the angle between points, the horizon over the
            // radius and the ring count: 2.95 / 1183 is about 0.0025 rad between points.
            var round = new Vector4((float)(heading - halfFan), (float)(2d * halfFan / (around - 1)), (float)(farthest / radius), ringCount);
            Rings(pointsMat, upV, northV, eastV, round);
            Rings(drawMat, upV, northV, eastV, round);

            // The points: where each lies on Kerbin, into their texture.
            pointsMat.SetVector(idSheet, new Vector4(1f, 1f, 0.5f, 1f));
            pointsMat.SetVector(idPush, new Vector4(1.003f, around, PushMost, 0f));
            pointsMat.SetTexture(idMap, kerbin.Map);
            pointsMat.SetTexture(idTables, kerbin.Tables);
            pointsMat.SetTexture(idDecalMaps, kerbin.DecalMaps);
            pointsMat.SetVector(idDecals, kerbin.DecalsOn);
            pointsMat.SetVector(idFlats, kerbin.FlatsOn);
            // Run at once, before the camera renders, so the points texture is filled before
            // drawCmd reads it.
            pointsCmd.Clear();
            pointsCmd.SetRenderTarget(points);
            pointsCmd.DrawMesh(sheet, Matrix4x4.identity, pointsMat, 0, 0);
            Graphics.ExecuteCommandBuffer(pointsCmd);

            // The draw: from Kerbin's frame, rotated but not moved, to the screen.
            var view = cam.worldToCameraMatrix;
            // With the translation gone, the matrix maps offsets from the camera, not points, and
            // _FGCam gives the shaders the camera's position in Kerbin's frame.
            view.m03 = 0f;
            view.m13 = 0f;
            view.m23 = 0f;
            // GetGPUProjectionMatrix adapts the projection to the platform's clip conventions; the
            // jittered projection is used only when the camera asks for it for transparent
            // rendering.
            var toClip = GL.GetGPUProjectionMatrix(cam.useJitteredProjectionMatrixForTransparentRendering ? cam.projectionMatrix : cam.nonJitteredProjectionMatrix, false)
                         * view * Matrix4x4.Rotate(frame.rotation);
            var target = (Vector3)pqs.relativeTargetPositionNormalized;
            var cut = new Vector4(target.x, target.y, target.z, (float)((1.3 * cutM + BeyondCraft) / radius));
            // The w is -1 on a reversed depth buffer and 2 otherwise.
            var push = new Vector4(1.003f, around, PushMost, SystemInfo.usesReversedZBuffer ? -1f : 2f);
            drawMat.SetVector(idRow0, toClip.GetRow(0));
            drawMat.SetVector(idRow1, toClip.GetRow(1));
            drawMat.SetVector(idRow2, toClip.GetRow(2));
            drawMat.SetVector(idRow3, toClip.GetRow(3));
            drawMat.SetVector(idCam, new Vector4(camAt.x, camAt.y, camAt.z, (float)radius));
            drawMat.SetVector(idPush, push);
            drawMat.SetVector(idCut, cut);
            drawMat.SetTexture(idPoints, points);

            var toSun = Planetarium.fetch.Sun.position - world.position;
            var sun = frame.InverseTransformDirection((Vector3)toSun.normalized);
            drawMat.SetVector(idSun, new Vector4(sun.x, sun.y, sun.z, 0f));
            var sunLight = Sun.Instance != null ? Sun.Instance.sunLight : null;
            // The game's sun light colour times its intensity, or white when there is no sun
            // light, scaled by the sunlit slider.
            drawMat.SetVector(idSunLight, (sunLight != null ? sunLight.color * sunLight.intensity : Color.white) * Of(sunlit, 1f));
            Harmonics(drawMat);
            drawMat.SetVector(idAhead, ahead);
            var rotation = Matrix4x4.Rotate(frame.rotation);
            drawMat.SetVector(idWorldX, rotation.GetRow(0));
            drawMat.SetVector(idWorldY, rotation.GetRow(1));
            drawMat.SetVector(idWorldZ, rotation.GetRow(2));
            Vector3 origin = Shader.GetGlobalVector(idOrigin);
            // Kerbin's position with the floating origin's offset added, scaled by 1e-5.
            drawMat.SetVector(idTexAt, (frame.position + origin) * 1e-5f);
            var surface = pqs.surfaceMaterial;
            seenThrough = height > 0d && surface != null && surface.HasProperty(idPlanetOpacity) ? Mathf.Clamp01(surface.GetFloat(idPlanetOpacity)) : 0f;
            // The game's global fog density is scaled by the haze slider. The z flags Aerial
            // Kerbin, and the w is how much of the far planet shows through.
            drawMat.SetVector(idFog, new Vector4(Shader.GetGlobalFloat(idGlobalDensity) * Of(haze, 1f), Shader.GetGlobalFloat(idHeightDensity), kerbin.Aerial ? 1f : 0f, seenThrough));
            drawMat.SetVector(idFogSun, Shader.GetGlobalVector(idSunLightDirection));
            drawCmd.DrawMesh(rings, Matrix4x4.identity, drawMat, 0, 0);

            // The depth pass draws the same rings with the same uniforms, writing only into the
            // camera's depth at depthWhen.
            if (depthMat != null)
            {
                Rings(depthMat, upV, northV, eastV, round);
                depthMat.SetVector(idRow0, toClip.GetRow(0));
                depthMat.SetVector(idRow1, toClip.GetRow(1));
                depthMat.SetVector(idRow2, toClip.GetRow(2));
                depthMat.SetVector(idRow3, toClip.GetRow(3));
                depthMat.SetVector(idCam, new Vector4(camAt.x, camAt.y, camAt.z, (float)radius));
                depthMat.SetVector(idPush, push);
                depthMat.SetVector(idCut, cut);
                depthMat.SetTexture(idPoints, points);
                depthCmd.SetRenderTarget(BuiltinRenderTextureType.Depth);
                depthCmd.DrawMesh(rings, Matrix4x4.identity, depthMat, 0, 0);
            }
            // The lights are appended to drawCmd after the rings, so they draw over the rings in
            // the same pass.
            if (eveLights != null)
            {
                Rings(lightsMat, upV, northV, eastV, round);
                lightsMat.SetVector(idRow0, toClip.GetRow(0));
                lightsMat.SetVector(idRow1, toClip.GetRow(1));
                lightsMat.SetVector(idRow2, toClip.GetRow(2));
                lightsMat.SetVector(idRow3, toClip.GetRow(3));
                lightsMat.SetVector(idCam, new Vector4(camAt.x, camAt.y, camAt.z, (float)radius));
                lightsMat.SetVector(idPush, push);
                lightsMat.SetVector(idCut, cut);
                lightsMat.SetTexture(idPoints, points);
                lightsMat.SetVector(idSun, new Vector4(sun.x, sun.y, sun.z, 0f));
                lightsMat.SetVector(idCity, new Vector4(eveLights.HasProperty("_CityOverlayDetailScale") ? eveLights.GetFloat("_CityOverlayDetailScale") : 1f,
                                                        eveLights.HasProperty("_PlanetOpacity") ? eveLights.GetFloat("_PlanetOpacity") : 1f,
                                                        lightsSix ? 1f : 0f, 0f));
                drawCmd.DrawMesh(rings, Matrix4x4.identity, lightsMat, 0, 0);
            }
        }

        private static void Rings(Material m, Vector4 up, Vector4 north, Vector4 east, Vector4 round)
        {
            m.SetVector(idUp, up);
            m.SetVector(idNorth, north);
            m.SetVector(idEast, east);
            m.SetVector(idRound, round);
        }

        // The rings' mesh, a grid of point indices, and the texture the points are written to, one texel each.
        private void Make(int around, int ringCount)
        {
            var vertices = new Vector3[around * ringCount];
            for (var ring = 0; ring < ringCount; ring++)
                for (var i = 0; i < around; i++)
                    vertices[ring * around + i] = new Vector3(i, ring, 0f);
            var triangles = new int[(around - 1) * (ringCount - 1) * 6];
            var next = 0;
            for (var ring = 1; ring < ringCount; ring++)
                for (var i = 1; i < around; i++)
                {
                    var inner = (ring - 1) * around + i - 1;
                    var outer = ring * around + i - 1;
                    triangles[next++] = inner;
                    triangles[next++] = outer;
                    triangles[next++] = inner + 1;
                    triangles[next++] = inner + 1;
                    triangles[next++] = outer;
                    triangles[next++] = outer + 1;
                }
            if (rings == null) rings = new Mesh { name = "Far Ground: rings" };
            else rings.Clear();
            const MeshUpdateFlags quiet = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;
            rings.SetVertexBufferParams(vertices.Length, new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0));
            rings.SetVertexBufferData(vertices, 0, 0, vertices.Length, 0, quiet);
            // 32-bit indices, since the grid can hold far more than 65535 points.
            rings.SetIndexBufferParams(triangles.Length, IndexFormat.UInt32);
            rings.SetIndexBufferData(triangles, 0, 0, triangles.Length, quiet);
            rings.subMeshCount = 1;
            rings.SetSubMesh(0, new SubMeshDescriptor(0, triangles.Length, MeshTopology.Triangles), quiet);
            // A large bound, since the vertices hold grid indices, not positions.
            rings.bounds = new Bounds(Vector3.zero, Vector3.one * 1e7f);
            // The texture is made again only when its size changes; it holds one texel per mesh
            // vertex, read unfiltered and clamped.
            if (points == null || points.width != around || points.height != ringCount)
            {
                if (points != null)
                {
                    points.Release();
                    Destroy(points);
                }
                points = new RenderTexture(around, ringCount, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
                {
                    name = "Far Ground: points",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false
                };
                points.Create();
            }
            meshAround = around;
            meshRings = ringCount;
            // A fresh mesh covers all its rings, so meshDrawn starts equal to the ring count.
            meshDrawn = ringCount;
            Kit.Log("Far Ground", "rings made: " + around + " round x " + ringCount + " out (" + around * ringCount + " points)");
        }
    }
}
