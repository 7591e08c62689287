// Stand-in for MelonLoader, the game's mod loader: the mod base class, logging to the console,
// preferences saved in UserData/MelonPreferences.cfg, and the loader's own part (MelonHost): start
// the mods of an assembly and run frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; } = new("");

        public virtual void OnInitializeMelon() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARNING] " + text);
        public static void Error(string text) => Console.WriteLine("[ERROR] " + text);

        /// <summary>A mod's own logger: each line carries the mod's name.</summary>
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [WARNING] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [ERROR] {text}");
        }
    }

    /// <summary>Preferences in plain [Category] and Key = value lines, relative to the working directory.</summary>
    public static class MelonPreferences
    {
        internal const string FilePath = "UserData/MelonPreferences.cfg";
        internal static readonly List<MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = new MelonPreferences_Category(identifier);
            Categories.RemoveAll(c => c.Identifier == identifier);
            Categories.Add(category);
            return category;
        }

        /// <summary>A category's saved values by key, as written in the file.</summary>
        internal static Dictionary<string, string> Read(string category)
        {
            var saved = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return saved;
            string? section = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (section == category && line.IndexOf('=') is var eq && eq > 0)
                    saved[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return saved;
        }

        internal static void Save()
        {
            var lines = new List<string>();
            foreach (var category in Categories)
            {
                lines.Add($"[{category.Identifier}]");
                foreach (var entry in category.Entries) lines.Add($"{entry.Identifier} = {entry.Text}");
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        private readonly Dictionary<string, string> _saved;

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
            _saved = MelonPreferences.Read(identifier);
        }

        public string Identifier { get; }

        /// <summary>A new entry, holding the saved value when the file has one.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName, string? description)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, defaultValue);
            if (_saved.TryGetValue(identifier, out var saved)) entry.Text = saved;
            Entries.Add(entry);
            return entry;
        }

        /// <summary>Writes every category and entry to the file.</summary>
        public void SaveToFile(bool printMessage) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        /// <summary>The value as the file writes it: true/false, an invariant number, or a quoted string.</summary>
        internal abstract string Text { get; set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;

        public T Value { get; set; }

        internal override string Text
        {
            get => Value switch
            {
                bool b => b ? "true" : "false",
                string s => "\"" + s + "\"",
                _ => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "",
            };
            set => Value = typeof(T) == typeof(string)
                ? (T)(object)value.Trim('"')
                : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The loader's own part, played by the host: start mods and run frames.</summary>
    public static class MelonHost
    {
        public static readonly List<MelonMod> Mods = new();

        /// <summary>
        /// A fresh start of the game with the mods of an assembly: the preferences in memory and the
        /// menu start empty, then each MelonInfo's type is created, given a logger named after the mod
        /// and initialized.
        /// </summary>
        public static List<MelonMod> Start(Assembly assembly)
        {
            Mods.Clear();
            MelonPreferences.Categories.Clear();
            BoneLib.BoneMenu.Page.Root = new BoneLib.BoneMenu.Page("Root", UnityEngine.Color.white);
            foreach (var info in assembly.GetCustomAttributes<MelonInfoAttribute>())
            {
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                Mods.Add(mod);
                Console.WriteLine($"[MelonLoader] Loading {info.Name} v{info.Version} by {info.Author}");
                mod.OnInitializeMelon();
            }
            return Mods;
        }

        /// <summary>One frame: the clock moves on by seconds, then each mod's physics step and frame run.</summary>
        public static void Step(float seconds)
        {
            UnityEngine.Time.time += seconds;
            foreach (var mod in Mods) mod.OnFixedUpdate();
            foreach (var mod in Mods) mod.OnUpdate();
        }
    }
}
