/*
 * Reads an IDF board file and its library file into line lists and finds their dot-delimited
 * sections. It parses the header, the board outline, the placements and the library packages, then
 * records each problem found as an Issue with a count, examples and the rule that would fix it.
 * Load runs Parse and then Check, so a loaded board always carries its issue list. Fix edits the
 * line lists in place by line index and collects the lines to drop in sets, removing them only at
 * the end so every stored index stays valid until then. Save writes the lists back after keeping a
 * one-time .orig copy, and Questions and Summary turn the parsed state into dictionaries for a
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

// IDF 3.0 board helpers: load the board (.emn) and the library (.emp), check them (the problems are
// listed in plain language), and fix by rule what needs no decision - a micro-segment or open outline
// loop, a package with height 0, a duplicate library entry, a duplicate or blank designator, an unknown
// side, characters a file name cannot hold - without changing holes, positions or the other names.
// The thickness is written only as the caller confirms it.
namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// One instance holds both files' lines and every value parsed from them; parsed members point
    /// into Board and Library by line index as read, Fix updates only some of them (thickness,
    /// designators, heights), and after its final rebuild the stored indices no longer match the
    /// lists.
    /// </summary>
    internal sealed class IdfBoard
    {
        // the standard circuit board thicknesses, mm
        public static readonly double[] StandardThickness = { 0.4, 0.6, 0.8, 1.0, 1.2, 1.6, 2.0, 2.4, 3.2 };

        // the commonest finished thickness, mm
        public const double DefaultThickness = 1.6;

        // edges shorter than this (mm) are treated as export spikes
        public const double MicroMm = 0.01;

        // what a Windows file name cannot keep - replaced by _ in both files so the part files can be written
        public static readonly char[] BadNameChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        public string BoardPath;          // .emn - header, outline, holes, keepouts, placement
        public string LibraryPath;        // .emp - electrical and mechanical outlines
        /// <summary>
        /// Sum over all .DRILLED_HOLES sections of the lines between the section's opening and
        /// closing lines, counted as one hole per line.
        /// </summary>
        public int Holes;
        /// <summary>
        /// Number of sections whose name ends in _KEEPOUT, whatever their content.
        /// </summary>
        public int Keepouts;
        /// <summary>
        /// The board file split into lines without line breaks; every index in Sections,
        /// Placements, OutlineLines and ThicknessLine refers to this list as it was read.
        /// </summary>
        public List<string> Board = new List<string>();
        public List<string> Library = new List<string>();
        public List<Section> Sections = new List<Section>();
        public List<Section> LibSections = new List<Section>();
        public List<Placement> Placements = new List<Placement>();
        /// <summary>
        /// Only the first library definition of a key is stored here, while LibList keeps every
        /// definition in file order, duplicates included.
        /// </summary>
        public Dictionary<string, LibEntry> Lib = new Dictionary<string, LibEntry>(StringComparer.Ordinal); // package + ECAD part number
        public List<LibEntry> LibList = new List<LibEntry>();

        // parsed values
        public string Units = "MM";       // header record 3: MM or THOU
        public string Source = "";
        public string Version = "";
        /// <summary>
        /// Board index of the thickness record, the line right after the outline section's opening
        /// line; -1 when there is no outline section with content.
        /// </summary>
        public int ThicknessLine = -1;
        /// <summary>
        /// Stays NaN unless the thickness record starts with a number; held in the file's unit, mm
        /// or thou.
        /// </summary>
        public double Thickness = double.NaN;
        public List<double[]> Outline = new List<double[]>();       // per point: [loop, x, y, angle]
        /// <summary>
        /// OutlineLines[k] is the Board line of Outline[k]; both lists grow together, so a point
        /// index maps straight to its line.
        /// </summary>
        public List<int> OutlineLines = new List<int>();

        public List<Issue> Issues = new List<Issue>();

        /// <summary>
        /// Start is the index of the section's opening line and End that of its .END_ line, or the
        /// list length when the section is never closed.
        /// </summary>
        internal sealed class Section { public string Name, Owner; public int Start, End; }
        internal sealed class Placement
        {
            public string Package, PartNumber, RefDes, Side, Status;
            /// <summary>
            /// Line is the first of the two placement records; the second, with position, side and
            /// status, is at Line + 1.
            /// </summary>
            public double X, Y, Offset, Rotation; public int Line;
        }
        internal sealed class LibEntry
        {
            public string Kind, Package, PartNumber, Units; public double Height;
            /// <summary>
            /// HeaderLine is always Start + 1, and PointLines[k] is the Library line of Points[k].
            /// </summary>
            public int Start, End, HeaderLine;
            public List<double[]> Points = new List<double[]>();   // [loop, x, y, angle]
            public List<int> PointLines = new List<int>();
        }
        internal sealed class Issue
        {
            /// <summary>
            /// Count stays 0 unless set after Add; Fix holds the plain-language rule the Fix method
            /// applies, empty when none exists.
            /// </summary>
            public string Code, Severity, Message; public int Count = 0;
            public List<string> Examples = new List<string>(); public string Fix = "";
        }

        // ---- loading --------------------------------------------------------

        // the library is looked for beside the board unless the caller gives it:
        // the same name first, else the only .emp in the folder.
        public static IdfBoard Load(string boardPath, string libraryPath = null)
        {
            // The full path is kept so the library lookup and Save work from a fixed folder.
            var d = new IdfBoard { BoardPath = Path.GetFullPath(boardPath) };
            // A library path given by the caller is taken even if the file is absent; Library then
            // stays empty and Check reports library_missing.
            d.LibraryPath = libraryPath ?? FindLibrary(d.BoardPath);
            d.Board = d.ReadLines(d.BoardPath);
            if (d.LibraryPath != null && File.Exists(d.LibraryPath)) d.Library = d.ReadLines(d.LibraryPath);
            // Parse must come first: Check reads only the parsed members.
            d.Parse(); d.Check(); return d;
        }

        public static string FindLibrary(string boardPath)
        {
            var dir = Path.GetDirectoryName(boardPath) ?? ".";
            // The board's own name with .emp is tried first.
            var same = Path.ChangeExtension(boardPath, ".emp");
            if (File.Exists(same)) return same;
            var all = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.emp") : new string[0];
            // This match ignores letter case, so it can find a library whose name differs from the
            // board's only in case.
            var pick = all.FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), Path.GetFileNameWithoutExtension(boardPath), StringComparison.OrdinalIgnoreCase));
            // With several .emp files and none matching by name, no library is chosen and null is
            // returned.
            return pick ?? (all.Length == 1 ? all[0] : null);
        }

        readonly Encoding _enc = Encoding.GetEncoding(28591);   // Latin-1: every byte survives a round trip

        List<string> ReadLines(string path)
        {
            // Turns CRLF and lone CR into LF and drops all trailing line breaks, so the list holds
            // only real lines; Save writes CRLF back.
            return File.ReadAllText(path, _enc).Replace("\r\n", "\n").Replace('\r', '\n')
                       .TrimEnd('\n').Split('\n').ToList();
        }

        static double D(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
        static bool TryD(string s, out double v) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
        /// <summary>
        /// Seven fixed decimals in invariant culture: 1.6 becomes "1.6000000", 62.992126 becomes
        /// "62.9921260".
        /// </summary>
        public static string F(double v) { return v.ToString("0.0000000", CultureInfo.InvariantCulture); }

        // an IDF record is whitespace separated, except that a quoted name may hold spaces
        public static List<string> Fields(string line)
        {
            // Example: "SOIC 8" "PN-1" U1 gives SOIC 8, PN-1 and U1; quotes are dropped, an
            // unclosed quote runs to the end of the line, and "" yields an empty field.
            var f = new List<string>(); int i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) break;
                if (line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    f.Add(line.Substring(i + 1, end - i - 1)); i = end + 1;
                }
                else
                {
                    int j = i; while (j < line.Length && !char.IsWhiteSpace(line[j])) j++;
                    f.Add(line.Substring(i, j - i)); i = j;
                }
            }
            return f;
        }

        static List<Section> Split(List<string> lines)
        {
            var s = new List<Section>(); Section cur = null;
            // A line whose first non-space character is a dot opens a section, .END_... closes the
            // open one, and lines outside any section are ignored; names are uppercased and Owner
            // is the rest of the opening line.
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].TrimStart();
                if (!line.StartsWith(".")) continue;
                if (line.StartsWith(".END_", StringComparison.OrdinalIgnoreCase))
                {
                    // An .END_ line with no open section is passed over.
                    if (cur != null) { cur.End = i; s.Add(cur); cur = null; }
                }
                else
                {
                    int sp = line.IndexOf(' ');
                    cur = new Section { Name = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant(),
                                        Owner = sp < 0 ? "" : line.Substring(sp + 1).Trim(), Start = i, End = lines.Count };
                }
            }
            // A last section with no .END_ is still kept, with End equal to the line count.
            if (cur != null) s.Add(cur);
            return s;
        }

        void Parse()
        {
            Sections = Split(Board);
            var hdr = Sections.FirstOrDefault(s => s.Name == ".HEADER");
            // Three lines from Start to End means records 2 and 3 exist: record 2 gives the
            // version in its second field and the source in its third, record 3 gives the units in
            // its second.
            if (hdr != null && hdr.End - hdr.Start >= 3)
            {
                var r2 = Fields(Board[hdr.Start + 1]); Version = r2.Count > 1 ? r2[1] : ""; Source = r2.Count > 2 ? r2[2] : "";
                var r3 = Fields(Board[hdr.Start + 2]); if (r3.Count > 1) Units = r3[1].ToUpperInvariant();
            }
            // Only the first board or panel outline section is read.
            var brd = Sections.FirstOrDefault(s => s.Name == ".BOARD_OUTLINE" || s.Name == ".PANEL_OUTLINE");
            if (brd != null && brd.End > brd.Start + 1)
            {
                // The first record after the section line is the thickness; the outline points
                // follow it.
                ThicknessLine = brd.Start + 1;
                var tf = Fields(Board[ThicknessLine]); double th;
                if (tf.Count > 0 && TryD(tf[0], out th)) Thickness = th;
                for (int i = brd.Start + 2; i < brd.End; i++)
                {
                    var f = Fields(Board[i]); double x, y, dg, b;
                    // A line with fewer than four numeric fields is skipped, so OutlineLines may
                    // jump over indices.
                    if (f.Count >= 4 && TryD(f[0], out x) && TryD(f[1], out y) && TryD(f[2], out dg) && TryD(f[3], out b))
                    { Outline.Add(new[] { x, y, dg, b }); OutlineLines.Add(i); }
                }
            }
            // Math.Max keeps an empty or malformed section from subtracting; a section with End =
            // Start + 1 adds 0.
            foreach (var h in Sections.Where(s => s.Name == ".DRILLED_HOLES")) Holes += Math.Max(0, h.End - h.Start - 1);
            Keepouts = Sections.Count(s => s.Name.EndsWith("_KEEPOUT"));
            // Placements come as record pairs, so the loop steps by two; a pair with too few
            // fields is skipped but still consumes both lines, a trailing odd line is ignored, and
            // unreadable numbers become 0.
            foreach (var p in Sections.Where(s => s.Name == ".PLACEMENT"))
                for (int i = p.Start + 1; i + 1 < p.End; i += 2)
                {
                    var a = Fields(Board[i]); var b = Fields(Board[i + 1]);
                    if (a.Count >= 3 && b.Count >= 6)
                        Placements.Add(new Placement { Package = a[0], PartNumber = a[1], RefDes = a[2], Line = i,
                            X = TryD(b[0], out var x) ? x : 0, Y = TryD(b[1], out var y) ? y : 0,
                            Offset = TryD(b[2], out var o) ? o : 0, Rotation = TryD(b[3], out var r) ? r : 0,
                            Side = b[4].ToUpperInvariant(), Status = b[5].ToUpperInvariant() });
                }

            LibSections = Split(Library);
            // The first record of each package section needs four fields: package, part number,
            // unit and height; a non-numeric height becomes 0, which Check then reports as
            // height_zero.
            foreach (var s in LibSections.Where(s => s.Name == ".ELECTRICAL" || s.Name == ".MECHANICAL"))
            {
                if (s.End <= s.Start + 1) continue;
                var f = Fields(Library[s.Start + 1]);
                if (f.Count < 4) continue;
                var e = new LibEntry { Kind = s.Name, Package = f[0], PartNumber = f[1], Units = f[2].ToUpperInvariant(),
                    Start = s.Start, End = s.End, HeaderLine = s.Start + 1 };
                e.Height = TryD(f[3], out var h) ? h : 0;
                for (int i = s.Start + 2; i < s.End; i++)
                {
                    var g = Fields(Library[i]);
                    if (g.Count >= 4 && TryD(g[0], out var gx) && TryD(g[1], out var gy) && TryD(g[2], out var gb) && TryD(g[3], out var gn))
                    { e.Points.Add(new[] { gx, gy, gb, gn }); e.PointLines.Add(i); }
                }
                LibList.Add(e);
                var key = Key(e.Package, e.PartNumber);
                if (!Lib.ContainsKey(key)) Lib[key] = e;        // the first definition wins
            }
        }

        /// <summary>
        /// The \x01 separator keeps "AB"+"C" and "A"+"BC" as different keys.
        /// </summary>
        public static string Key(string package, string partNumber) { return package + "\x01" + partNumber; }

        // ---- facts ----------------------------------------------------------

        public double[] Box()
        {
            // Uses loop 0 only and returns minX, minY, maxX, maxY in the file's unit, or null when
            // loop 0 has no points.
            var pts = Outline.Where(p => p[0] == 0).ToList();
            if (pts.Count == 0) return null;
            return new[] { pts.Min(p => p[1]), pts.Min(p => p[2]), pts.Max(p => p[1]), pts.Max(p => p[2]) };
        }

        public static double Nearest(double t)
        {
            // Example: 1.5 is 0.1 from 1.6 and 0.3 from 1.2, so 1.6; at equal distance the earlier
            // array entry wins, since OrderBy keeps the original order for ties.
            return StandardThickness.OrderBy(s => Math.Abs(s - t)).First();
        }
        public static bool IsStandard(double t)
        {
            // The tolerance is 0.005 mm: 1.6 and 1.604 pass, while 1.5748 (62 thou) does not.
            return StandardThickness.Any(s => Math.Abs(s - t) < 0.005);
        }

        // ---- checking -------------------------------------------------------

        Issue Add(string code, string severity, string message, string fix = "")
        {
            // The issue is returned so the caller can set Count and Examples on it.
            var i = new Issue { Code = code, Severity = severity, Message = message, Fix = fix };
            Issues.Add(i); return i;
        }

        void Check()
        {
            // Clearing lets Check run again without stacking up old issues.
            Issues.Clear();
            if (Library.Count == 0)
                Add("library_missing", "error", "No library file (.emp) beside the board file: the components have no outline or height.",
                    "give the .emp (library) path");
            // Any version starting with 3 is accepted, and an empty version is not reported.
            if (!string.IsNullOrEmpty(Version) && !Version.StartsWith("3"))
                Add("idf_version", "warning", "IDF version " + Version + ": CircuitWorks reads IDF 2.0, 3.0 and 4.0; this check knows 3.0.");
            if (Units != "MM" && Units != "THOU")
                Add("units", "error", "Unknown board units '" + Units + "' (IDF 3.0: MM or THOU).");
            // Distinct units of every library definition; for example, a MM board with MM and THOU
            // packages gives the info issue.
            var libUnits = LibList.Select(e => e.Units).Distinct().ToList();
            if (libUnits.Any(u => u != Units))
                Add("units_mixed", "info", "The board is in " + Units + ", the library has " + string.Join(", ", libUnits)
                    + " - each record carries its unit, CircuitWorks converts.");

            // ---- board ----
            if (double.IsNaN(Thickness) || Thickness <= 0)
                Add("thickness_missing", "error", "The board outline has no valid thickness.", "the confirmed thickness is written");
            else
            {
                // Example: 62 thou * 0.0254 = 1.5748 mm, which is not standard and so gives the
                // warning.
                var mm = Units == "THOU" ? Thickness * 0.0254 : Thickness;
                if (!IsStandard(mm))
                    Add("thickness_nonstandard", "warning",
                        string.Format("The file says the board is {0:0.####} mm thick - not a standard board thickness (standard: {1:0.0} mm). ECAD tools often "
                            + "write the stack-up sum (copper + prepreg + mask) here instead of the finished thickness.", mm, DefaultThickness),
                        "the confirmed thickness is written");
            }
            // Checked per loop label, the first field of each point.
            foreach (var g in Outline.GroupBy(p => p[0]))
            {
                var pts = g.ToList();
                // A two-point loop passes only when its second point's angle is ±360, a full
                // circle.
                if (pts.Count < 3 && !(pts.Count == 2 && Math.Abs(Math.Abs(pts[1][3]) - 360) < 1e-6))
                    Add("outline_degenerate", "error", string.Format("Board outline loop {0} has only {1} point(s).", g.Key, pts.Count), "");
                else if (Math.Abs(Math.Abs(pts.Last()[3]) - 360) >= 1e-6 && Dist(pts[0], pts.Last()) > 1e-7)
                    Add("outline_open", "error",
                        string.Format("Board outline loop {0} is not closed (gap {1:0.####} {2}).", g.Key, Dist(pts[0], pts.Last()), Units.ToLowerInvariant()),
                        "the loop's last point is set to its first").Count = 1;
                // Counts consecutive points within 1e-7 of each other whose second point starts a
                // straight edge (angle 0).
                int eq = pts.Zip(pts.Skip(1), (a, b) => Dist(a, b) < 1e-7 && Math.Abs(b[3]) < 1e-9).Count(z => z);
                if (eq > 0)
                    Add("outline_zero_segment", "warning", string.Format("Board outline loop {0} has {1} zero-length segment(s) (a sketch with them may not extrude).", g.Key, eq),
                        "the repeated points are removed").Count = eq;
            }
            double micro = Units == "THOU" ? 0.3937007874015748 : MicroMm;          // 0.01 mm in the file's unit
            // MicroPoints returns indices into Outline; points lying on the point just before them
            // in Outline are left out of this count.
            var spikes = MicroPoints(Outline, micro).Where(k => Dist(Outline[k], Outline[Math.Max(0, k - 1)]) >= 1e-7).ToList();
            if (spikes.Count > 0)
            {
                var mi = Add("outline_micro_segment", "error",
                    string.Format("The board outline has {0} edge(s) shorter than {1} mm (an ECAD export spike) - SOLIDWORKS cannot extrude the board with them.", spikes.Count, MicroMm),
                    "those points are removed");
                mi.Count = spikes.Count;
                // At most six located examples are listed.
                mi.Examples = spikes.Take(6).Select(k => string.Format("loop {0} at {1:0.####}, {2:0.####}", Outline[k][0], Outline[k][1], Outline[k][2])).ToList();
            }

            // ---- placement ----
            var unknown = Placements.Where(p => !Lib.ContainsKey(Key(p.Package, p.PartNumber))).ToList();
            if (unknown.Count > 0)
                Add("library_entry_missing", "error",
                    string.Format("{0} placed component(s) have no library entry (package + part number) in the .emp - CircuitWorks builds nothing for them.", unknown.Count),
                    "their placements are removed (listed)").Count = unknown.Count;
            // Issues.Last() is evaluated only per listed element, and there are elements only when
            // the issue above was just added; the same pattern follows below.
            unknown.Take(12).ToList().ForEach(p => Issues.Last().Examples.Add(p.RefDes + " (" + p.Package + " / " + p.PartNumber + ")"));

            // Designators are grouped ignoring case, so R1 and r1 collide.
            var dups = Placements.GroupBy(p => p.RefDes, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
            if (dups.Count > 0)
            {
                var di = Add("refdes_duplicate", "warning",
                    string.Format("{0} placements share {1} reference designator(s) - components are matched by designator, so duplicates collide in the assembly.",
                                  dups.Sum(g => g.Count()), dups.Count),
                    "numbered: NAME_1, NAME_2 ...");
                // Counts every placement in the groups: three R1 and two C5 give Count 5 across 2
                // designators.
                di.Count = dups.Sum(g => g.Count());
                di.Examples = dups.Take(8).Select(g => string.Format("{0} x{1}", g.Key, g.Count())).ToList();
            }
            int blank = Placements.Count(p => string.IsNullOrWhiteSpace(p.RefDes));
            if (blank > 0) Add("refdes_blank", "warning", string.Format("{0} placement(s) without a reference designator.", blank), "named NOREFDES_n").Count = blank;

            var box = Box();
            if (box != null)
            {
                int margin = Units == "THOU" ? 40 : 1;          // 1 mm / 40 thou beyond the outline's box
                // Only the placement origin is compared with the loop-0 box widened by the margin,
                // not the package's extent.
                var off = Placements.Where(p => p.X < box[0] - margin || p.X > box[2] + margin || p.Y < box[1] - margin || p.Y > box[3] + margin).ToList();
                if (off.Count > 0)
                {
                    var oi = Add("placed_off_board", "warning", string.Format("{0} component(s) placed outside the board outline.", off.Count), "");
                    oi.Count = off.Count;
                    oi.Examples = off.Take(10).Select(p => p.RefDes).ToList();
                }
            }
            // Side was uppercased when parsed; the message names only the first unknown value.
            var sides = Placements.Where(p => p.Side != "TOP" && p.Side != "BOTTOM").ToList();
            if (sides.Count > 0)
            {
                var si = Add("side_unknown", "error", string.Format("{0} placement(s) on side '{1}' (TOP or BOTTOM).", sides.Count, sides[0].Side), "set to TOP");
                si.Count = sides.Count;
                si.Examples = sides.Take(8).Select(p => p.RefDes).ToList();
            }
            int unplaced = Placements.Count(p => p.Status == "UNPLACED");
            if (unplaced > 0) Add("unplaced", "info", string.Format("{0} component(s) are UNPLACED in the ECAD design - CircuitWorks skips them.", unplaced), "").Count = unplaced;

            // ---- library ----
            var usedKeys = new HashSet<string>(Placements.Select(p => Key(p.Package, p.PartNumber)));
            // Only packages that are actually placed are checked; a height that could not be read
            // counts as 0.
            var zero = LibList.Where(e => e.Height <= 0 && usedKeys.Contains(Key(e.Package, e.PartNumber))).ToList();
            if (zero.Count > 0)
                Add("height_zero", "warning", string.Format("{0} package(s) have height 0 - no solid can be extruded from them.", zero.Count),
                    "height set to 0.1 mm (listed)").Count = zero.Count;
            zero.Take(10).ToList().ForEach(e => Issues.Last().Examples.Add(e.Package + "/" + e.PartNumber));

            // An entry counts once however many of its loops are open.
            var open = LibList.Where(e => usedKeys.Contains(Key(e.Package, e.PartNumber)) && OpenLoops(e.Points).Count > 0).ToList();
            if (open.Count > 0)
                Add("package_outline_open", "warning",
                    string.Format("{0} package outline(s) are not closed - CircuitWorks cannot extrude an open outline.", open.Count),
                    "each loop's last point is set to its first").Count = open.Count;
            open.Take(10).ToList().ForEach(e => Issues.Last().Examples.Add(e.Package + "/" + e.PartNumber));

            // Fewer than two outline points counts as no outline.
            var thin = LibList.Where(e => usedKeys.Contains(Key(e.Package, e.PartNumber)) && e.Points.Count < 2).ToList();
            if (thin.Count > 0)
                Add("package_outline_empty", "error", string.Format("{0} package(s) have no outline.", thin.Count), "").Count = thin.Count;
            thin.Take(10).ToList().ForEach(e => Issues.Last().Examples.Add(e.Package));

            // All definitions are grouped, placed or not.
            var dupLib = LibList.GroupBy(e => Key(e.Package, e.PartNumber)).Where(g => g.Count() > 1).ToList();
            if (dupLib.Count > 0)
                Add("library_duplicate", "warning",
                    string.Format("{0} package(s) are defined more than once in the library (the first is used).", dupLib.Count),
                    "the later copies are removed").Count = dupLib.Count;
            dupLib.Take(8).ToList().ForEach(g => Issues.Last().Examples.Add(g.First().Package));

            // The package and part number are tested together, as one string.
            var badNames = LibList.Where(e => (e.Package + e.PartNumber).IndexOfAny(BadNameChars) >= 0).ToList();
            if (badNames.Count > 0)
                Add("name_characters", "warning",
                    string.Format("{0} package / part-number name(s) contain characters a file name cannot have ({1}) - the part file is named after them.", badNames.Count, string.Join(" ", BadNameChars)),
                    "replaced by _ in both files").Count = badNames.Count;
            badNames.Take(8).ToList().ForEach(e => Issues.Last().Examples.Add(e.Package + "/" + e.PartNumber));

            // Counted per definition, so an unused duplicate counts twice.
            int extra = LibList.Count(e => !usedKeys.Contains(Key(e.Package, e.PartNumber)));
            if (extra > 0) Add("library_unused", "info", string.Format("{0} library package(s) are not placed on this board (ignored).", extra), "").Count = extra;

            // keep-out heights: a zero-height placement keepout becomes a solid of zero thickness if modelled as a feature
            var tallKeep = Sections.Where(s => s.Name == ".PLACE_KEEPOUT" && s.End > s.Start + 1
                    && Fields(Board[s.Start + 1]).Count > 0 && TryD(Fields(Board[s.Start + 1])[0], out var h) && h <= 0).Count();
            if (tallKeep > 0)
                Add("keepout_zero_height", "info", string.Format("{0} placement keepout(s) have height 0 (no part allowed there) - modelled as features they become zero-thickness solids that fail; SydaVik builds keepouts as features only when asked.", tallKeep), "").Count = tallKeep;

            // The limit is 25 mm, or 1000 thou when the board is in thou.
            var tall = LibList.Where(e => usedKeys.Contains(Key(e.Package, e.PartNumber)) && e.Height > (Units == "THOU" ? 1000 : 25)).ToList();
            if (tall.Count > 0)
            {
                var ti = Add("tall_components", "info", string.Format("{0} package(s) taller than 25 mm - check they are real (a library in the wrong unit shows up here).", tall.Count), "");
                ti.Count = tall.Count;
                ti.Examples = tall.Take(8).Select(e => string.Format("{0} {1:0.##}", e.Package, e.Height)).ToList();
            }
        }

        // points whose edge to the last kept point is shorter than tol
        public static List<int> MicroPoints(List<double[]> pts, double tol)
        {
            // Indices returned are positions in pts, not within a loop.
            var bad = new List<int>();
            foreach (var g in pts.Select((p, i) => new { p, i }).GroupBy(t => t.p[0]))
            {
                var loop = g.ToList();
                // Loops of fewer than four points, or with any full-circle point, are skipped.
                if (loop.Count < 4 || loop.Any(t => Math.Abs(Math.Abs(t.p[3]) - 360) < 1e-6)) continue;   // circles are left alone
                // walk the loop: a point closer than tol to the last kept point is dropped; at the
                // loop's end the last kept point is dropped instead (unless it is the first).
                var cur = loop[0];
                // Example at tol 0.01: A(0,0) B(10,0) C(10,0.005) D(10,10) E(0,10) F(0,0); C is
                // 0.005 from B and is dropped, D becomes the kept point, and F is kept; had F been
                // within tol of E, E would be dropped instead so the closing point stays.
                for (int k = 1; k < loop.Count; k++)
                {
                    var nx = loop[k];
                    if (Dist(cur.p, nx.p) >= tol) cur = nx;
                    else if (k == loop.Count - 1) { if (cur.i != loop[0].i && !bad.Contains(cur.i)) bad.Add(cur.i); }
                    else bad.Add(nx.i);
                }
            }
            return bad;
        }

        /// <summary>
        /// Planar distance from the x and y fields only; the loop label and angle are ignored.
        /// </summary>
        static double Dist(double[] a, double[] b) { return Math.Sqrt((a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2])); }

        // loops whose first and last points differ (and whose last point is not a full circle)
        static List<double> OpenLoops(List<double[]> pts)
        {
            // Returns the labels of the open loops.
            var open = new List<double>();
            foreach (var g in pts.GroupBy(p => p[0]))
            {
                var loop = g.ToList();
                // A single-point loop is not counted as open.
                if (loop.Count < 2) continue;
                if (Math.Abs(Math.Abs(loop.Last()[3]) - 360) < 1e-6) continue;   // a full circle closes itself
                if (Dist(loop[0], loop.Last()) > 1e-7) open.Add(g.Key);
            }
            return open;
        }

        // ---- fixes ----------------------------------------------------------

        public string SetThickness(double thicknessMm)
        {
            // Returns null without a thickness line or for zero, negative or NaN input; !(x > 0)
            // is false for NaN as well.
            if (ThicknessLine < 0 || !(thicknessMm > 0)) return null;
            // Example: 1.6 mm in a thou file is 1.6 / 0.0254 = 62.992126 thou.
            double asInFile = Units == "THOU" ? thicknessMm / 0.0254 : thicknessMm;
            if (!double.IsNaN(Thickness) && Math.Abs(asInFile - Thickness) <= 1e-9) return null;   // already there: nothing to say
            // The whole record line is replaced by the number alone.
            Board[ThicknessLine] = F(asInFile);
            string was = double.IsNaN(Thickness) ? "(none)" : Thickness.ToString("0.######", CultureInfo.InvariantCulture);
            Thickness = asInFile;
            return "thickness " + was + " -> " + asInFile.ToString("0.######", CultureInfo.InvariantCulture) + " " + Units.ToLowerInvariant();
        }

        public List<string> Fix(double thicknessMm)
        {
            var done = new List<string>();
            var removeBoard = new HashSet<int>();
            var removeLib = new HashSet<int>();

            // The thickness is written first; it replaces a line in place and moves no index.
            var w = SetThickness(thicknessMm);
            if (w != null) done.Add(w);

            // board outline: micro-segment points dropped, an open loop's last point rewritten to its first
            int dup = 0, open = 0;
            // Micro-segment lines are only collected here; the removal waits until the end.
            foreach (int k in MicroPoints(Outline, Units == "THOU" ? 0.3937007874015748 : MicroMm))
            { removeBoard.Add(OutlineLines[k]); dup++; }
            foreach (var g in Outline.Select((p, i) => new { p, i }).GroupBy(t => t.p[0]))
            {
                var loop = g.ToList();
                // Loops of fewer than three points, full circles and already-closed loops are
                // skipped.
                if (loop.Count < 3 || Math.Abs(Math.Abs(loop.Last().p[3]) - 360) < 1e-6 || Dist(loop[0].p, loop.Last().p) <= 1e-07) continue;
                var last = loop.Last();
                var f = Fields(Board[OutlineLines[last.i]]);
                // The loop label and angle fields are kept, and only x and y are set to the first
                // point's.
                Board[OutlineLines[last.i]] = f[0] + " " + F(loop[0].p[1]) + " " + F(loop[0].p[2]) + " " + f[3];
                open++;
            }
            if (dup > 0) done.Add(string.Format("board outline: {0} repeated or micro-segment point(s) removed (edges under {1} mm)", dup, MicroMm));
            if (open > 0) done.Add(string.Format("board outline: {0} open loop(s) closed", open));

            // library: first definition of a package/part-number wins; zero height gets 0.1 mm; packages left open are
            // closed; micro-segment points are removed; then file-name characters are cleaned
            var done2 = ProceedLibrary(removeLib, done);
            done = done2;
            int renamed = CleanNames();

            // placement: drop components without a library entry; number duplicate designators; side to TOP.
            var removePlace = new HashSet<int>();
            var nopkg = new List<string>();
            // Only designators that occur more than once are seeded, each with a counter starting
            // at 0.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in Placements.GroupBy(p => p.RefDes, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                seen[g.Key] = 0;
            int fixedRef = 0, fixedSide = 0, fixedBlank = 0;
            foreach (var p in Placements)
            {
                if (!Lib.ContainsKey(Key(p.Package, p.PartNumber)))
                { removeBoard.Add(p.Line); removeBoard.Add(p.Line + 1); nopkg.Add(p.RefDes); continue; }
                string r = p.RefDes;
                // A blank designator becomes NOREFDES and is added to the counters, so blanks are
                // numbered NOREFDES_1, NOREFDES_2 and so on.
                if (string.IsNullOrWhiteSpace(r)) { r = "NOREFDES"; fixedBlank++; if (!seen.ContainsKey(r)) seen[r] = 0; }
                // Example: R1 and r1 share one counter, ignoring case, and become R1_1 and r1_2.
                if (seen.ContainsKey(r)) { seen[r]++; r = r + "_" + seen[r].ToString(); fixedRef++; }
                var f = Fields(Board[p.Line]);
                // The names go through the same Clean as CleanNames, so placement keys keep
                // matching the cleaned library headers; all three fields are re-quoted.
                Board[p.Line] = "\"" + Clean(f[0]) + "\" \"" + Clean(f[1]) + "\" \"" + r + "\"";
                if (p.Side != "TOP" && p.Side != "BOTTOM")
                {
                    // The side is the fifth field; the line is re-joined with single spaces.
                    var fl = Fields(Board[p.Line + 1]); fl[4] = "TOP";
                    Board[p.Line + 1] = string.Join(" ", fl); fixedSide++;
                }
                // Only the in-memory designator is updated; package, part number and side keep
                // their parsed values.
                p.RefDes = r;
            }
            if (nopkg.Count > 0) done.Add(string.Format("placement: {0} component(s) without a library entry removed ({1}{2})", nopkg.Count, string.Join(", ", nopkg.Take(12)), nopkg.Count > 12 ? " ..." : ""));
            if (fixedRef > 0) done.Add(string.Format("placement: {0} duplicate designator(s) numbered (e.g. NOREFDES_1)", fixedRef));
            if (fixedBlank > 0) done.Add(string.Format("placement: {0} blank designator(s) named", fixedBlank));
            if (fixedSide > 0) done.Add(string.Format("placement: {0} unknown side(s) set to TOP", fixedSide));

            if (renamed > 0) done.Add(string.Format("names: {0} package/part number(s) with file-name characters cleaned in both files", renamed));

            // rebuild the two files without the removed lines
            if (removeBoard.Count > 0) Board = Board.Where((l, i) => !removeBoard.Contains(i)).ToList();
            if (removeLib.Count > 0) Library = Library.Where((l, i) => !removeLib.Contains(i)).ToList();
            // closing points appended to a line with '\n' become lines of their own
            Board = Board.SelectMany(l => l.Split('\n')).ToList();
            Library = Library.SelectMany(l => l.Split('\n')).ToList();
            return done;
        }

        /// <summary>
        /// Each forbidden character becomes '_': "SOT/23" becomes "SOT_23".
        /// </summary>
        static string Clean(string s) { return new string(s.Select(ch => BadNameChars.Contains(ch) ? '_' : ch).ToArray()); }

        // ---- library edits (called from Fix) ----

        List<string> ProceedLibrary(HashSet<int> removeLib, List<string> done)
        {
            // Keys are taken in LibList order, so the kept definition is the same one stored in
            // Lib.
            var kept = new HashSet<string>();
            int dup = 0, zero = 0, micro = 0, open = 0;
            foreach (var e in LibList)
            {
                string key = Key(e.Package, e.PartNumber);
                // A repeat removes its whole section, from the opening line through the .END_
                // line.
                if (!kept.Add(key)) { for (int i = e.Start; i <= e.End; i++) removeLib.Add(i); dup++; continue; }
                if (e.Height <= 0)
                {
                    var f = Fields(Library[e.HeaderLine]);
                    // Set to 0.1 mm, or 4 thou when the entry itself is in thou.
                    e.Height = e.Units == "THOU" ? 4 : 0.1;
                    // The header is rebuilt from its first three fields and the new height; any
                    // fields past the fourth are dropped.
                    Library[e.HeaderLine] = "\"" + f[0] + "\" \"" + f[1] + "\" " + f[2] + " " + F(e.Height);
                    zero++;
                }
                // The tolerance follows the entry's own unit, not the board's.
                var spikes = MicroPoints(e.Points, e.Units == "THOU" ? 0.3937007874015748 : MicroMm);
                foreach (int k in spikes) removeLib.Add(e.PointLines[k]);
                micro += spikes.Count;
                foreach (var g in e.Points.Select((p, i) => new { p, i }).GroupBy(t => t.p[0]))
                {
                    var loop = g.ToList();
                    // Loops of fewer than two points, full circles and closed loops are skipped.
                    if (loop.Count < 2 || Math.Abs(Math.Abs(loop.Last().p[3]) - 360) < 1e-6 || Dist(loop[0].p, loop.Last().p) <= 1e-07) continue;
                    var f = Fields(Library[e.PointLines[loop.Last().i]]);
                    // Unlike the board outline, a package loop is closed by a new straight point
                    // equal to its first; it is appended with a line break so the list length
                    // holds until Fix splits it.
                    Library[e.PointLines[loop.Last().i]] += "\n" + f[0] + " " + F(loop[0].p[1]) + " " + F(loop[0].p[2]) + " 0.0000000";
                    open++;
                }
            }
            if (dup > 0) done.Add(string.Format("library: {0} duplicate package definition(s) removed", dup));
            if (zero > 0) done.Add(string.Format("library: {0} zero-height package(s) set to {1}", zero, Units == "THOU" ? "4 thou" : "0.1 mm"));
            if (open > 0) done.Add(string.Format("library: {0} open package outline(s) closed", open));
            if (micro > 0) done.Add(string.Format("library: {0} micro-segment point(s) removed from package outlines", micro));
            return done;
        }

        // the package / part-number names in the library headers rewritten with file-name-safe characters;
        // returns how many were rewritten
        int CleanNames()
        {
            int n = 0;
            // Duplicate definitions are included; their header lines are rewritten even though Fix
            // drops them later.
            foreach (var e in LibList.Where(e => (e.Package + e.PartNumber).IndexOfAny(BadNameChars) >= 0))
            {
                var f = Fields(Library[e.HeaderLine]);
                // The unit and height are taken from the line as it now stands, so a height set by
                // ProceedLibrary is kept.
                Library[e.HeaderLine] = "\"" + Clean(f[0]) + "\" \"" + Clean(f[1]) + "\" " + f[2] + " " + f[3]; n++;
            }
            return n;
        }

        // ---- output ---------------------------------------------------------

        public List<string> Save(bool library)
        {
            var backups = new List<string>();
            Action<string, List<string>> one = (path, lines) =>
            {
                string backup = path + ".orig";
                // A backup is made only once, so .orig keeps the first content; the returned list
                // names only the backups made in this call.
                if (!File.Exists(backup)) { File.Copy(path, backup); backups.Add(backup); }
                // Writes CRLF line ends with a final CRLF in Latin-1, matching how the file was
                // read.
                File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", _enc);
            };
            one(BoardPath, Board);
            // The library is written only on request, and only when it was found and loaded.
            if (library && LibraryPath != null && Library.Count > 0) one(LibraryPath, Library);
            return backups;
        }

        public List<Dictionary<string, object>> Questions()
        {
            var q = new List<Dictionary<string, object>>();
            double mm = Units == "THOU" ? Thickness * 0.0254 : Thickness;
            // Examples: a file value of 1.6 proposes "1.6 mm (as in the file)"; 62 thou (1.5748
            // mm) proposes "1.6 mm (standard; the file says 1.5748)"; a missing value proposes 1.6
            // mm.
            double proposed = !double.IsNaN(mm) && IsStandard(mm) ? Math.Round(mm, 3) : DefaultThickness;
            q.Add(new Dictionary<string, object> {
                { "id", "thickness_mm" },
                { "question", double.IsNaN(mm)
                    ? "The board file gives no thickness. What is the finished PCB thickness (mm)?"
                    : string.Format("The board file says the PCB is {0:0.####} mm thick{1}. What is the finished PCB thickness (mm)?",
                                    mm, IsStandard(mm) ? "" : " - not a standard board (ECAD tools often write the stack-up sum there)") },
                { "proposed_answer", string.Format("{0:0.###} mm", proposed) + (IsStandard(mm) ? " (as in the file)" : double.IsNaN(mm) ? " (standard)" : string.Format(" (standard; the file says {0:0.####})", mm)) }
            });
            // The second question is asked only when placements lack a library entry, quoting that
            // issue's count.
            if (Issues.Any(i => i.Code == "library_entry_missing"))
                q.Add(new Dictionary<string, object> {
                    { "id", "missing_library" },
                    { "question", string.Format("{0} components have no outline in the library file. Build the board without them, or stop and fix the library export?",
                                                Issues.First(i => i.Code == "library_entry_missing").Count) },
                    { "proposed_answer", "Build without them (they are listed in the result)." }});
            return q;
        }

        public Dictionary<string, object> Summary()
        {
            // Converts a length in the file's unit to mm, rounded to three decimals.
            double mm(double v) { return Math.Round(Units == "THOU" ? v * 0.0254 : v, 3); }
            var box = Box();
            // A missing thickness stays NaN and is reported as "none".
            double th = Units == "THOU" ? Thickness * 0.0254 : Thickness;        // the thickness in mm
            return new Dictionary<string, object>()
            {
                { "board_file", BoardPath },
                { "library_file", LibraryPath ?? "(none)" },
                { "source", Source },
                { "idf_version", Version },
                { "units", Units },
                { "thickness_in_file_mm", double.IsNaN(th) ? (object)"none" : Math.Round(th, 6) },
                { "board_size_mm", box == null ? (object)"no outline" : string.Format("{0} x {1}", mm(box[2] - box[0]), mm(box[3] - box[1])) },
                { "outline_loops", Outline.Select(p => p[0]).Distinct().Count() },
                { "drilled_holes", Holes },
                { "keepouts", Keepouts },
                { "components", Placements.Count },
                { "components_top", Placements.Count(p => p.Side == "TOP") },
                { "components_bottom", Placements.Count(p => p.Side == "BOTTOM") },
                { "packages", Placements.Select(p => Key(p.Package, p.PartNumber)).Distinct().Count() },
                { "tallest_mm", LibList.Count == 0 ? 0.0 : Math.Round(LibList.Max(e => e.Units == "THOU" ? e.Height * 0.0254 : e.Height), 3) },
                { "issues", Issues.Select(i => new Dictionary<string, object>() {
                    { "code", i.Code }, { "severity", i.Severity }, { "message", i.Message },
                    { "count", i.Count }, { "examples", i.Examples }, { "fix", i.Fix } }).ToList() }
            };
        }
    }
}
