/*
 * Reads plain key=value settings files into cached lookup tables and uses them to carry values
 * over from an older settings file into newly bound entries. Bind first asks HasKey whether the
 * key is already in the current file and then binds it. Only when the key was absent does it copy
 * a differing legacy value, found by TryLegacy through Read. Both lookups share one cache in which
 * each file is parsed once and never reread. Every key is stored as its section and name joined by
 * a control character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace ValheimArmory
{
    public static class VgConfig
    {
        public const string ArmoryCfg = "com.melsatix.valheimarmory.cfg";

        /// <summary>
        /// File names match case-insensitively, while the inner tables compare keys exactly.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Files =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        internal static readonly List<string> MigratedKeys = new List<string>();
        internal static int Migrated;

        public static Dictionary<string, string> Read(string fileName)
        {
            Dictionary<string, string> kv;
            // A file is parsed only once; a missing or unreadable file is cached as an empty or
            // partial table and not tried again.
            if (Files.TryGetValue(fileName, out kv)) return kv;
            kv = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string path = Path.Combine(Paths.ConfigPath, fileName);
                if (File.Exists(path))
                {
                    string section = "";
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        // For example, the line PanelBorderPx = 24 under [HUD] is stored under
                        // HUD, the separator and PanelBorderPx with value 24; a line with no name
                        // before the equals sign is skipped.
                        kv[section + "\u0001" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception ex) { CorePlugin.Log?.LogWarning("[config] read " + fileName + ": " + ex.Message); }
            Files[fileName] = kv;
            return kv;
        }

        public static bool HasKey(ConfigFile cfg, string section, string key)
        {
            string path = cfg.ConfigFilePath;
            Dictionary<string, string> kv;
            // The prefix keeps these snapshots apart from Read's entries in the same cache.
            // Because the snapshot is taken on first use, keys that Bind writes afterwards are not
            // seen as existing.
            if (!Files.TryGetValue("\u0002" + path, out kv))
            {
                kv = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(path))
                    {
                        string section2 = "";
                        foreach (var raw in File.ReadAllLines(path))
                        {
                            string line = raw.Trim();
                            if (line.StartsWith("[") && line.EndsWith("]")) { section2 = line.Substring(1, line.Length - 2).Trim(); continue; }
                            int eq = line.IndexOf('=');
                            if (eq > 0 && !line.StartsWith("#"))
                                kv[section2 + "\u0001" + line.Substring(0, eq).Trim()] = "";
                        }
                    }
                }
                catch { }
                Files["\u0002" + path] = kv;
            }
            return kv.ContainsKey(section + "\u0001" + key);
        }

        public static bool TryLegacy<T>(string fileName, string section, string key, out T value)
        {
            value = default(T);
            string s;
            if (!Read(fileName).TryGetValue(section + "\u0001" + key, out s)) return false;
            // A value that TOML conversion cannot parse counts as absent.
            try { value = (T)TomlTypeConverter.ConvertToValue(s, typeof(T)); return true; }
            catch { return false; }
        }

        public static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T def, ConfigDescription desc, string legacyFile = ArmoryCfg)
        {
            bool exists = HasKey(cfg, section, key);
            var entry = cfg.Bind(section, key, def, desc);
            T old;
            // For example, with HUD.PanelBorderPx missing from the current file, a legacy 24 and a
            // default of 32, the entry becomes 24 and is counted; a legacy 32 equal to the default
            // is left alone and not counted.
            if (!exists && legacyFile != null && TryLegacy(legacyFile, section, key, out old)
                && !EqualityComparer<T>.Default.Equals(old, def))
            {
                entry.Value = old;
                Migrated++;
                MigratedKeys.Add(section + "." + key);
            }
            return entry;
        }

        public static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T def, string desc, string legacyFile = ArmoryCfg) =>
            Bind(cfg, section, key, def, new ConfigDescription(desc), legacyFile);
    }
}
