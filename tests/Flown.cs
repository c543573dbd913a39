using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// One game, one flight at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FarGround.Tests
{
    // A flight as the game flies it: its start-up, stock Kerbin (changed first where a test says), the page's
    // settings, the flight's add-ons 2 km over the space centre, and a second of frames; ended when disposed.
    internal sealed class Flown : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        public readonly CelestialBody Kerbin;
        public readonly Mod Page;

        public Flown(string lights = null, Action<PQS> change = null, params string[] settings)
        {
            Console.SetOut(log);
            Assembly.Load(new AssemblyName("FarGround")); // as the game loads it
            Addons.Start(KSPAddon.Startup.Instantly);
            Page = Kit.Find("Far Ground");
            foreach (var control in Page.Controls) control.Reset();
            foreach (var setting in settings) Page.Set(setting.Split('=')[0], setting.Split('=')[1]);
            Kerbin = Flight.Build(lights);
            change?.Invoke(Kerbin.pqsController);
            Flight.Begin(Kerbin, 2000d, 0d);
            Flight.Run(1f);
        }

        public PQS Pqs => Kerbin.pqsController;
        public Camera Camera => Flight.camera;
        public string Status => Page.Status();
        public string Log => log.ToString();
        public PQSMod_CelestialBodyTransform.AltitudeFade Fade => Pqs.GetComponentsInChildren<PQSMod_CelestialBodyTransform>(true)[0].planetFade;
        public CommandBuffer Buffer(CameraEvent when) => Camera.GetCommandBuffers(when).Single();
        public Material Draw => Buffer(CameraEvent.BeforeForwardOpaque).draws[0].material;

        // The camera this high over the sea, then frames enough for the status to follow.
        public void Over(double altitude)
        {
            Camera.transform.position = Camera.transform.position.normalized * (float)(600000d + altitude);
            Flight.Run(0.6f);
        }

        public void Dispose()
        {
            Flight.End();
            Console.SetOut(console);
        }

        public static T Field<T>(object of, string name)
            => (T)(of as Type ?? of.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .GetValue(of is Type ? null : of);

        // The example run as a new game would run it, in a context of its own: nothing of this process's
        // add-on, game or engine carried over.
        public static string Example(params string[] args)
        {
            var context = new Game();
            var console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try { context.LoadFromAssemblyName(new AssemblyName("example")).EntryPoint.Invoke(null, new object[] { args }); }
            finally
            {
                Console.SetOut(console);
                context.Unload();
            }
            return printed.ToString();
        }

        private sealed class Game : AssemblyLoadContext
        {
            private static readonly string[] own = { "example", "FarGround", "Assembly-CSharp", "UnityEngine", "Keystone" };
            public Game() : base(true) { }
            protected override Assembly Load(AssemblyName name)
                => own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }
    }
}
