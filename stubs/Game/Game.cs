// Stand-in for the game's own assembly (Assembly-CSharp): its start-up attribute, settings, database,
// bodies and craft, with the members that the add-on and the game's part call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    /// <summary>
    /// Only two stages exist here; the game's KSPAddon.Startup also has others, such as MainMenu
    /// and SpaceCentre.
    /// </summary>
    public enum Startup { Instantly, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    // The game's root, ending in a slash: here the stand-ins' folder, stubs/, found up from the program's own.
    public static string ApplicationRootPath = Root();

    private static string Root()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "GameData")))
                return Path.Combine(dir.FullName, "stubs") + "/";
        return AppContext.BaseDirectory;
    }
}

public static class GameSettings
{
    /// <summary>
    /// This value is fixed at 2 here; the game reads it from its settings file.
    /// </summary>
    public static int TERRAIN_SHADER_QUALITY = 2;
}

public sealed class ConfigNode
{
    public readonly string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string key, string value) => values.Add(new KeyValuePair<string, string>(key, value));
    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public string GetValue(string key) => values.FirstOrDefault(v => v.Key == key).Value;
    public ConfigNode GetNode(string nodeName) => nodes.FirstOrDefault(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.Where(n => n.name == nodeName).ToArray();
}

// The game's database: the config nodes and the textures that the game has loaded.
public sealed class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    private readonly List<ConfigNode> nodes = new List<ConfigNode>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    public void Add(ConfigNode node) => nodes.Add(node);
    public void Add(string url, Texture2D texture) => textures[url] = texture;
    public void Clear()
    {
        nodes.Clear();
        textures.Clear();
    }

    public ConfigNode[] GetConfigNodes(string typeName) => nodes.Where(n => n.name == typeName).ToArray();
    public Texture2D GetTexture(string url, bool asNormalMap) => textures.TryGetValue(url, out var texture) ? texture : null;
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => this / magnitude;
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.x * f, a.y * f, a.z * f);
    public static Vector3d operator /(Vector3d a, double f) => new Vector3d(a.x / f, a.y / f, a.z / f);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public PQS pqsController;
    public Vector3d position => transform.position;

    // Over the sea.
    public double GetAltitude(Vector3d at) => (at - position).magnitude - Radius;
}

public sealed class Planetarium
{
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun;
}

public sealed class Sun
{
    public static Sun Instance;
    public Light sunLight;
}

public sealed class Vessel
{
    public CelestialBody mainBody;
    public Vector3d CoMD;
}

public static class FlightGlobals
{
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static CelestialBody currentMainBody;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
}

// A map of dots, one byte a channel, row by row from the south.
public sealed class MapSO
{
    public readonly string MapName;
    public readonly int Width, Height, BitsPerPixel;
    private readonly byte[] _data;

    public MapSO(string name, int width, int height, int bitsPerPixel, byte[] data)
    {
        MapName = name;
        Width = width;
        Height = height;
        BitsPerPixel = bitsPerPixel;
        _data = data;
    }

    // The first channel at u, v from 0 to 1, from 0 to 1.
    public float GetPixelFloat(double u, double v)
    {
        // This stub takes only the nearest dot, whereas the game's MapSO blends the dots around
        // the point.
        var x = Math.Min(Width - 1, (int)(u * Width));
        var y = Math.Min(Height - 1, (int)(v * Height));
        return _data[(y * Width + x) * BitsPerPixel] / 255f;
    }
}
