/*
 * Checks that a planet's PQS terrain mods are exactly the known set with exactly the known
 * parameters, and if they are, copies their data into Unity textures for a shader. Read builds an
 * instance and runs Check. Check walks the mod list once and returns a short reason on the first
 * mismatch or unknown height-changing mod. Along the way it gathers the height map, the decal maps
 * and the simplex noises keyed by seed. After the loop these become three textures: heights, noise
 * tables and a stacked decal image. MapDecal, DecalsOn and FlatsOn record which optional decals
 * and flattenings are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LibNoise;
using UnityEngine;

namespace FarGround
{
    // Kerbin's terrain, read off its PQS mods and carried over to the shader as textures.
    internal sealed class Kerbin : IDisposable
    {
        /// <summary>
        /// Lets the reflection below find a field whatever its access and whether or not it is
        /// static.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Component x, y or z is 1 when the MapDecals entry of index 0, 1 or 2 was found and
        /// matched; otherwise it stays 0, and w is never set.
        /// </summary>
        public Vector4 DecalsOn;
        /// <summary>
        /// x and y are 1 when the first or second Flattenings entry was found. z and w hold that
        /// flattening's posNorm magnitude minus 1, so a magnitude of 1.002 gives 0.002.
        /// </summary>
        public Vector4 FlatsOn;
        public Texture2D Map { get; private set; }
        public Texture2D Tables { get; private set; }
        public Texture2D DecalMaps { get; private set; }
        public double RadiusMax { get; private set; }
        public Material Ground { get; private set; }
        public bool Aerial { get; private set; }
        public Material CityLights { get; private set; }
        public string Found { get; private set; } = "";

        // Kerbin's maps; null if anything about them isn't as expected
        public static Kerbin Read(PQS pqs, out string why)
        {
            var kerbin = new Kerbin();
            // Check may already have built some textures before it fails, so Dispose releases them
            // before null is returned.
            why = kerbin.Check(pqs);
            if (why != null)
            {
                kerbin.Dispose();
                return null;
            }
            return kerbin;
        }

        private string Check(PQS pqs)
        {
            // mods and modCount are read by reflection, and only the first modCount entries of the
            // array are looked at.
            var mods = (PQSMod[])typeof(PQS)
                .GetField("mods", Any).GetValue(pqs);
            var count = (int)typeof(PQS).GetField("modCount", Any).GetValue(pqs);
            MapSO height = null;
            // Every simplex met below is stored under its seed so the Seeds table can pick it out
            // later; a seed stored twice keeps the last value.
            var simplexes = new Dictionary<int, Simplex>();
            // One slot per MapDecals entry, filled by MapDecal at the matching index; slots left
            // null are decals the body lacks.
            var decals = new MapSO[KerbinTables.MapDecals.Length];
            // These five layers must each appear exactly once: a second copy fails its own check,
            // and a missing one fails after the loop.
            bool heightFound = false, ridgedFound = false, simplexFound = false, mountainsFound = false, landFound = false;
            var names = new List<string>();

            for (var i = 0; i < count; i++)
            {
                var mod = mods[i];
                if (mod is PQSMod_VertexHeightMap heightmod)
                {
                    // Every parameter must match, including 1 byte per pixel at 4096 x 2048,
                    // because the raw bytes are later uploaded unchanged as an R8 texture.
                    if (heightFound || heightmod.heightMap == null || heightmod.heightMap.MapName != "kerbin_height_new"
                        || heightmod.heightMap.Width != 4096 || heightmod.heightMap.Height != 2048
                        || heightmod.heightMap.BitsPerPixel != 1 || heightmod.heightMapOffset != -1500
                        || heightmod.heightMapDeformity != 5000 || heightmod.scaleDeformityByRadius)
                        return "the height map";
                    height = heightmod.heightMap;
                    heightFound = true;
                }
                else if (mod is PQSMod_VertexRidgedAltitudeCurve ridged)
                {
                    if (ridgedFound || ridged.deformity != 750 || ridged.ridgedAddSeed != 1384047773
                        || ridged.ridgedAddFrequency != 140 || ridged.ridgedAddLacunarity != 2.5
                        || ridged.ridgedAddOctaves != 3 || ridged.ridgedMinimum != -0.7f
                        || ridged.ridgedMode != NoiseQuality.Standard || ridged.simplexSeed != 248775058
                        || ridged.simplexOctaves != 2 || ridged.simplexFrequency != 50
                        || ridged.simplexHeightStart != 0 || ridged.simplexHeightEnd != 6000
                        || ridged.simplexCurve == null || ridged.simplexCurve.length != 8)
                        return "the ridged layer";
                    // Only the inner simplex is kept, under the simplexSeed checked above.
                    simplexes[ridged.simplexSeed] = (Simplex)typeof(PQSMod_VertexRidgedAltitudeCurve)
                        .GetField("simplex", Any).GetValue(ridged);
                    ridgedFound = true;
                }
                else if (mod is PQSMod_VertexSimplexHeightAbsolute simplex)
                {
                    if (simplexFound || simplex.seed != 453453435 || simplex.deformity != 485
                        || simplex.octaves != 8 || simplex.frequency != 24)
                        return "the simplex layer";
                    simplexes[simplex.seed] = (Simplex)typeof(PQSMod_VertexSimplexHeightAbsolute)
                        .GetField("simplex", Any).GetValue(simplex);
                    simplexFound = true;
                }
                else if (mod is PQSMod_VertexHeightNoiseVertHeightCurve2 mountains)
                {
                    // Checked but nothing is kept; its simplex seed is the same one the ridged
                    // layer already stored.
                    if (mountainsFound || mountains.deformity != 4000 || mountains.ridgedAddSeed != 1384047773
                        || mountains.ridgedAddFrequency != 48 || mountains.ridgedAddLacunarity != 4
                        || mountains.ridgedAddOctaves != 6 || mountains.ridgedSubSeed != 2113370706
                        || mountains.ridgedSubFrequency != 32 || mountains.ridgedSubLacunarity != 4
                        || mountains.ridgedSubOctaves != 6 || mountains.ridgedMode != NoiseQuality.Low
                        || mountains.simplexSeed != 248775058 || mountains.simplexOctaves != 4
                        || mountains.simplexFrequency != 32 || mountains.simplexHeightStart != 800
                        || mountains.simplexHeightEnd != 4600 || mountains.simplexCurve == null
                        || mountains.simplexCurve.length != 3)
                        return "the mountains' layer";
                    mountainsFound = true;
                }
                else if (mod is PQSMod_MapDecalTangent tangent)
                {
                    // The tangent test comes before the plain decal test, so a mod that passes
                    // both is handled as a tangent decal.
                    var why = MapDecal(true, tangent.name, tangent.radius, tangent.position, tangent.angle,
                        tangent.heightMap, tangent.heightMapDeformity, tangent.absolute, tangent.absoluteOffset,
                        tangent.smoothHeight, tangent.useAlphaHeightSmoothing, tangent.cullBlack, tangent.colorMap, decals);
                    if (why != null) return why;
                    names.Add(tangent.name);
                }
                else if (mod is PQSMod_MapDecal decal)
                {
                    var why = MapDecal(false, decal.name, decal.radius, decal.position, decal.angle,
                        decal.heightMap, decal.heightMapDeformity, decal.absolute, decal.absoluteOffset,
                        decal.smoothHeight, decal.useAlphaHeightSmoothing, decal.cullBlack, decal.colorMap, decals);
                    if (why != null) return why;
                    names.Add(decal.name);
                }
                else if (mod is PQSMod_FlattenArea flatten)
                {
                    // Flattenings are optional but must be known by name. Their position may
                    // differ by up to 1 unit per axis, and every other value must match exactly.
                    var index = Array.FindIndex(KerbinTables.Flattenings, e => e.Name == flatten.name);
                    if (index < 0) return "a flattening it does not know: '" + flatten.name + "'";
                    var known = KerbinTables.Flattenings[index];
                    if (!Near(flatten.position.x, known.X, 1) || !Near(flatten.position.y, known.Y, 1)
                        || !Near(flatten.position.z, known.Z, 1) || flatten.innerRadius != known.Inner
                        || flatten.outerRadius != known.Outer || flatten.flattenTo != known.To
                        || flatten.smoothStart != known.SmoothStart || flatten.smoothEnd != known.SmoothEnd)
                        return "the flattening '" + flatten.name + "'";
                    // If posNorm is absent or not a Vector3d, the height above the sphere falls
                    // back to 0.
                    var normal = typeof(PQSMod_FlattenArea).GetField("posNorm", Any)?.GetValue(flatten);
                    var above = normal is Vector3d ? (float)(((Vector3d)normal).magnitude - 1) : 0f;
                    if (index == 0) { FlatsOn.x = 1; FlatsOn.z = above; }
                    else if (index == 1) { FlatsOn.y = 1; FlatsOn.w = above; }
                    else return "the flattening '" + flatten.name + "'";
                    names.Add(flatten.name);
                }
                else if (mod is PQSLandControl land)
                {
                    // Needs exactly 11 land classes and no height map. The altitude, latitude and
                    // longitude simplexes, plus each class's coverage and noise simplexes, all go
                    // into the seed dictionary.
                    if (landFound || land.landClasses == null || land.landClasses.Length != 11
                        || land.useHeightMap || land.vHeightMax != 3500)
                        return "the land layer";
                    simplexes[land.altitudeSeed] = land.altitudeSimplex;
                    simplexes[land.latitudeSeed] = land.latitudeSimplex;
                    simplexes[land.longitudeSeed] = land.longitudeSimplex;
                    foreach (var cls in land.landClasses)
                    {
                        simplexes[cls.coverageSeed] = cls.coverageSimplex;
                        simplexes[cls.noiseSeed] = cls.noiseSimplex;
                    }
                    landFound = true;
                }
                else
                {
                    // Any other mod is ignored unless its type name marks it as changing vertex
                    // heights, flattening, decals or craters; such a mod rejects the body.
                    var name = mod.GetType().Name;
                    if (name.StartsWith("PQSMod_Vertex", StringComparison.Ordinal)
                        || name.StartsWith("PQSMod_Flatten", StringComparison.Ordinal)
                        || name.StartsWith("PQSMod_MapDecal", StringComparison.Ordinal)
                        || name == "PQSMod_VoronoiCraters")
                        return "a layer of a kind it does not know: " + name;
                    // A MaterialPQS whose material uses the EVE/TerrainCityLight shader is kept as
                    // CityLights; if several match, the last one wins.
                    if (name == "MaterialPQS")
                    {
                        var material = mod.GetType().GetField("material", Any)?.GetValue(mod) as Material;
                        if (material != null && material.shader != null && material.shader.name == "EVE/TerrainCityLight")
                            CityLights = material;
                    }
                }
            }
            if (!(heightFound && ridgedFound && simplexFound && mountainsFound && landFound)) return "a layer missing";

            // The map's private byte array holds one byte per pixel, 4096 * 2048 = 8,388,608
            // bytes, and is loaded raw.
            var dots = (byte[])typeof(MapSO).GetField("_data", Any).GetValue(height);
            if (dots == null || dots.Length != 4096 * 2048) return "the height map's dots";
            Map = new Texture2D(4096, 2048, TextureFormat.R8, false, true)
            { name = "Far Ground: Kerbin's heights", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Map.LoadRawTextureData(dots);
            // Uploads without mipmaps; makeNoLongerReadable drops the CPU copy once the data is on
            // the GPU.
            Map.Apply(false, true);

            // Row 0 takes the first three of each group of four doubles in the static
            // RandomVectors table, for entries 0 to 255, with alpha 0.
            var vectors = (double[])typeof(GradientNoiseBasis).GetField("RandomVectors", Any).GetValue(null);
            var seeds = KerbinTables.Seeds;
            // 256 columns, with one row of vectors plus one row per seed; with 20 seeds that is
            // 256 * 21 = 5376 colours.
            var colours = new Color[256 * (1 + seeds.Length)];
            for (var i = 0; i < 256; i++)
                colours[i] = new Color((float)vectors[i * 4], (float)vectors[i * 4 + 1],
                    (float)vectors[i * 4 + 2], 0);
            var perms = typeof(Simplex).GetField("perm", Any);
            for (var i = 0; i < seeds.Length; i++)
            {
                // Every seed in Seeds must have been collected. Row 1 + i holds the first 256 perm
                // entries of seed i in red, so Seeds[0] fills colours 256 to 511.
                if (!simplexes.TryGetValue(seeds[i], out var simplex) || simplex == null)
                    return "no simplex with the seed " + seeds[i];
                var perm = (int[])perms.GetValue(simplex);
                for (var j = 0; j < 256; j++)
                    colours[(1 + i) * 256 + j] = new Color(perm[j], 0, 0, 0);
            }
            Tables = new Texture2D(256, 1 + seeds.Length, TextureFormat.RGBAFloat, false, true)
            { name = "Far Ground: the noises' tables", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Tables.SetPixels(colours);
            Tables.Apply(false, true);

            // the decals' maps, each as its own rows of the one texture
            var stack = new byte[KerbinTables.DecalMapWidth * KerbinTables.DecalMapHeight * 2];
            // Each decal's Size x Size two-byte pixels are copied row by row to the left edge of
            // the texture, starting at its Row. A decal the body lacks leaves its rows zero.
            for (var n = 0; n < decals.Length; n++)
            {
                var map = decals[n];
                if (map == null) continue;
                var known = KerbinTables.MapDecals[n];
                var data = (byte[])typeof(MapSO).GetField("_data", Any).GetValue(map);
                // For IslandAirfield this is 256 * 256 * 2 = 131,072 bytes, and its row r lands at
                // byte (2048 + r) * 1024 * 2.
                if (data == null || data.Length != known.Size * known.Size * 2) return "the decal '" + known.Name + "''s dots";
                for (var row = 0; row < known.Size; row++)
                    Buffer.BlockCopy(data, row * known.Size * 2, stack, (known.Row + row) * KerbinTables.DecalMapWidth * 2, known.Size * 2);
            }
            // RG16 matches the two bytes per pixel that the decal maps are required to have.
            DecalMaps = new Texture2D(KerbinTables.DecalMapWidth, KerbinTables.DecalMapHeight, TextureFormat.RG16, false, true)
            { name = "Far Ground: the decals' maps", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            DecalMaps.LoadRawTextureData(stack);
            DecalMaps.Apply(false, true);

            RadiusMax = pqs.radiusMax;
            Ground = pqs.surfaceMaterial;
            // True only when the surface material has AERIAL_ON enabled and a _fogColorRamp
            // texture set.
            Aerial = Ground != null && Ground.IsKeywordEnabled("AERIAL_ON")
                && Ground.HasProperty("_fogColorRamp") && Ground.GetTexture("_fogColorRamp") != null;
            // A readable summary of what was taken, listing decals and flattenings in the order
            // they were met.
            Found = "4096 x 2048 heights, " + seeds.Length + " noise tables, decals: "
                + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "none");
            return null;
        }

        /// <summary>
        /// Matches one decal mod against the MapDecals entry with the same name and tangent kind.
        /// On success it stores the mod's height map in that slot and sets the matching DecalsOn
        /// component; otherwise it returns the reason.
        /// </summary>
        private string MapDecal(bool tangent, string name, double radius, UnityEngine.Vector3 position, float angle,
            MapSO map, double deformity, bool absolute, double offset, float smooth, bool alphaSmooth, bool cullBlack,
            MapSO colours, MapSO[] maps)
        {
            var index = Array.FindIndex(KerbinTables.MapDecals,
                e => e.Name == name && e.Tangent == tangent);
            // Only indices 0 to 2 have a DecalsOn component (x, y, z).
            if (index < 0 || index > 2) return "a decal it does not know: '" + name + "'";
            var known = KerbinTables.MapDecals[index];
            // Position may be off by up to 0.5 per axis and everything else must match exactly.
            // The map must be two bytes per pixel at Size x Size, and no colour map may be set.
            if (radius != known.Radius || !Near(position.x, known.X, 0.5) || !Near(position.y, known.Y, 0.5)
                || !Near(position.z, known.Z, 0.5) || angle != known.Angle || map == null
                || map.MapName != known.Map || map.Width != known.Size || map.Height != known.Size
                || map.BitsPerPixel != 2 || deformity != known.Deformity || absolute != known.Absolute
                || offset != known.Offset || smooth != known.Smooth || alphaSmooth != known.AlphaSmooth
                || cullBlack != known.CullBlack || colours != null)
                return "the decal '" + name + "'";
            maps[index] = map;
            if (index == 0) DecalsOn.x = 1;
            else if (index == 1) DecalsOn.y = 1;
            else DecalsOn.z = 1;
            return null;
        }

        /// <summary>
        /// The bound is inclusive: a difference of exactly within counts as near.
        /// </summary>
        private static bool Near(double a, double b, double within) { return Math.Abs(a - b) <= within; }

        /// <summary>
        /// Destroys only the three textures built here; Ground and CityLights come from the PQS and
        /// are left alone. The properties are then nulled, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Map != null) UnityEngine.Object.Destroy(Map);
            if (Tables != null) UnityEngine.Object.Destroy(Tables);
            if (DecalMaps != null) UnityEngine.Object.Destroy(DecalMaps);
            DecalMaps = Tables = Map = null;
        }
    }
}
