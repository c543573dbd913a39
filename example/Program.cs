// The game's part and no more: the add-on started as the game starts it, a flight over a body of the game
// stand-in's, and what the add-on made of it printed. Arguments, key=value: root, device, body, altitude,
// pitch, lights, seconds, and any key of the add-on's settings page.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

internal static class Program
{
    private static void Main(string[] args)
    {
        // Each argument is split at its first '=' only, so a value may itself hold '='. Arguments
        // with no '=' are dropped, and a key given twice makes ToDictionary throw.
        var given = args.Select(a => a.Split(new[] { '=' }, 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
        string Arg(string key, string then) => given.TryGetValue(key, out var value) ? value : then;
        // The text is parsed in the invariant culture, so "2.5" reads as two and a half on any
        // machine. Text that is not a number throws FormatException.
        double Number(string key, string then) => double.Parse(Arg(key, then), CultureInfo.InvariantCulture);

        // The slash is appended because the root path is kept ending in a slash.
        if (given.ContainsKey("root")) KSPUtil.ApplicationRootPath = Path.GetFullPath(given["root"]) + "/";
        SystemInfo.graphicsDeviceType = Enum.Parse<GraphicsDeviceType>(Arg("device", "OpenGLCore"));
        // Addons.Start searches only assemblies already loaded in the process, so the add-on has
        // to be loaded here, before the start-up stage runs.
        Assembly.Load(new AssemblyName("FarGround")); // as the game loads it from GameData/FarGround/Plugins/
        Addons.Start(KSPAddon.Startup.Instantly);

        var pqs = Flight.Build(Arg("lights", null)).pqsController;
        // Find gives null when no page of that name has been registered, and the next line would
        // then throw.
        var page = Kit.Find("Far Ground");
        // Every argument is offered to the page, root and altitude included. Set skips keys that
        // have no control, so only the page's own keys change anything.
        foreach (var pair in given) page.Set(pair.Key, pair.Value);
        Console.WriteLine("Kerbin's visible radius before the flight: " + Radius(pqs));
        // First throws when no body has the given name; Build makes only the Sun, the Mun and
        // Kerbin.
        Flight.Begin(FlightGlobals.Bodies.First(b => b.bodyName == Arg("body", "Kerbin")), Number("altitude", "2000"), Number("pitch", "0"));
        // Three seconds by default, which Run turns into 30 frames of a tenth of a second.
        Flight.Run((float)Number("seconds", "3"));
        Console.Write(page.Draw());
        Console.WriteLine("Kerbin's visible radius in the flight: " + Radius(pqs));
        foreach (var buffer in Graphics.executed) Print("run at once", buffer);
        // Each camera's buffers are listed event by event, so a buffer attached at several events
        // prints once for each of them.
        foreach (var cam in UnityEngine.Object.FindObjectsOfType<Camera>())
            foreach (var when in Enum.GetValues<CameraEvent>())
                foreach (var buffer in cam.GetCommandBuffers(when)) Print(Names.Of(cam) + " at " + when, buffer);
        Flight.End();
        Console.WriteLine("The flight ended.");
        Console.Write(page.Draw());
        Console.WriteLine("Kerbin's visible radius after the flight: " + Radius(pqs));
    }

    /// <summary>
    /// G5 keeps five significant digits, so 1.8 prints as 1.8 and 123456 as 1.2346E+05.
    /// </summary>
    private static string Radius(PQS pqs) => "sea level " + pqs.visRadSeaLevelValue.ToString("G5") + ", altitude " + pqs.visRadAltitudeValue.ToString("G5");

    private static void Print(string where, CommandBuffer buffer)
    {
        // A buffer with no draws is flagged on this line and gets no lines under it.
        Console.WriteLine(where + ": '" + buffer.name + "'" + (buffer.draws.Count == 0 ? ", nothing drawn" : ""));
        foreach (var (mesh, material, target) in buffer.draws)
            Console.WriteLine("  '" + mesh.name + "' (" + mesh.vertexCount + " vertices, " + mesh.GetIndexCount(0) + " indices) with '"
                              + material.name + "' into " + target + "; _FGRound " + material.GetVector("_FGRound")
                              + ", _FGCut " + material.GetVector("_FGCut") + ", _FGPush " + material.GetVector("_FGPush"));
    }
}
