/*
 * Holds the mod's global preferences: WAD path, hotkeys, spawning and gameplay factors, and the
 * Easter-egg toggle. Current loads them lazily from a ConfigNode file and caches the instance.
 * Load turns unreadable or out-of-range values into defaults or bounds. Save first normalizes the
 * same ranges, merges the values into the existing file, writes a pending file and copies it over
 * the real one, and then makes the saved instance current. Revision increases with every save, so
 * other code can tell newer settings apart.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace KerbalDoom
{
    // Global configuration shared by single- and multiplayer. It intentionally
    // stores only file names and player preferences; the WAD itself is never
    // copied into or distributed by this mod.
    public sealed class DoomGlobalSettings
    {
        /// <summary>
        /// Set by both Load and Save; Current returns it once it exists.
        /// </summary>
        static DoomGlobalSettings current;
        public long Revision;
        public string WadPath = "";
        public string ToggleKey = "F8";
        public string MenuKey = "F7";
        public bool AmbientSpawns = true;
        public bool EasterEggs = true;
        public int AmbientLimit = 12;
        public float Sensitivity = 2f;
        public float Movement = 1f;
        public float WeaponSize = 1f, ShipDamage = 1f, SpawnInterval = 35f;
        public float LandingGrace = 30f;
        public string LoadError = "";
        public static DoomGlobalSettings Current { get { return current ?? Load(); } }
        public static string ConfigPath
        {
            // Resolved under the game's root folder, inside the mod's PluginData.
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalDoom/PluginData/settings.cfg"); }
        }

        public static DoomGlobalSettings Load()
        {
            var settings = new DoomGlobalSettings();
            try
            {
                var file = File.Exists(ConfigPath) ? ConfigNode.Load(ConfigPath) : null;
                // Values are read from a KERBAL_DOOM child node if there is one, otherwise from
                // the file's root.
                var node = file != null ? file.GetNode("KERBAL_DOOM") ?? file : null;
                if (node != null)
                {
                    settings.WadPath = node.GetValue("wadPath") ?? settings.WadPath;
                    settings.ToggleKey = ValidKey(node.GetValue("toggleKey"), "F8");
                    settings.MenuKey = ValidKey(node.GetValue("menuKey"), "F7");
                    settings.AmbientSpawns = ReadBool(node, "ambientSpawns", true);
                    settings.EasterEggs = ReadBool(node, "easterEggs", true);
                    // Each numeric value is passed a default and a range, for example 12 within
                    // 1..40 for the ambient limit.
                    settings.AmbientLimit = (int)SaveRules.Read(node.GetValue("ambientLimit"), 12, 1, 40);
                    settings.Sensitivity = SaveRules.Read(node.GetValue("sensitivity"), 2, .2f, 6);
                    settings.Movement = SaveRules.Read(node.GetValue("movement"), 1, .5f, 3);
                    settings.WeaponSize = SaveRules.Read(node.GetValue("weaponSize"), 1, .5f, 1.5f);
                    settings.ShipDamage = SaveRules.Read(node.GetValue("shipDamage"), 1, 0, 3);
                    settings.SpawnInterval = SaveRules.Read(node.GetValue("spawnInterval"), 35, 10, 120);
                    settings.LandingGrace = SaveRules.Read(node.GetValue("landingGrace"), 30, 5, 120);
                    long revision;
                    if (long.TryParse(node.GetValue("globalRevision"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out revision))
                        settings.Revision = Math.Max(0, Math.Min(DateTime.MaxValue.Ticks, revision));
                }
            }
            catch (Exception e)
            {
                // Fields read before the exception keep their values and the rest stay at
                // defaults; the instance still becomes current.
                settings.LoadError = e.Message;
                Debug.LogWarning("[KerbalDoom] Global settings load: " + e.Message);
            }
            current = settings;
            return settings;
        }

        public void Save()
        {
            Normalize();
            var file = File.Exists(ConfigPath) ? ConfigNode.Load(ConfigPath) : null;
            // If the file exists but cannot be parsed, it is not overwritten, so unrelated content
            // in it is not lost.
            if (file == null && File.Exists(ConfigPath))
                throw new InvalidDataException("Existing settings.cfg could not be read; it was left unchanged");
            if (file == null) file = new ConfigNode();
            // Reusing the existing node keeps any other keys in the file.
            var node = file.GetNode("KERBAL_DOOM");
            if (node == null) node = file.AddNode("KERBAL_DOOM");
            Set(node, "wadPath", WadPath);
            Set(node, "toggleKey", ToggleKey);
            Set(node, "menuKey", MenuKey);
            Set(node, "ambientSpawns", AmbientSpawns ? "true" : "false");
            Set(node, "ambientLimit", AmbientLimit.ToString(CultureInfo.InvariantCulture));
            Set(node, "sensitivity", SaveRules.Format(Sensitivity));
            Set(node, "movement", SaveRules.Format(Movement));
            Set(node, "weaponSize", SaveRules.Format(WeaponSize));
            Set(node, "shipDamage", SaveRules.Format(ShipDamage));
            Set(node, "spawnInterval", SaveRules.Format(SpawnInterval));
            Set(node, "landingGrace", SaveRules.Format(LandingGrace));
            Set(node, "easterEggs", EasterEggs ? "true" : "false");
            // The new revision is the larger of the old one and the current UTC ticks, plus 1. For
            // example, an old value of 5 becomes now + 1, and a value ahead of the clock still
            // increases by 1.
            Revision = Math.Max(Math.Min(Revision, DateTime.MaxValue.Ticks), DateTime.UtcNow.Ticks) + 1;
            Set(node, "globalRevision", Revision.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            var pending = ConfigPath + ".pending";
            // Writing to a side file first means a failed save leaves settings.cfg as it was.
            file.Save(pending);
            if (!File.Exists(pending)) throw new IOException("KSP did not write the settings file");
            File.Copy(pending, ConfigPath, true);
            File.Delete(pending);
            LoadError = "";
            // After saving, Current returns this instance, for example a Copy that a menu edited.
            current = this;
            Debug.Log("[KerbalDoom] Main-menu settings saved; revision=" + Revision);
        }

        /// <summary>
        /// Restores the gameplay options only; the WAD path, keys and revision are left alone.
        /// </summary>
        public void ResetOptions()
        {
            AmbientSpawns = true; EasterEggs = true; AmbientLimit = 12;
            Sensitivity = 2; Movement = 1; WeaponSize = 1;
            ShipDamage = 1; SpawnInterval = 35; LandingGrace = 30;
        }

        /// <summary>
        /// All fields are value types or strings, so editing the copy does not touch the original.
        /// </summary>
        public DoomGlobalSettings Copy() { return (DoomGlobalSettings)MemberwiseClone(); }
        void Normalize()
        {
            WadPath = (WadPath ?? "").Replace("\r", "").Replace("\n", "").Trim();
            ToggleKey = ValidKey(ToggleKey, "F8");
            MenuKey = ValidKey(MenuKey, "F7");
            // Two actions cannot share one key, so a clash resets both keys to their defaults.
            if (string.Equals(ToggleKey, MenuKey, StringComparison.OrdinalIgnoreCase)) { ToggleKey = "F8"; MenuKey = "F7"; }
            AmbientLimit = Math.Max(1, Math.Min(40, AmbientLimit));
            Sensitivity = Bound(Sensitivity, 2, .2f, 6);
            Movement = Bound(Movement, 1, .5f, 3);
            WeaponSize = Bound(WeaponSize, 1, .5f, 1.5f);
            ShipDamage = Bound(ShipDamage, 1, 0, 3);
            SpawnInterval = Bound(SpawnInterval, 35, 10, 120);
            LandingGrace = Bound(LandingGrace, 30, 5, 120);
        }
        static float Bound(float value, float fallback, float min, float max)
        {
            // NaN or infinity becomes the default; any other value is clamped to min..max.
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));
        }
        static string ValidKey(string value, string fallback)
        {
            try
            {
                // Parsing ignores case, so "f9" becomes "F9". An empty string throws and falls
                // back, and numeric strings parse too, so undefined values are rejected by
                // IsDefined.
                var key = (KeyCode)Enum.Parse(typeof(KeyCode), value ?? "", true);
                return key == KeyCode.None || !Enum.IsDefined(typeof(KeyCode), key) ? fallback : key.ToString();
            }
            catch { return fallback; }
        }
        static bool ReadBool(ConfigNode node, string key, bool fallback)
        {
            bool value;
            // bool.TryParse ignores case; anything else, including a missing key, gives the
            // fallback.
            return bool.TryParse(node.GetValue(key), out value) ? value : fallback;
        }
        static void Set(ConfigNode node, string key, string value)
        {
            // The true argument adds the key if it is missing.
            node.SetValue(key, value, true);
        }
    }
}
