/*
 * Reads the active SolidWorks assembly into a flat list of leaf components, each tagged with the
 * visibility inherited from its parents and the feature folder of its top-level ancestor. Load
 * must run first, since FindBoards, FromSelection and Rows all work from that list. Board
 * candidates are leaves with a thin, large solid body, picked automatically or from the selection.
 * Rows then groups every leaf outside the chosen board by file and gives each group a category,
 * taken from saved settings or guessed from names and folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ELBELIA
{
    // --------------------------------------------------------- one solid part
    public class Leaf
    {
        public Component2 C;
        public bool Visible;
        public string Top; // top level assembly component name2
        public string Folder = ""; // feature folder name, empty when the part is loose
    }

    // A flat leaf that could be the PCB. ThickMm is the extent along the thinnest axis.
    public class BoardChoice
    {
        public Component2 Comp;
        public Body2 Body;
        public int Thin; // axis of the thickness, 0 x, 1 y, 2 z
        public double ThickMm;
        public double AreaMm2;
        public double Aspect = 1;
        public string Root;

        /// <summary>
        /// The two sizes are rebuilt from area and aspect: a 100 x 50 mm board has area 5000 and
        /// aspect 2, which gives sqrt(10000) = 100 and sqrt(2500) = 50.
        /// </summary>
        public override string ToString()
        {
            return string.Format(Maths.CI, "{0}   ({1:F2} mm thick, {2:F0} x {3:F0} mm)",
                Comp.Name2.Substring(Comp.Name2.LastIndexOf('/') + 1), ThickMm,
                Math.Sqrt(AreaMm2 * Aspect), Math.Sqrt(AreaMm2 / Aspect));
        }
    }

    public class PartRow
    {
        public string File;
        public string Example;
        public string Folder;
        /// <summary>
        /// Count tallies visible instances and Hidden the others; AutoCat is set when Cat was
        /// guessed rather than read from the saved categories.
        /// </summary>
        public int Count;
        public int Hidden;
        public Category Cat;
        public bool AutoCat;
    }

    // -------------------------------------------------------------- a loaded model
    public class Sw
    {
        public SldWorks App;
        public ModelDoc2 Doc;
        public List<Leaf> Leaves = new List<Leaf>();

        public static Sw Of(ISldWorks app) { return new Sw { App = (SldWorks)app }; }

        public bool Load() { return Load(App.ActiveDoc as ModelDoc2); }

        public bool Load(ModelDoc2 d)
        {
            Doc = d;
            // The list is cleared before the type check, so a failed load leaves no leaves from an
            // earlier model.
            Leaves.Clear();
            if (Doc == null || Doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) { return false; }

            // Map every in-context component to the name of the feature folder that holds it,
            // or to nothing if it sits loose in the assembly.
            var folderOf = new Dictionary<string, string>();
            Feature fe = (Feature)Doc.FirstFeature();
            while (fe != null)
            {
                // Only top-level feature folders are scanned, skipping any whose name holds the
                // end-tag marker, so the map is keyed by top-level component names; a component
                // listed twice keeps the last folder.
                if (fe.GetTypeName2() == "FtrFolder" && fe.Name.IndexOf("___ENDTAG___", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    var fol = fe.GetSpecificFeature2() as FeatureFolder;
                    var kids = fol == null ? null : fol.GetFeatures() as object[];
                    if (kids != null)
                    {
                        foreach (var o in kids)
                        {
                            var comp = ((Feature)o).GetSpecificFeature2() as Component2;
                            if (comp != null) { folderOf[comp.Name2] = fe.Name; }
                        }
                    }
                }
                fe = (Feature)fe.GetNextFeature();
            }

            var root = Doc.ConfigurationManager.ActiveConfiguration.GetRootComponent3(true);
            var rootKids = root.GetChildren() as object[];
            if (rootKids == null) { return true; }
            foreach (Component2 c in rootKids)
            {
                Walk(c, true, folderOf);
            }
            return true;
        }

        // pv is the visibility the parents contribute.
        void Walk(Component2 c, bool pv, Dictionary<string, string> folderOf)
        {
            // A suppressed component is dropped together with its whole subtree.
            if (c.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed) { return; }
            // A component counts as visible only if it and every ancestor are shown.
            bool v = pv && c.Visible == (int)swComponentVisibilityState_e.swComponentVisible;
            var ch = c.GetChildren() as object[];
            if (ch == null || ch.Length == 0)
            {
                // Folders hold only top-level components, so the lookup uses the first segment of
                // Name2, e.g. "Main-1" for "Main-1/PCB-1".
                string top = c.Name2.Split('/')[0];
                string folder;
                folderOf.TryGetValue(top, out folder);
                Leaves.Add(new Leaf { C = c, Visible = v, Folder = folder ?? "", Top = top });
                return;
            }
            foreach (Component2 k in ch) { Walk(k, v, folderOf); }
        }

        public static Body2[] Bodies(Component2 c)
        {
            object t;
            // Only solid bodies are taken, and a null result becomes an empty array so callers can
            // loop without checks.
            var b = c.GetBodies3((int)swBodyType_e.swSolidBody, out t) as object[];
            return b == null ? new Body2[0] : b.Cast<Body2>().ToArray();
        }

        static BoardChoice ThinBody(Component2 c)
        {
            BoardChoice best = null;
            foreach (var b in Bodies(c))
            {
                var box = b.GetBodyBox() as double[];
                if (box == null) { continue; }
                // GetBodyBox gives min x, y, z then max x, y, z in metres, so extents stay in
                // metres until they are scaled by 1000.
                var ext = new[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] };
                int t = 0;
                for (int i = 1; i < 3; i++) { if (ext[i] < ext[t]) { t = i; } }
                double a = ext[(t + 1) % 3] * 1000, d = ext[(t + 2) % 3] * 1000, area = a * d;
                // A body qualifies only if it is 0.3 to 6 mm thick and its other two extents span
                // at least 400 mm².
                if (ext[t] < 0.0003 || ext[t] > 0.006 || area < 400) { continue; }
                // A later body replaces the current best if it is over 25 % larger, or above 80 %
                // of its area and thinner; e.g. a best of 100 x 50 (5000 mm²) at 1.6 mm loses to
                // 80 x 55 (4400 mm²) at 1.0 mm, since 4400 > 4000.
                if (best == null || area > best.AreaMm2 * 1.25 || (area > best.AreaMm2 * 0.8 && ext[t] * 1000 < best.ThickMm))
                {
                    best = new BoardChoice { Comp = c, Body = b, Thin = t, ThickMm = ext[t] * 1000, AreaMm2 = area, Aspect = Math.Max(a, d) / Math.Min(a, d) };
                }
            }
            return best;
        }

        public List<BoardChoice> FindBoards()
        {
            var outp = new List<BoardChoice>();
            foreach (var l in Leaves)
            {
                if (!l.Visible) { continue; }
                var b = ThinBody(l.C);
                // Hidden leaves and bodies under 1500 mm² are not offered as boards.
                if (b == null || b.AreaMm2 < 1500) { continue; }
                b.Root = Parent(l.C.Name2);
                outp.Add(b);
            }
            // Files whose names match PCB, BRD or board sort first, then larger areas come first,
            // and at most 15 choices are kept.
            Func<BoardChoice, int> nm = b => Regex.IsMatch(Path.GetFileName(b.Comp.GetPathName()), "PCB|BRD|board", RegexOptions.IgnoreCase) ? 1 : 0;
            return outp.OrderByDescending(nm).ThenByDescending(b => b.AreaMm2).Take(15).ToList();
        }

        public BoardChoice FromSelection()
        {
            var sel = Doc.SelectionManager;
            for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
            {
                var comp = sel.GetSelectedObjectsComponent4(i, -1) as Component2;
                if (comp == null) { continue; }
                var node = comp;
                var kids = comp.GetChildren() as object[];
                // For a selected subassembly, the first leaf beneath it that has a thin body is
                // taken; if none has one, the next selection is tried.
                if (kids != null && kids.Length > 0)
                {
                    foreach (var l in Leaves)
                    {
                        if (!l.C.Name2.StartsWith(comp.Name2 + "/")) { continue; }
                        var b = ThinBody(l.C);
                        if (b != null) { b.Root = Parent(l.C.Name2); return b; }
                    }
                    continue;
                }
                // A selected part returns its own thin body, or null at once without looking at
                // later selections; unlike FindBoards, no visibility or 1500 mm² check applies
                // here.
                var bb = ThinBody(node);
                if (bb == null) { return null; }
                bb.Root = Parent(node.Name2);
                return bb;
            }
            return null;
        }

        public List<PartRow> Rows(BoardChoice b, Settings s)
        {
            // Rows are grouped by full file path, case-insensitively, so every instance of one
            // part file adds to the same row; its Example and Folder come from the first instance
            // met.
            var map = new Dictionary<string, PartRow>(StringComparer.OrdinalIgnoreCase);
            var tw = s.ThermalWords.Split(';').Where(x => x.Trim().Length > 0).ToArray();
            var sw = s.ScrewWords.Split(';').Where(x => x.Trim().Length > 0).ToArray();

            foreach (var l in Leaves)
            {
                if (InBoard(l, b)) { continue; }
                string fp = l.C.GetPathName();
                string ex = l.C.Name2.Substring(l.C.Name2.LastIndexOf('/') + 1);
                PartRow row;
                if (!map.TryGetValue(fp, out row))
                {
                    row = new PartRow { File = fp, Example = ex, Folder = l.Folder };
                    string saved;
                    if (s.CatByFile.TryGetValue(Path.GetFileName(fp), out saved))
                    {
                        // Saved categories are looked up by bare file name, and a saved value that
                        // is not a Category name makes Enum.Parse throw.
                        row.Cat = (Category)Enum.Parse(typeof(Category), saved);
                    }
                    else
                    {
                        row.AutoCat = true;
                        string fl = l.Folder.ToUpperInvariant();
                        string up = (ex + " " + l.Folder).ToUpperInvariant();
                        // Thermal is tested before Screw, so a name that matches both lists counts
                        // as Thermal. Words are matched in the instance name plus folder, e.g. "M3
                        // x 8-1" contains "M3 X" and becomes Screw, and anything unmatched is
                        // Housing.
                        if (fl.StartsWith("THERMAL") || fl.StartsWith("TIM") || tw.Any(t => up.Contains(t.Trim().ToUpperInvariant()))) { row.Cat = Category.Thermal; }
                        else if (fl.StartsWith("SCREW") || sw.Any(t => up.Contains(t.Trim().ToUpperInvariant()))) { row.Cat = Category.Screw; }
                        else { row.Cat = Category.Housing; }
                    }
                    map[fp] = row;
                }
                if (l.Visible) { row.Count++; } else { row.Hidden++; }
            }
            return map.Values.OrderBy(r => r.Cat).ThenBy(r => Path.GetFileName(r.File)).ToList();
        }

        public static string Parent(string name2)
        {
            int i = name2.LastIndexOf('/');
            // E.g. "Main-1/PCB-1" gives "Main-1", and a top-level name gives an empty string.
            return i < 0 ? "" : name2.Substring(0, i);
        }

        /// <summary>
        /// Excludes the board and every leaf under its parent assembly, so parts in the same
        /// subassembly as the board are left out of Rows; when the board is top-level, Root is
        /// empty and only the board itself is excluded.
        /// </summary>
        public static bool InBoard(Leaf l, BoardChoice b)
        {
            // the board itself and everything under the board's parent assembly
            return l.C.Name2 == b.Comp.Name2 || (b.Root.Length > 0 && l.C.Name2.StartsWith(b.Root + "/"));
        }
    }

    public class Hit
    {
        public float D;
        public int O;
        public bool In;
    }
}
