/*
 * Stores application settings as JSON in two files, one under the local and one under the roaming
 * application-data root. Values are loaded lazily on the first GetPropertyValues call and merged
 * into one shared JsonObject, with local entries taking precedence over roaming ones.
 * SetPropertyValues writes into that object and then rewrites both files: names in
 * LocalSettingNames go to the local file and everything else to the roaming file. Size and Point
 * values are rebuilt from nested JSON objects; other values are converted to the property type.
 */
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace EnterpriseDT.Net.ObroVo {
    class CustomSettingsProvider : SettingsProvider {
        /// <summary>
        /// Names kept in the local file; any other setting name is saved to the roaming file.
        /// </summary>
        static readonly string[] LocalSettingNames = { "StartMinimized", "ManageFilesFormSize", "HaveAskedForShellExt", "LogLevel", "FirstRun", "ManageFilesFormLocation", "ShowAgainTags", "ShellMenuVersion", "ShellMenuVisible" };

        readonly Logger logger;

        public CustomSettingsProvider() {
            logger = Logger.GetLogger("CustomSettingsProvider");
            settings = new JsonObject();

           // Maps each local name to itself so that SaveSettings can test membership by key.
           localSettingLookup = new Dictionary<string, string>();
            foreach (var s in LocalSettingNames) {
                localSettingLookup.Add(s, s);
            }
        }

        #region Overrides of SettingsProvider

        private JsonObject settings;

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config) {
            // Registers under ApplicationName rather than under the name passed in.
            base.Initialize(ApplicationName, config);
        }

        public override string ApplicationName {
            // Uses the executing module's file name; the setter ignores any assigned value.
            get { return Assembly.GetExecutingAssembly().ManifestModule.Name; }
            set { }
        }

        bool loaded = false;
        private Dictionary<string, string> localSettingLookup;

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties) {
            // The flag is set before loading, so if LoadSettings throws, the load is not retried
            // and the empty object from the constructor stays in use.
            if (!loaded) {
                loaded = true;
                LoadSettings();
            }
            var c = new SettingsPropertyValueCollection();
            SettingsPropertyValue propertyValue;
            foreach (SettingsProperty p in properties) {
                propertyValue = new SettingsPropertyValue(p) { IsDirty = false };
                if (settings.ContainsKey(p.Name)) {
                    object val = settings[p.Name];
                    propertyValue.SerializedValue = val;
                    if (val is JsonObject) {
                        propertyValue.PropertyValue = DeserializeJsonObject((JsonObject)val, p.PropertyType);
                    } else {
                        // Plain JSON values are converted to the property type; for example, a
                        // stored long 3 becomes int 3 for an int setting.
                        propertyValue.PropertyValue = Convert.ChangeType(val, p.PropertyType);
                    }
                }
                else {
                    // Missing names fall back to the declared default. GetDefaultValue runs twice,
                    // once for the serialized form and once for the value.
                    propertyValue.SerializedValue = SerializeValue(GetDefaultValue(p), p.PropertyType);
                    propertyValue.PropertyValue = GetDefaultValue(p);
                }
                c.Add(propertyValue);
            }
            return c;
        }

        object SerializeValue(object value, Type type) {
            var val = JsonSerializer.SerializeObject(value, JsonFormat.Pretty);
            return val;
        }

        /// <summary>
        /// Size and Point defaults are read from "a,b" text, so "800,600" gives Size(800,600), and
        /// text without a comma leaves the empty string as the value. Other types go through
        /// Convert.ChangeType.
        /// </summary>
        object GetDefaultValue(SettingsProperty property) {
            object propValue = "";
            if (property.PropertyType == typeof(Size)) {
                if (TryParsePair((string)property.DefaultValue, out int w, out int h)) {
                    propValue = new Size(w, h);
                }
            } else if (property.PropertyType == typeof(Point)) {
                if (TryParsePair((string)property.DefaultValue, out int x, out int y)) {
                    propValue = new Point(x, y);
                }
            } else {
                propValue = Convert.ChangeType(property.DefaultValue, property.PropertyType);
            }

            return propValue;
        }

        object DeserializeJsonObject(JsonObject json, Type type) {
            if (type == typeof(Size)) {
                // JSON numbers arrive boxed as long, so they are unboxed as long before narrowing
                // to int. The keys Width, Height, X and Y must be present.
                return new Size((int)(long)json["Width"], (int)(long)json["Height"]);
            } else if (type == typeof(Point)) {
                return new Point((int)(long)json["X"], (int)(long)json["Y"]);
            } else {
                throw new NotImplementedException("Cannot deserialize objects of type " + type.FullName);
            }

        }

        /// <summary>
        /// Splits at the first comma. int.Parse accepts surrounding spaces, so "10, 20" gives 10
        /// and 20, while non-numeric parts throw FormatException.
        /// </summary>
        bool TryParsePair(string text, out int first, out int second) {
            first = second = 0;
            if (!text.Contains(",")) return false;
            var i = text.IndexOf(",");
            first = int.Parse(text.Substring(0, i));
            second = int.Parse(text.Substring(i + 1));
            return true;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection c) {
            foreach (SettingsPropertyValue p in c) {
                // Every passed value is stored whether or not it changed, and both files are
                // rewritten on each call.
                settings[p.Name] = p.PropertyValue;
            }
            SaveSettings();
        }

        void LoadSettings() {
            if (!File.Exists(GetLocalConfigPath())) {
                CreateEmptyConfigFile(GetLocalConfigPath());
            }
            if (!File.Exists(GetRoamingConfigPath())) {
                CreateEmptyConfigFile(GetRoamingConfigPath());
            }

            // Both files must hold a JSON object at the top level, since each result is cast to
            // JsonObject.
            var localConfig = (JsonObject)JsonSerializer.DeserializeObject(File.ReadAllText(GetLocalConfigPath()));
            var roamingConfig = (JsonObject)JsonSerializer.DeserializeObject(File.ReadAllText(GetRoamingConfigPath()));

            settings = localConfig;
            // Roaming entries are added only for keys the local file lacks, so on a duplicate key
            // the local value wins.
            foreach (var kvp in roamingConfig) {
                if (!settings.ContainsKey(kvp.Key)) {
                    settings.Add(kvp);
                }
            }
        }

        void CreateEmptyConfigFile(string path) {
            CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.SerializeObject(new JsonObject(), JsonFormat.Pretty));
        }

        void CreateDirectory(string path){
            logger.Debug("CreateDirectory(" + path + ")");
            var dirInfo = new DirectoryInfo(path);
            if (dirInfo.Exists) return;
            // Throws DirectoryNotFoundException when the drive root is missing instead of
            // recursing past it.
            if (!dirInfo.Root.Exists) throw new DirectoryNotFoundException("Drive not found: " + dirInfo.Root.Name);
            if (!dirInfo.Parent.Exists) {
                logger.Debug("Parent doesn't exist - creating");
                // Creates missing ancestors first, recursing upward until an existing directory is
                // found.
                CreateDirectory(dirInfo.Parent.FullName);
            }
            dirInfo.Create();
        }

        void SaveSettings(){
            var localJson = new JsonObject();
            object v;
            // Writes only local names that currently have a value; the local file is fully
            // overwritten.
            foreach (var key in LocalSettingNames) {
                if (settings.TryGetValue(key, out v)) {
                    localJson.Add(key, v);
                }
            }
            File.WriteAllText(GetLocalConfigPath(), JsonSerializer.SerializeObject(localJson, JsonFormat.Pretty));

            
            var roamingJson = new JsonObject();
            foreach (var key in settings.Keys){
                // Skips local names so that each setting is written to exactly one file.
                if (localSettingLookup.ContainsKey(key)) continue; // is this setting in the local config
                if (settings.TryGetValue(key, out v)) {
                    roamingJson.Add(key, v);
                }
            }
            File.WriteAllText(GetRoamingConfigPath(), JsonSerializer.SerializeObject(roamingJson, JsonFormat.Pretty));
        }


        string GetRoamingConfigPath() {
            return Path.Combine(EnterpriseDT.Net.ObroVo.MainApplication.AppDataRoot, "config-roaming.json");
        }
        string GetLocalConfigPath() {
            return Path.Combine(EnterpriseDT.Net.ObroVo.MainApplication.LocalAppDataRoot, "config-local.json");
        }

        #endregion
    }

}
