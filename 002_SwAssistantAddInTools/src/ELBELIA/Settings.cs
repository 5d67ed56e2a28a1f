/*
 * Keeps the user's height-map options, remembered part categories and last-used paths across
 * sessions in a JSON file. Load starts from defaults and overlays whatever keys the file holds,
 * and Save writes every saved field back under the same snake_case keys, so the two must agree on
 * key names and value types. The file sits under the folder named by SWASSISTANT_SETTINGS_DIR, or
 * under the roaming application-data folder when that variable is unset or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ELBELIA
{
    // ------------------------------------------------------------------ settings
    public class Settings
    {
        public double Margin = 0.4;        // mm - clearance added around PCB top and bottom
        public double ThermalMin = -0.20;  // mm - thermal-pad band, negative = below board top
        public double ThermalMax = 0.20;   // mm
        public double ThermalRound = 0.05; // mm - delta-Z to snap to, to keep the contour count low
        public double Grid = 0.5;          // mm
        public double Range = 60;          // mm
        public int MinRegionCells = 4;     // pad "too small" limit, default 2x2 cells at 0.5 grid
        public string Steps = "0 0.5 1 1.5 2 2.5 3 3.5 4 4.5 5 5.5 6 6.5 7 7.5 8 8.5 9 9.5 10 10.5 11 11.5 12 12.5 13 13.5 14 14.5 15 15.5 16 16.5 17 17.5 18 18.5 19 19.5 20 21 22 23 24 25 26 27 28 29 30 32 34 36 38 40";
        public string ThermalWords = "TIM;thermal;gap pad;gap filler";
        public string ScrewWords = "SCR0;screw;washer;M2 x;M2.5 x;M3 x;M4 x;M5 x;M6 x";
        public string LastIdf = "";
        public string LastOut = "";
        public bool IncludeHidden;
        /// <summary>
        /// Category names keyed by bare file name, compared case-insensitively, so parts sharing a
        /// file name in different folders share one entry.
        /// </summary>
        public Dictionary<string, string> CatByFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public double[] StepList()
        {
            // Accepts space, semicolon or comma separators and sorts ascending, so "2,0.5 1"
            // yields [0.5, 1, 2]; a token that is not a number makes double.Parse throw, and an
            // empty string gives an empty array.
            return Steps.Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => double.Parse(s, Maths.CI)).OrderBy(x => x).ToArray();
        }

        static string PathFile
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                return Path.Combine(dir, "HeightMap", "settings.json");
            }
        }

        public static Settings Load()
        {
            var s = new Settings();
            // Any exception from here on is swallowed: fields read before the failure keep their
            // file values and later ones keep their defaults, so a partly bad file yields a mixed
            // result.
            try
            {
                if (!File.Exists(PathFile)) { return s; }
                var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(PathFile));
                Func<string, double, double> rd = (k, def) => d.ContainsKey(k) ? Convert.ToDouble(d[k], Maths.CI) : def;
                s.Margin = rd("margin", s.Margin);
                s.ThermalMin = rd("thermal_min", s.ThermalMin);
                s.ThermalMax = rd("thermal_max", s.ThermalMax);
                s.ThermalRound = rd("thermal_round", s.ThermalRound);
                s.Grid = rd("grid", s.Grid);
                s.Range = rd("range", s.Range);
                if (d.ContainsKey("steps")) { s.Steps = (string)d["steps"]; }
                if (d.ContainsKey("thermal_words")) { s.ThermalWords = (string)d["thermal_words"]; }
                if (d.ContainsKey("screw_words")) { s.ScrewWords = (string)d["screw_words"]; }
                if (d.ContainsKey("last_idf")) { s.LastIdf = (string)d["last_idf"]; }
                if (d.ContainsKey("last_out")) { s.LastOut = (string)d["last_out"]; }
                if (d.ContainsKey("include_hidden")) { s.IncludeHidden = (bool)d["include_hidden"]; }
                if (d.ContainsKey("categories"))
                {
                    // Entries are written over the current map, so file keys that differ only by
                    // letter case collapse into one, with the last one read winning.
                    foreach (var kv in (Dictionary<string, object>)d["categories"]) { s.CatByFile[kv.Key] = (string)kv.Value; }
                }
            }
            catch
            {
                // fall back to defaults
            }
            return s;
        }

        public void Save()
        {
            var d = new Dictionary<string, object>
            {
                { "margin", Margin }, { "thermal_min", ThermalMin }, { "thermal_max", ThermalMax }, { "thermal_round", ThermalRound },
                { "grid", Grid }, { "range", Range }, { "steps", Steps },
                { "thermal_words", ThermalWords }, { "screw_words", ScrewWords },
                { "last_idf", LastIdf }, { "last_out", LastOut }, { "include_hidden", IncludeHidden },
                { "categories", CatByFile }
            };
            // Unlike Load, Save does not catch, so an unwritable folder or file raises to the
            // caller; the JSON is written as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile));
            File.WriteAllText(PathFile, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
        }
    }
}
