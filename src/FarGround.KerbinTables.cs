/*
 * Holds the expected values that Kerbin.Check compares the terrain mods against, and the row
 * layout it uses to pack the decal maps into one texture.
 */
namespace FarGround
{
    // What stock Kerbin's terrain is made of: the noises' seeds, the map decals and the flattened areas.
    internal static class KerbinTables
    {
        /// <summary>
        /// The size of the decal texture built in Kerbin.Check: the rows are 1024 + 1024 + 256 =
        /// 2304.
        /// </summary>
        public const int DecalMapWidth = 1024;
        public const int DecalMapHeight = 2304;

        /// <summary>
        /// Order sets the texture layout: Seeds[i] becomes row 1 + i of Kerbin.Tables. Each seed
        /// must also be found among the mods' simplexes, or Check fails.
        /// </summary>
        public static readonly int[] Seeds =
        {
            121214, 14554, 454545, 1247389, 121221, 44473, 4563456, 453737, 44445, 1,
            973572, 8687, 6858, 17857, 435345, 248775058, 453453435, 212121, 47373, 768453
        };

        /// <summary>
        /// Index order matters: entry n fills slot n of the decal maps and sets DecalsOn x, y or z,
        /// and MapDecal rejects indices past 2. The rows used are KSC 0-1023, KSC2 1024-2047 and
        /// IslandAirfield 2048-2303, each starting at column 0.
        /// </summary>
        public static readonly MapDecal[] MapDecals =
        {
            new MapDecal
            {
                Tangent = true, Name = "IslandAirfield", Radius = 1200, X = 186100f, Y = -15810f, Z = -570000f,
                Angle = 110f, Map = "island_runway_decal", Size = 256, Row = 2048, Deformity = 200,
                Absolute = true, Offset = -85, Smooth = 0.2f, AlphaSmooth = true, CullBlack = true
            },
            new MapDecal
            {
                Tangent = false, Name = "KSC2", Radius = 2000, X = -468960f, Y = 211164.7f, Z = -310261f,
                Angle = 220f, Map = "decal_spaceport_0_height", Size = 1024, Row = 1024, Deformity = 100,
                Absolute = true, Offset = 400, Smooth = 0.1f, AlphaSmooth = true, CullBlack = false
            },
            new MapDecal
            {
                Tangent = true, Name = "KSC", Radius = 7500, X = 157000f, Y = -3000f, Z = -570000f,
                Angle = 220f, Map = "ksc_decal_heightMap", Size = 1024, Row = 0, Deformity = 70,
                Absolute = true, Offset = 0, Smooth = 0f, AlphaSmooth = true, CullBlack = false
            }
        };

        /// <summary>
        /// Entry 0 sets FlatsOn x and z, entry 1 sets y and w, and Check rejects any further entry.
        /// </summary>
        public static readonly Flattening[] Flattenings =
        {
            new Flattening
            {
                Name = "Pyramids", X = -468635.1f, Y = -68111.1f, Z = -370297.1f,
                Inner = 400, Outer = 1000, To = 1300, SmoothStart = 0, SmoothEnd = 0
            },
            new Flattening
            {
                Name = "Desert_Airfield", X = -483136f, Y = -68639.9f, Z = -350503.8f,
                Inner = 2000, Outer = 4500, To = 820, SmoothStart = 0, SmoothEnd = 0
            }
        };

        /// <summary>
        /// X, Y and Z are compared within 1 unit; the other numbers must be exactly equal.
        /// </summary>
        public struct Flattening
        {
            public string Name;
            public float X;
            public float Y;
            public float Z;
            public double Inner;
            public double Outer;
            public double To;
            public double SmoothStart;
            public double SmoothEnd;
        }

        /// <summary>
        /// Tangent chooses between PQSMod_MapDecalTangent and PQSMod_MapDecal. X, Y and Z are
        /// compared within 0.5, Row is the first row of the map in the stacked decal texture, and
        /// Size is the map's side in pixels.
        /// </summary>
        public struct MapDecal
        {
            public bool Tangent;
            public string Name;
            public double Radius;
            public float X;
            public float Y;
            public float Z;
            public float Angle;
            public string Map;
            public int Size;
            public int Row;
            public double Deformity;
            public bool Absolute;
            public double Offset;
            public float Smooth;
            public bool AlphaSmooth;
            public bool CullBlack;
        }
    }
}
