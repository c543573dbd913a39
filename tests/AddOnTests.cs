/*
 * Runs the add-on inside a faked game and checks what it leaves behind. Each test starts it
 * through Addons.Start or the Flown harness and lets frames pass with Flight.Run. It then reads
 * the settings page and its status text, the materials and command buffers queued on the camera,
 * and the PQS and fade values the add-on changed on Kerbin. Flown is disposable, so every flight
 * is wrapped in using, and values are checked both while flying and after the add-on has handed
 * them back.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Keystone;
using LibNoise;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FarGround.Tests
{
    // A test for each thing the add-on does, each started as the game starts the add-on.
    public class AddOnTests
    {
        /// <summary>
        /// Starting a second GroundAtStart must reuse the page, not add one: the same object and
        /// still six controls show it was built once.
        /// </summary>
        [Fact]
        public void StartUpMakesItsPageOnce()
        {
            // Starts the add-ons registered for the Instantly startup, which builds the page
            // before any flight.
            Addons.Start(KSPAddon.Startup.Instantly);
            var page = Kit.Find("Far Ground");
            Assert.Equal(new[] { "on", "apart", "own", "beyond", "sunlit", "haze" }, page.Controls.Select(c => c.Key));
            // Select keeps the page's order, so this also checks that the three advanced controls
            // come last.
            Assert.Equal(new[] { "beyond", "sunlit", "haze" }, page.Controls.Where(c => c.Advanced).Select(c => c.Key));
            Assert.Equal("not in flight", page.Status());
            // A fresh GameObject with the component starts the add-on a second time.
            new GameObject("again").AddComponent<GroundAtStart>();
            Assert.Same(page, Kit.Find("Far Ground"));
            Assert.Equal(6, page.Controls.Count);
        }

        [Fact]
        public void WithoutItsShadersFilesNothingIsDrawn()
        {
            // The game root points at a temp folder with no game files, so the shader files cannot
            // be found.
            var printed = Flown.Example("root=" + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "no-game-here"));
            Assert.Contains("status: not drawn: its shaders' files are not there", printed);
            // No camera line is printed, which shows nothing was set up to draw.
            Assert.DoesNotContain("'Camera 01' at", printed);
        }

        [Fact]
        public void KerbinsGroundIsReadIntoTextures()
        {
            using (var flight = new Flown())
            {
                // Exactly one executed buffer with one draw is expected, and its material carries
                // every texture the ground was read into.
                var points = Graphics.executed.Single().draws.Single().material;
                var tables = (Texture2D)points.GetTexture("_KTables");
                var vectors = Flown.Field<double[]>(typeof(GradientNoiseBasis), "RandomVectors");
                var seeds = Flown.Field<int[]>(typeof(Ground).Assembly.GetType("FarGround.KerbinTables"), "Seeds");
                // For each of the 256 columns, row 0 holds the third entry of each four-wide
                // random vector, and row i+1 holds the perm table of the Simplex built from the
                // i-th seed.
                for (var j = 0; j < 256; j++)
                {
                    Assert.Equal((float)vectors[j * 4 + 2], tables.GetPixel(j, 0).b);
                    for (var i = 0; i < seeds.Length; i++)
                        Assert.Equal(Flown.Field<int[]>(new Simplex(seeds[i]), "perm")[j], tables.GetPixel(j, i + 1).r);
                }
                // The height map's raw bytes must reach _KMap unchanged.
                var heights = flight.Pqs.GetComponentsInChildren<PQSMod_VertexHeightMap>(true)[0].heightMap;
                Assert.Equal(Flown.Field<byte[]>(heights, "_data"), ((Texture2D)points.GetTexture("_KMap")).GetRawTextureData());
                var decals = ((Texture2D)points.GetTexture("_KDecalMaps")).GetRawTextureData();
                // Each decal has its own band of rows in _KDecalMaps, starting 1024 rows apart at
                // 2048 bytes a row. Only the map's last row is compared, at 2 bytes a pixel, so a
                // wrong offset or stride would show at the band's far end.
                foreach (var (name, row) in new[] { ("KSC", 0), ("KSC2", 1024), ("IslandAirfield", 2048) })
                {
                    var map = flight.Pqs.GetComponentsInChildren<PQSMod_MapDecal>(true).Single(d => d.name == name).heightMap;
                    var dots = Flown.Field<byte[]>(map, "_data");
                    var last = map.Width - 1;
                    Assert.Equal(dots.Skip(last * map.Width * 2).Take(map.Width * 2), decals.Skip((row + last) * 2048).Take(map.Width * 2));
                }
                Assert.Equal(new Vector4(1f, 1f, 1f, 0f), points.GetVector("_KDecals"));
                var flats = points.GetVector("_KFlats");
                var pyramids = flight.Pqs.GetComponentsInChildren<PQSMod_FlattenArea>(true).Single(f => f.name == "Pyramids");
                Assert.Equal((1f, 1f), (flats.x, flats.y));
                // z is how far the flattening lies above the sphere of 600000, as a fraction: a
                // point at 600060 gives 0.0001.
                Assert.Equal(pyramids.position.magnitude / 600000d - 1d, flats.z, 6);
            }
            // One ridged layer's deformity is changed, so the add-on turns off and names that
            // layer.
            using (var flight = new Flown(null, pqs => pqs.GetComponentsInChildren<PQSMod_VertexRidgedAltitudeCurve>(true)[0].deformity = 751))
                Assert.Equal("off: Kerbin's ground is not as its shader has it (the ridged layer)", flight.Status);
        }

        [Fact]
        public void TheFarGroundIsDrawnOnTheFlightCamera()
        {
            // Settings are passed as key=value strings, here raising sunlit and haze.
            using (var flight = new Flown(null, null, "sunlit=1.5", "haze=2"))
            {
                // On the forward path the rings draw before opaque geometry, and a second material
                // writes their distance after the depth texture.
                var draw = flight.Buffer(CameraEvent.BeforeForwardOpaque).draws.Single();
                Assert.Equal(("Far Ground: rings", "Far Ground: rings"), (draw.mesh.name, draw.material.name));
                Assert.Equal("Far Ground: rings, how far off", flight.Buffer(CameraEvent.AfterDepthTexture).draws.Single().material.name);
                Assert.Equal("drawing to the horizon", flight.Status);
                Assert.Equal(1.2f, draw.material.GetVector("_FGLook").y); // the ground's contrast
                Assert.Equal(1.5f, draw.material.GetVector("_FGSunLight").x); // the sun's white light x sunlit
                // With haze=2, this means a base haze of 0.00008.
                Assert.Equal(0.00016f, draw.material.GetVector("_FGFog").x, 8); // the haze x haze

                // From just inside the cut to the horizon past the highest ground, each ring a step farther.
                var round = draw.material.GetVector("_FGRound");
                // _FGNorth.w is the nearest ring's distance as a fraction of 600000, and _FGEast.w
                // is the log of the ratio between neighbouring rings.
                var near = draw.material.GetVector("_FGNorth").w * 600000d;
                var growth = Math.Exp(draw.material.GetVector("_FGEast").w);
                var height = flight.Camera.transform.position.magnitude - 600000d;
                // These are two horizon distances over the sphere of 600000: one from the camera's
                // height, and one from ground 7000 up. Their sum is the farthest point that high
                // ground can still be seen.
                var farthest = Math.Sqrt(Math.Pow(600000d + height, 2d) - 600000d * 600000d) + Math.Sqrt(607000d * 607000d - 600000d * 600000d);
                Assert.InRange(round.z * 600000d - farthest, -1d, 1d);
                Assert.InRange(near, 300d, 0.7 * 6000d + 0.01);
                // round.w is the ring count: enough growth steps to cover near to farthest, plus
                // one. For example, near 1000, farthest 100000 and growth 2 give ceil(6.64)+1 = 8.
                Assert.Equal(Math.Ceiling(Math.Log(round.z * 600000d / near) / Math.Log(growth)) + 1d, round.w);

                // On the deferred path no depth-texture buffer is left, and the single draw moves
                // to BeforeReflections.
                flight.Camera.renderingPath = RenderingPath.DeferredShading;
                Flight.Run(0.1f);
                Assert.Empty(flight.Camera.GetCommandBuffers(CameraEvent.AfterDepthTexture));
                Assert.Single(flight.Buffer(CameraEvent.BeforeReflections).draws);

                // Sets apart, lets a frame pass, and returns _FGPush.y for that setting.
                float Around(string apart)
                {
                    flight.Page.Set("apart", apart);
                    Flight.Run(0.1f);
                    return draw.material.GetVector("_FGPush").y;
                }
                // Raising apart from 2 to 6 must more than halve the push.
                Assert.True(Around("6") < Around("2") / 2f);
            }
        }

        [Fact]
        public void TheGamesOwnGroundIsCutBack()
        {
            using (var flight = new Flown())
            {
                var pqs = flight.Pqs;
                // This is the horizon distance projected by the sine of the horizon angle, which
                // the visible radius is scaled against.
                double Horizon() => pqs.horizonDistance * Math.Sin(pqs.horizonAngle);
                // With no craft nearby, the game's ground reaches 1.3 times the 6000 m cut.
                Assert.Equal(1.3 * 6000d / Horizon(), pqs.visRadSeaLevelValue, 6);
                Assert.Equal(pqs.visRadSeaLevelValue, pqs.visRadAltitudeValue);

                // a craft 8 km off: the game's own ground 3 km beyond it
                var up = (Vector3d)flight.Camera.transform.position.normalized;
                var ahead = (Vector3d)flight.Camera.transform.forward;
                // Gives the point km along the surface ahead of the camera, at km/600 radians
                // around the centre, scaled to the distance from.
                Vector3d Off(double km, double from) => (up * Math.Cos(km / 600d) + ahead * Math.Sin(km / 600d)) * from;
                FlightGlobals.VesselsLoaded.Add(new Vessel { mainBody = flight.Kerbin, CoMD = Off(8d, 600000d) });
                Flight.Run(0.6f);
                // The cut has moved out to 11000 m, 3 km past the craft.
                Assert.Equal(1.3 * 11000d / Horizon(), pqs.visRadSeaLevelValue, 2);
                flight.Over(10d); // never above the game's own value
                // 200 is the game's own value, the same one restored when the add-on is off.
                Assert.Equal(200d, pqs.visRadSeaLevelValue);

                // the game's ground about a point 10 km off: drawn without a gap only short of the cut
                pqs.target = new GameObject("elsewhere").transform;
                pqs.target.position = (Vector3)Off(10d, 602000d);
                Flight.Run(0.6f);
                var said = Regex.Match(flight.Page.Draw(), @"within ([\d.]+) km of a point ([\d.]+) km from the camera, drawn without a gap to ([\d.]+) km");
                Assert.Equal("10.0", said.Groups[2].Value);
                // The gapless distance must fall more than 5 km short of the radius drawn around
                // that point.
                Assert.True(double.Parse(said.Groups[3].Value) < double.Parse(said.Groups[1].Value) - 5d);
            }
        }

        [Fact]
        public void TheGamesOwnGroundTakesOverHighUp()
        {
            using (var flight = new Flown())
            {
                Assert.Equal(40000f, flight.Fade.fadeStart); // held to 20 km below its end
                // The switch lies between 59400 and 59600 on the way up, but only between 58600
                // and 58400 on the way down. At 58600 the status stays "above", so a craft near
                // the line does not switch back every frame.
                flight.Over(59400d);
                Assert.Equal("drawing to the horizon", flight.Status);
                flight.Over(59600d);
                Assert.Equal("above 60 km: the game's own ground, gone into the far planet", flight.Status);
                Assert.Equal((200d, 30000f), (flight.Pqs.visRadSeaLevelValue, flight.Fade.fadeStart));
                flight.Over(58600d);
                Assert.StartsWith("above", flight.Status);
                flight.Over(58400d);
                Assert.Equal("drawing to the horizon", flight.Status);
                Assert.Equal(40000f, flight.Fade.fadeStart);
            }
        }

        [Fact]
        public void OffGivesTheGameItsOwnGround()
        {
            using (var flight = new Flown())
            {
                // Controls are set by key with string values.
                flight.Page.Set("on", "false");
                Flight.Run(0.6f);
                Assert.Equal("off: the game's own ground", flight.Status);
                // All three values return to the game's own, and nothing is drawn.
                Assert.Equal((200d, 1.8d, 30000f), (flight.Pqs.visRadSeaLevelValue, flight.Pqs.visRadAltitudeValue, flight.Fade.fadeStart));
                Assert.Empty(flight.Buffer(CameraEvent.BeforeForwardOpaque).draws);
            }
        }

        /// <summary>
        /// Each row gives the EVE shader keywords and the mask channel expected from its ALPHAMAP
        /// letter (R 0, G 1, B 2, none 3). A -1 means the lights are not laid, as for a cube
        /// without ALPHAMAP.
        /// </summary>
        [Theory]
        [InlineData("cube", "MAP_TYPE_CUBE_1 ALPHAMAP_1 ALPHAMAP_B_1", 2)]
        [InlineData("six", "MAP_TYPE_CUBE6_1 ALPHAMAP_1 ALPHAMAP_R_1", 0)]
        [InlineData("config", "MAP_TYPE_CUBE6_1 ALPHAMAP_1", 3)]
        [InlineData("config", "MAP_TYPE_CUBE6_1 ALPHAMAP_1 ALPHAMAP_G_1", 1)]
        [InlineData("cube", "MAP_TYPE_CUBE_1", -1)]
        public void CityLightsAreLaidOnTheFarGround(string kind, string keywords, int channel)
        {
            Material eve = null;
            // Runs on Kerbin's PQS before the add-on reads it, so the keywords are in place when
            // the add-on inspects EVE's material.
            void Keywords(PQS pqs)
            {
                eve = pqs.GetComponentsInChildren<MaterialPQS>(true)[0].material;
                eve.shaderKeywords = keywords.Split(' ');
            }
            using (var flight = new Flown(kind, Keywords))
            {
                var draws = flight.Buffer(CameraEvent.BeforeForwardOpaque).draws;
                if (channel < 0)
                {
                    Assert.Single(draws);
                    Assert.Contains("EVE's city lights are of a kind the far ground does not lay", flight.Log);
                    return;
                }
                // The lights are the second draw, after the rings.
                var lights = draws[1].material;
                Assert.Equal("Far Ground: EVE's city lights", lights.name);
                var mask = lights.GetVector("_FGCityMask");
                // The mask holds exactly one 1, at the expected channel.
                Assert.Equal(channel, Array.IndexOf(new[] { mask.x, mask.y, mask.z, mask.w }, 1f));
                // The faces are read in XN, XP, YN, YP, ZN, ZP order, so faces[5] is ZP.
                var faces = new[] { "XN", "XP", "YN", "YP", "ZN", "ZP" }.Select(f => lights.GetTexture("_FGCity" + f)).ToArray();
                // The texture source depends on the kind: the material's cube map, its six face
                // textures, or textures named in the config.
                if (kind == "cube") Assert.Same(eve.GetTexture("cube_CityOverlayTex"), lights.GetTexture("_FGCityMap"));
                if (kind == "six") Assert.Same(eve.GetTexture("cube_CityOverlayTexzp"), faces[5]);
                if (kind == "config") Assert.Equal("CityLights/kerbin_xn CityLights/kerbin_zp", faces[0].name + " " + faces[5].name);
            }
        }

        [Fact]
        public void LeavingGivesTheGameItsGroundBack()
        {
            using (var flight = new Flown())
            {
                var fade = flight.Fade;
                // Switching the main body to the Mun hands Kerbin's values back without ending the
                // flight.
                FlightGlobals.currentMainBody = FlightGlobals.Bodies.Single(b => b.bodyName == "Mun");
                Flight.Run(0.6f);
                Assert.Equal("not on Kerbin: only Kerbin's ground, as yet", flight.Status);
                Assert.Equal((200d, 30000f), (flight.Pqs.visRadSeaLevelValue, fade.fadeStart));
                FlightGlobals.currentMainBody = flight.Kerbin;
                Flight.Run(0.6f);
                Assert.Equal((40000f, "drawing to the horizon"), (fade.fadeStart, flight.Status));
                flight.Dispose(); // the flight's end
                // After the flight ends, every value is the game's own, including
                // visRadAltitudeValue, which flying had set equal to sea level.
                Assert.Equal((200d, 1.8d, 30000f), (flight.Pqs.visRadSeaLevelValue, flight.Pqs.visRadAltitudeValue, fade.fadeStart));
                Assert.Equal("not in flight", flight.Status);
            }
        }
    }
}
