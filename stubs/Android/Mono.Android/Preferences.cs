// Stand-in for Android's shared preferences in Mono.Android: the default preferences kept in a
// JSON file under the app's data folder (shared_prefs/<package>_preferences.json).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Android.Content;

namespace Android.Content
{
    public interface ISharedPreferences
    {
        IDictionary<string, object> All { get; }
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        void Apply();
    }
}

namespace Android.Preferences
{
    public class PreferenceManager : Java.Lang.Object
    {
        static readonly Dictionary<string, FilePreferences> open = new Dictionary<string, FilePreferences>();

        /// <summary>One instance per file, as on Android.</summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            var path = Path.Combine(Context.DataDir, "shared_prefs", context.PackageName + "_preferences.json");
            lock (open)
            {
                if (!open.TryGetValue(path, out var preferences))
                    open[path] = preferences = new FilePreferences(path);
                return preferences;
            }
        }

        class FilePreferences : Java.Lang.Object, ISharedPreferences
        {
            readonly string path;
            readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public FilePreferences(string path)
            {
                this.path = path;
                if (File.Exists(path))
                    foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)))
                        values[pair.Key] = pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString()
                            : pair.Value.ValueKind == JsonValueKind.Number ? pair.Value.GetInt32() : (object)pair.Value.GetBoolean();
            }

            /// <summary>A copy, so the caller may edit while going through it.</summary>
            public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }

            public string GetString(string key, string defValue) => (string)Get(key, defValue);
            public int GetInt(string key, int defValue) => (int)Get(key, defValue);
            public bool GetBoolean(string key, bool defValue) => (bool)Get(key, defValue);

            object Get(string key, object defValue)
            {
                lock (values)
                    return values.TryGetValue(key, out var value) ? value : defValue;
            }

            public ISharedPreferencesEditor Edit() => new Editor(this);

            /// <summary>Changes are gathered (null for a removal) and made, then written to the file, on Apply.</summary>
            class Editor : Java.Lang.Object, ISharedPreferencesEditor
            {
                readonly FilePreferences preferences;
                readonly Dictionary<string, object> changes = new Dictionary<string, object>();

                public Editor(FilePreferences preferences) { this.preferences = preferences; }

                public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
                public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
                public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
                public ISharedPreferencesEditor Remove(string key) => Put(key, null);

                ISharedPreferencesEditor Put(string key, object value)
                {
                    lock (changes) changes[key] = value;
                    return this;
                }

                public void Apply()
                {
                    var values = preferences.values;
                    lock (values)
                    {
                        lock (changes)
                        {
                            foreach (var change in changes)
                                if (change.Value == null) values.Remove(change.Key); else values[change.Key] = change.Value;
                            changes.Clear();
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(preferences.path));
                        // The file is written here, on the calling thread, before Apply returns;
                        // Android's apply commits to memory at once and writes to disk in the
                        // background.
                        File.WriteAllText(preferences.path, JsonSerializer.Serialize(values));
                    }
                }
            }
        }
    }
}
