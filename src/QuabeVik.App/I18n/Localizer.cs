/*
 * Supplies UI strings in a chosen language by loading a key-to-text table from the app's embedded
 * JSON assets, and remembers the choice in a per-user settings file. One shared instance is built
 * on first use: it reads the saved code, matches it against Languages and loads that table.
 * Setting Current swaps the table, saves the code and raises a change notice for Current. Missing
 * files or bad JSON give empty tables or the "zh" default instead of throwing.
 */
namespace QuabeVik.App.I18n
{
    using Avalonia.Platform;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;

    public class Localizer : INotifyPropertyChanged
    {
        public static Localizer Instance { get; } = new Localizer();
        public event PropertyChangedEventHandler PropertyChanged;

        public LangOption[] Languages { get; } = new[]
        {
            new LangOption("zh", "简体中文"),
            new LangOption("en", "English"),
            new LangOption("ja", "日本語"),
            new LangOption("de", "Deutsch"),
            new LangOption("fr", "Français"),
            new LangOption("ko", "한국어"),
            new LangOption("es", "Español"),
            new LangOption("ru", "Русский")
        };

        private LangOption _current;
        private Dictionary<string, string> _strings = new Dictionary<string, string>();

        private Localizer()
        {
            var saved = LoadSavedLanguage();
            // A saved code not in Languages falls back to the first entry; e.g. a saved "it" gives
            // the "zh" entry.
            _current = Array.Find(Languages, l => l.Code == saved) ?? Languages[0];
            _strings = Load(_current.Code);
        }

        /// <summary>
        /// A missing key returns the key itself, so after a failed load the UI shows raw keys.
        /// </summary>
        public string this[string key] => _strings.TryGetValue(key, out var v) ? v : key;

        public LangOption Current
        {
            get => _current;
            set
            {
                // Null or the same code is ignored, so no reload, save or notification happens.
                if (value == null || value.Code == _current.Code) return;
                _current = value;
                _strings = Load(value.Code);
                SaveLanguage(value.Code);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
            }
        }

        private static Dictionary<string, string> Load(string code)
        {
            try
            {
                // The asset path comes from the code, e.g. "de" opens Assets/i18n/de.json.
                using var stream = AssetLoader.Open(new Uri($"avares://QuabeVik.App/Assets/i18n/{code}.json"));
                using var reader = new StreamReader(stream);
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())
                       ?? new Dictionary<string, string>();
            }
            catch { return new Dictionary<string, string>(); }
        }

        private static string AppSettingsFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quabevik", "app.json");

        private static string LoadSavedLanguage()
        {
            try
            {
                // A missing file, a missing "language" field or unparseable JSON all end in "zh".
                if (File.Exists(AppSettingsFile))
                    return JObject.Parse(File.ReadAllText(AppSettingsFile)).Value<string>("language") ?? "zh";
            }
            catch { }
            return "zh";
        }

        private static void SaveLanguage(string code)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppSettingsFile)!);
                // Only the "language" field is replaced, so other keys in app.json survive; if
                // parsing fails, nothing is written.
                var obj = File.Exists(AppSettingsFile) ? JObject.Parse(File.ReadAllText(AppSettingsFile)) : new JObject();
                obj["language"] = code;
                File.WriteAllText(AppSettingsFile, obj.ToString());
            }
            catch { }
        }
    }
}
