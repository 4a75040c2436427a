// Stand-in for MelonLoader, the host that loads the mod: its registration attribute, the mod
// base class, the console log, and preferences kept in UserData/MelonPreferences.cfg (TOML).
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Keeps only the mod type; MelonLoader's attribute also exposes the name and version,
        /// which this stub drops.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version) => SystemType = type;

        public Type SystemType { get; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes the bare text to standard output; MelonLoader also adds a timestamp and writes
        /// its log file.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// Resolved against the working directory; MelonLoader keeps UserData in the game's folder.
        /// </summary>
        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName) =>
            new MelonPreferences_Category(identifier);

        internal static TomlDocument ReadFile() =>
            File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) => _identifier = identifier;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            _entries.Add(entry);
            return entry;
        }

        public void LoadFromFile(bool printmsg)
        {
            TomlDocument document = MelonPreferences.ReadFile();
            if (!document.ContainsKey(_identifier)) return;
            TomlTable table = document.GetSubTable(_identifier);
            foreach (MelonPreferences_Entry entry in _entries)
            {
                if (table.ContainsKey(entry.Identifier)) entry.Load(table.GetValue(entry.Identifier));
            }
        }

        public void SaveToFile(bool printmsg)
        {
            TomlDocument document = MelonPreferences.ReadFile();
            var table = new TomlTable { ForceNoInline = true };
            foreach (MelonPreferences_Entry entry in _entries)
                table.PutValue(entry.Identifier, entry.Save());
            document.PutValue(_identifier, table);
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
            File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

        public string Identifier { get; }
        internal abstract void Load(TomlValue value);
        internal abstract TomlValue Save();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;

        public T Value { get; set; }

        internal override void Load(TomlValue value) => Value = TomletMain.To<T>(value);
        internal override TomlValue Save() => TomletMain.ValueFrom(Value!);
    }
}
