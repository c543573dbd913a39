// A small working replacement of the settings library Keystone: pages of toggles and sliders, registered by
// name, set by key and drawn as text; its log and its names of cameras.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        private static readonly Dictionary<string, Mod> pages = new Dictionary<string, Mod>();

        // A name registered again gets a new page in place of the old.
        public static Mod Register(string name, string version, string description)
            => pages[name] = new Mod(name, version, description);

        public static Mod Find(string name) => pages.TryGetValue(name, out var page) ? page : null;

        public static void Log(string page, string message) => Debug.Log("[" + page + "] " + message);
    }

    public sealed class Mod
    {
        public readonly string Name, Version, Description;
        public readonly List<Control> Controls = new List<Control>();
        public Action Panel;
        public Func<string> Status;
        private bool advanced;

        internal Mod(string name, string version, string description)
        {
            Name = name;
            Version = version;
            Description = description;
        }

        public Toggle Toggle(string key, string label, bool value, string tooltip)
            => Add(new Toggle { Key = key, Label = label, Default = value, Value = value, Tooltip = tooltip });

        public Slider Slider(string key, string label, float value, float min, float max, string unit, int decimals, string tooltip)
            => Add(new Slider { Key = key, Label = label, Min = min, Max = max, Default = value, Value = value, Unit = unit, Decimals = decimals, Tooltip = tooltip });

        // The controls made from here to Simple() go under Advanced.
        public void Advanced() => advanced = true;
        public void Simple() => advanced = false;

        private T Add<T>(T control) where T : Control
        {
            control.Advanced = advanced;
            Controls.Add(control);
            return control;
        }

        // False where no control has the key.
        public bool Set(string key, string value)
        {
            var control = Controls.Find(c => c.Key == key);
            control?.Set(value);
            return control != null;
        }

        public string Draw()
        {
            var text = new StringBuilder(Name + " " + Version + "\n");
            foreach (var control in Controls)
                text.Append(control.Advanced ? "  (Advanced) " : "  ").Append(control.Label + ": " + control.Text + "\n");
            text.Append("  status: " + Status?.Invoke() + "\n");
            GUILayout.drawn.Clear();
            Panel?.Invoke();
            foreach (var line in GUILayout.drawn) text.Append("  | " + line + "\n");
            return text.ToString();
        }
    }

    public abstract class Control
    {
        public string Key, Label, Tooltip;
        public bool Advanced;
        public abstract string Text { get; }
        public abstract void Set(string value);
        public abstract void Reset();
    }

    public sealed class Toggle : Control
    {
        public bool Value, Default;
        public override string Text => Value ? "on" : "off";
        public override void Set(string value) => Value = bool.Parse(value);
        public override void Reset() => Value = Default;
    }

    public sealed class Slider : Control
    {
        private float value;
        public float Min, Max, Default;
        public string Unit;
        public int Decimals;

        // Kept within its range.
        public float Value
        {
            get => value;
            set => this.value = Math.Max(Min, Math.Min(Max, value));
        }

        public override string Text => Value.ToString("F" + Decimals, CultureInfo.InvariantCulture) + Unit;
        public override void Set(string text) => Value = float.Parse(text, CultureInfo.InvariantCulture);
        public override void Reset() => Value = Default;
        public static explicit operator float(Slider slider) => slider.Value;
    }

    public static class Names
    {
        public static Camera CameraNamed(string name, bool enabledOnly)
            => UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == name && (c.enabled || !enabledOnly));

        public static string Of(Camera camera) => camera == null ? "no camera" : "'" + camera.name + "'";
    }
}
