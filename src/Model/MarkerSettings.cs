/*
 * Holds the plug-in's per-user marker options as public fields and moves them to and from a
 * line-based key=value text file under the roaming application-data folder. Load starts from the
 * field defaults, overlays whatever entries parse, and ends with Normalize. Save runs Normalize
 * and then rewrites the whole file. Because both paths pass through Normalize, the scale factor,
 * division counts and auto-spacing hold fixed values after every Load or Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AlreNex.FlowArrows.Model
{
    /// <summary>
    /// Per-user settings for the Flow Arrow plugin. Persisted as a simple key=value file under
    /// the user's roaming application data folder.
    /// </summary>
    public sealed class MarkerSettings
    {
        /// <summary>
        /// Builds the path from the roaming application-data folder plus two folder segments and a
        /// file name supplied by Labels; Save creates the folders, while Load only checks that the
        /// file exists.
        /// </summary>
        public static string GetSettingsPath()
            => Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Labels.A(), Labels.a()),
                Labels.B());

        public static MarkerSettings Load()
        {
            MarkerSettings s = new MarkerSettings();
            try
            {
                if (!File.Exists(GetSettingsPath()))
                    return s;

                // Keys compare case-insensitively and a repeated key keeps its last value.
                // Splitting at the first '=' lets values contain '=', so 'key = a=b' stores 'a=b'.
                // Lines with no '=', or with '=' at position 0, are skipped.
                Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(GetSettingsPath()))
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                        kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }

                s.Spacing = ReadDouble(kv, Labels.b(), s.Spacing);
                if (kv.TryGetValue(Labels.C(), out string? layerName) && !string.IsNullOrWhiteSpace(layerName))
                    s.LayerName = layerName.Trim();
                ReadColor(kv, Labels.c(), ref s.BandRed, ref s.BandGreen, ref s.BandBlue);
                ReadColor(kv, Labels.D(), ref s.ArrowRed, ref s.ArrowGreen, ref s.ArrowBlue);
                s.ShowLabels = ReadBool(kv, Labels.d(), s.ShowLabels);
                s.UseInsulation = ReadBool(kv, Labels.E(), s.UseInsulation);
            }
            catch { /* fall back to defaults */ }
            // Also runs after a read failure, so callers get a clamped spacing and a non-blank
            // layer name even from a partly read or unreadable file.
            s.Normalize();
            return s;
        }

        public void Save()
        {
            Normalize();
            // Unlike Load, this catches no exception, so a failing directory or file write reaches
            // the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(GetSettingsPath())!);
            CultureInfo ci = CultureInfo.InvariantCulture;
            File.WriteAllLines(GetSettingsPath(), new[]
            {
                Labels.e() + Spacing.ToString(ci),
                Labels.F() + LayerName,
                Labels.f() + BandRed.ToString() + Labels.G() + BandGreen.ToString() + Labels.G() + BandBlue.ToString(),
                Labels.g() + ArrowRed.ToString() + Labels.G() + ArrowGreen.ToString() + Labels.G() + ArrowBlue.ToString(),
                Labels.H() + (ShowLabels ? Labels.I() : Labels.h()),
                Labels.i() + (UseInsulation ? Labels.I() : Labels.h())
            });
        }

        /// <summary>
        /// A negative spacing becomes 0, so -2 gives 0. The four fields reset below are never read
        /// from or written to the file, so a value set on them lasts only until the next Load, Save
        /// or Normalize.
        /// </summary>
        public void Normalize()
        {
            if (Spacing < 0) Spacing = 0;
            ScaleFactor = 1.0;
            BandDivisions = 3;
            ArrowDivisions = 3;
            AutoSpacing = true;
            if (string.IsNullOrWhiteSpace(LayerName))
                LayerName = Labels.J();
        }

        private static double ReadDouble(Dictionary<string, string> kv, string key, double defaultValue)
        {
            // Parses with the invariant culture and NumberStyles.Float, so '2.5' and '1e3' parse,
            // while '2,5' fails and the default is kept.
            return kv.TryGetValue(key, out string? v)
                && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    ? d : defaultValue;
        }

        /// <summary>
        /// A present key is true unless its value matches one of two fixed strings, the first
        /// compared exactly and the second ignoring case; an absent key keeps the default.
        /// </summary>
        private static bool ReadBool(Dictionary<string, string> kv, string key, bool defaultValue)
        {
            return !kv.TryGetValue(key, out string? v)
                ? defaultValue : v != Labels.h() && !v.Equals(Labels.j(), StringComparison.OrdinalIgnoreCase);
        }

        private static void ReadColor(Dictionary<string, string> kv, string key, ref byte r, ref byte g, ref byte b)
        {
            if (!kv.TryGetValue(key, out string? v))
                return;
            // All three channels must parse as 0–255 before any is written, so '255,300,0' or
            // '255,115' leaves the colour unchanged.
            string[] parts = v.Split(',');
            if (parts.Length != 3)
                return;
            if (byte.TryParse(parts[0].Trim(), out byte rr) && byte.TryParse(parts[1].Trim(), out byte gg)
                && byte.TryParse(parts[2].Trim(), out byte bb))
            {
                r = rr; g = gg; b = bb;
            }
        }

        public double Spacing;
        public double ScaleFactor = 1.0;
        public int BandDivisions = 3;
        public int ArrowDivisions = 3;
        public bool AutoSpacing = true;

        public string LayerName = Labels.J();

        public byte BandRed = 255, BandGreen = 115;
        public byte BandBlue = 0;
        public byte ArrowRed = 255, ArrowGreen = 255;
        public byte ArrowBlue = 255;
        public bool ShowLabels = true;
        public bool UseInsulation = true;
    }
}
