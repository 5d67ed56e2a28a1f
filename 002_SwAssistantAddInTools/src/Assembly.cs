/*
 * Adds components to an assembly, mates them to the origin, and lists assembly components and
 * mates; it also selects and measures mate references. MateToOrigin pairs the first three
 * reference planes of the assembly and of the component, and adds a coincident mate for each pair.
 * SelectRef turns one text reference into a SOLIDWORKS selection. The count of selected objects
 * must rise with each call, so a mate's references are built up by calling it several times with
 * append set. DirectionOf and AxisOf turn a selected geometry item into a unit vector in assembly
 * space and then into a global axis index. Names and NewSince take a snapshot of component names
 * before an operation and compare against it afterwards, which finds the components the operation
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static class Asm
    {
        /// <summary>
        /// Walks the feature list from the given feature and keeps the first three with type name
        /// "RefPlane", stopping as soon as it has three. It returns fewer if the tree has fewer.
        /// Callers pair the results by index, so the order is the tree order.
        /// </summary>
        public static List<Feature> DefaultPlanes(Feature first)
        {
            var list = new List<Feature>();
            for (Feature f = first; f != null && list.Count < 3; f = (Feature)f.GetNextFeature())
                if (f.GetTypeName2() == "RefPlane") list.Add(f);
            return list;
        }

        /// <summary>Mates a freshly inserted component's default Front/Top/Right planes coincident to
        /// the assembly's, so it lands exactly at the assembly origin instead of a hopeful position.</summary>
        public static List<string> MateToOrigin(ModelDoc2 asmDoc, AssemblyDoc asm, Component2 comp)
        {
            var mine = DefaultPlanes((Feature)asmDoc.FirstFeature());
            var theirs = DefaultPlanes((Feature)comp.FirstFeature());
            // Both trees must give three planes; otherwise the index pairing below would run past
            // the end of a list.
            if (mine.Count < 3 || theirs.Count < 3)
                throw new InvalidOperationException("default planes not found");
            // A fixed component is unfixed first so that the three mates, not the fix, hold it in
            // place.
            if (comp.IsFixed())
            {
                asmDoc.ClearSelection2(true); comp.Select4(false, null, false);
                asm.UnfixComponent();
            }
            var made = new List<string>();
            string[] which = { "Front", "Top", "Right" };
            for (int i = 0; i < 3; i++)
            {
                // Each pair starts from an empty selection: the assembly plane replaces the
                // selection and the component plane is appended, so AddMate5 sees exactly two
                // entities.
                asmDoc.ClearSelection2(true);
                if (!mine[i].Select2(false, 1) || !theirs[i].Select2(true, 1))
                    throw new InvalidOperationException($"could not select the {which[i]} planes");
                int err;
                Mate2 m = asm.AddMate5((int)swMateType_e.swMateCOINCIDENT,
                    (int)swMateAlign_e.swMateAlignALIGNED, false, 0, 0, 0, 1, 1, 0, 0, 0, false, false, 0, out err);
                asmDoc.ClearSelection2(true);
                // A null mate aborts the loop. Mates already added for earlier planes stay in the
                // assembly.
                if (m == null)
                    throw new InvalidOperationException($"{which[i]} plane mate failed ({(swAddMateError_e)err})");
                var fm = (Feature)m;
                // If renaming fails the mate keeps its default name, and that name is what gets
                // recorded.
                try { fm.Name = "Origin_" + which[i] + "_" + comp.Name2; } catch { }
                made.Add(fm.Name);
            }
            // One rebuild after all three mates, rather than one per mate.
            asm.EditRebuild();
            return made;
        }

        /// <summary>
        /// GetComponents may return something other than an object array (for example null); that
        /// case gives an empty sequence instead of an exception.
        /// </summary>
        public static IEnumerable<Component2> Components(AssemblyDoc asm, bool topOnly = false)
        {
            object[] raw = asm.GetComponents(topOnly) as object[] ?? new object[0];
            return raw.OfType<Component2>();
        }

        public static Component2 Find(AssemblyDoc asm, string name)
        {
            // Matches either the exact instance name or any name ending in "/" plus the given
            // name, ignoring case. For example, "Bolt-1" finds "Sub-1/Bolt-1". If several match,
            // the first in GetComponents order wins.
            var match = Components(asm).FirstOrDefault(c =>
                string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase)
                || c.Name2.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase));
            return match ?? throw new ToolException($"Component '{name}' not found. Use list_components.");
        }

        public static double[] Position(Component2 c)
        {
            // In a SOLIDWORKS MathTransform array, elements 9 to 11 hold the translation. The
            // result is null when the component has no transform.
            double[] t = U.Arr(c.Transform2?.ArrayData);
            return t == null ? null : new[] { U.Mm(t[9]), U.Mm(t[10]), U.Mm(t[11]) };
        }

        /// <summary>Selects one mate reference by its natural name (edge1, face2, axis3, FrontPlane@Part-1),
        /// appending so the next call adds the next reference: the order mated-first, reference-last that
        /// SOLIDWORKS wants.</summary>
        public static object SelectRef(ToolContext ctx, ModelDoc2 doc, string r, bool append = false, int mark = 0)
        {
            // A null reference is treated as empty and rejected the same way.
            r = (r ?? "").Trim();
            if (r.Length == 0) throw new ToolException("Empty reference.");
            SelectionMgr sel = doc.SelectionManager;
            // The count taken before the selection is compared with the count after it (see
            // below). When not appending the selection starts empty, so the baseline is 0.
            int before = append ? sel.GetSelectedObjectCount2(-1) : 0;
            string low = r.ToLowerInvariant();
            int colon = r.IndexOf(':');
            // The prefix before the first colon picks the branch; a colon at index 0, or no colon,
            // gives an empty kind.
            string kind = colon > 0 ? low.Substring(0, colon) : "";
            if (kind == "plane" || kind == "axis" || kind == "point")
            {
                // An assembly names its default planes "Front Plane"; a part calls the same thing "Front".
                // Select by that name only (never a pick point: a component's geometry doesn't line up with
                // the assembly planes, and the pick point lands on the face and selects the wrong thing).
                string type = kind == "plane" ? "PLANE" : kind == "axis" ? "AXIS" : "DATUMPOINT";
                string spec = r.Substring(colon + 1);
                string title = doc.GetTitle() ?? "";
                // Removes the 7-character ".SLDASM" extension from the document title so it can be
                // used as the last part of a component-plane ID.
                string asmName = title.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase)
                    ? title.Substring(0, title.Length - 7) : title;
                string[] p = spec.Split('@').Select(x => x.Trim()).ToArray();
                // Example: "plane:front@Lid-1" gives p = ["front", "Lid-1"], and p[0] becomes
                // "Front Plane". Other names are kept as typed.
                if (kind == "plane" && new[] { "front", "top", "right" }.Contains(p[0].ToLowerInvariant()))
                    p[0] = char.ToUpperInvariant(p[0][0]) + p[0].Substring(1).ToLowerInvariant() + " Plane";
                // Continuing the example with a document titled "Asm1.SLDASM", the tries are
                // "Front Plane@Lid-1@Asm1" and then "Front Plane@Lid-1". A name without "@" is
                // tried alone.
                var tries = p.Length == 1 ? new List<string> { p[0] }
                    : new List<string>
                    {
                        p[0] + "@" + p[1] + "@" + asmName,      // a component's plane or axis
                        string.Join("@", p),                    // an assembly's own (or confined) one
                    };
                // Any stops at the first ID that selects, so the component form wins over the
                // assembly form when both would work.
                bool ok = tries.Distinct().Any(c =>
                    doc.Extension.SelectByID2(c, type, 0, 0, 0, append, mark, null, 0));
                if (!ok)
                    throw new ToolException($"Could not select '{r}'. Use '{kind}:<Name>@<Component>' (e.g. 'plane:Front Plane@Lid-1') or an assembly {kind} name; the component name is the one insert_component / list_components returned.");
            }
            else if (kind == "component")
            {
                // the whole component, for patterning/deleting a sub-assembly's copies (select its copy
                // the ordinary way, review it, then select_references with the same "component:" value)
                Component2 comp = Find((AssemblyDoc)doc, r.Substring(colon + 1).Trim());
                SelectData sd = sel.CreateSelectData();
                sd.Mark = mark;
                if (!comp.Select4(append, sd, false))
                    throw new ToolException($"Could not select component '{comp.Name2}'.");
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(r, "^[EFV]\\d+$"))
                ctx.Entities.Select(doc, new[] { r }, append, mark);
            else
            {
                bool selected = false;
                if (r.Contains("@"))
                {
                    // "<feature>@<component>" is the FeatureManager's own notation for a feature that lives
                    // in one component of the assembly: it selects that exact feature, so two components
                    // with an identically-named feature can be patterned independently (a bare name would
                    // match whichever Trajectory-... comes first and pattern both)
                    var asm = doc as AssemblyDoc;
                    // Uses the same name matching as Find, but a miss here is not an error: it
                    // falls through to a plain feature-tree lookup of the whole string.
                    Component2 comp = asm == null ? null : Components(asm).FirstOrDefault(c =>
                        string.Equals(c.Name2, r.Substring(r.IndexOf('@') + 1), StringComparison.OrdinalIgnoreCase)
                        || c.Name2.EndsWith("/" + r.Substring(r.IndexOf('@') + 1), StringComparison.OrdinalIgnoreCase));
                    if (comp != null)
                    {
                        string fname = r.Substring(0, r.IndexOf('@'));
                        Feature cf = comp.FeatureByName(fname)
                            ?? throw new ToolException($"'{comp.Name2}' has no feature '{fname}' (get_feature_tree on its file lists them).");
                        if (!cf.Select2(append, mark))
                            throw new ToolException($"Could not select '{r}'.");
                        selected = true;
                    }
                }
                // This fallback runs both for plain names and for "x@y" text whose part after "@"
                // names no component.
                if (!selected && !Tree.Find(doc, r).Select2(append, mark))
                    throw new ToolException($"Could not select '{r}'.");
            }
            int after = sel.GetSelectedObjectCount2(-1);
            // Every branch must add exactly one new selected object. Reselecting an item that is
            // already selected with append set leaves the count unchanged and is reported here.
            if (after <= before)
                throw new ToolException($"'{r}' was already selected or could not be selected - each reference must be a different entity.");
            // The selection index is 1-based, so the index equal to the new count returns the
            // object this call just added.
            return sel.GetSelectedObject6(after, -1);
        }

        /// <summary>Model-space direction of a straight edge, a planar face's normal, a cylindrical face's
        /// axis, or a reference axis or plane.
        /// Returns null for curves/spheres, whose "direction" has no meaning.</summary>
        public static double[] DirectionOf(ISldWorks app, object o)
        {
            // Any failure in the API calls, or a parameter array that comes back null, gives null
            // rather than an exception.
            try
            {
                double[] d = null;
                // Only entities (edges, faces) carry a component. Their geometry is in the
                // component's own space and is transformed below; features are used as returned.
                Component2 comp = (o as Entity)?.GetComponent() as Component2;
                if (o is Edge e)
                {
                    var curve = e.GetCurve() as Curve;
                    if (curve != null && curve.IsLine())
                    {
                        // The line parameters are the root point at 0 to 2 followed by the
                        // direction at 3 to 5.
                        double[] p = U.Arr(curve.LineParams);
                        d = new[] { p[3], p[4], p[5] };   // start, then the direction
                    }
                }
                else if (o is Face2 f)
                {
                    var s = f.GetSurface() as Surface;
                    if (s != null)
                    {
                        if (s.IsPlane())
                        {
                            double[] p = U.Arr(s.PlaneParams);
                            // Plane parameters start with the normal (0 to 2), followed by the
                            // root point.
                            d = new[] { p[0], p[1], p[2] };
                        }
                        else if (s.IsCylinder())
                        {
                            double[] p = U.Arr(s.CylinderParams);
                            // Cylinder parameters are the origin (0 to 2), then the axis (3 to 5),
                            // then the radius.
                            d = new[] { p[3], p[4], p[5] };
                        }
                    }
                }
                else if (o is Feature feat)
                {
                    object sf = feat.GetSpecificFeature2();
                    if (sf is RefAxis ra)
                    {
                        double[] p = U.Arr(ra.GetRefAxisParams());
                        // The axis is given by two points, start (0 to 2) and end (3 to 5). Their
                        // difference is the direction, and its length is normalised away below.
                        d = new[] { p[3] - p[0], p[4] - p[1], p[5] - p[2] };
                    }
                    else if (sf is RefPlane rp)
                    {
                        // the plane's normal is its +Z, the transform's third column (components at 6,7,8)
                        double[] t = U.Arr(rp.Transform.ArrayData);
                        d = new[] { t[6], t[7], t[8] };
                    }
                }
                if (d == null) return null;
                if (comp != null)
                {
                    MathUtility mu = (MathUtility)app.GetMathUtility();
                    MathVector v = (MathVector)mu.CreateVector(d);
                    // Applying the component transform turns a direction in component space into
                    // assembly space; a vector is not moved by the translation part.
                    v = (MathVector)v.MultiplyTransform(comp.Transform2);
                    d = U.Arr(v.ArrayData);
                }
                double n = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
                // A zero-length direction, such as an axis whose two points coincide, gives null
                // instead of a division by zero.
                return n < 1e-12 ? null : new[] { d[0] / n, d[1] / n, d[2] / n };
            }
            catch { return null; }
        }

        /// <summary>Index (0..2) of the global axis a unit direction lies along, or -1 if off-axis.</summary>
        public static int AxisOf(double[] dir, out bool negative)
        {
            negative = false;
            if (dir == null) return -1;
            // Checks x, y, z in that order and returns the first component within 1.6e-4 of
            // magnitude 1. For example, (0, 0, -1) gives 2 with negative set, and (0.7, 0.7, 0)
            // gives -1.
            for (int i = 0; i < 3; i++)
                if (Math.Abs(Math.Abs(dir[i]) - 1) < 1.6e-4)   // ~1 deg off
                {
                    negative = dir[i] < 0;
                    return i;
                }
            return -1;
        }

        /// <summary>
        /// The snapshot ignores case, matching how Find compares names.
        /// </summary>
        public static HashSet<string> Names(AssemblyDoc asm)
        {
            return new HashSet<string>(Components(asm).Select(c => c.Name2), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns names missing from the earlier snapshot, in GetComponents order. Components
        /// removed since the snapshot are not reported.
        /// </summary>
        public static List<string> NewSince(AssemblyDoc asm, HashSet<string> before)
        {
            return Components(asm).Select(c => c.Name2).Where(n => !before.Contains(n)).ToList();
        }
    }

    internal sealed class ListComponentsTool : ReadTool
    {
        public override string Name => "list_components";
        public override string Description => "Components of the active assembly: instance name, file, configuration, fixed/floating, suppression, position (mm).";
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("top_level_only", S.Bool("Only top-level components (default false).")));
        public ListComponentsTool() : base() { }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Includes nested components unless top_level_only is true. position_mm is null for a
            // component without a transform.
            var list = Asm.Components(ctx.Assembly, a.Bool("top_level_only")).Select(c => (object)new Dictionary<string, object>
            {
                ["name"] = c.Name2,
                ["file"] = c.GetPathName(),
                ["configuration"] = c.ReferencedConfiguration,
                ["fixed"] = c.IsFixed(),
                ["suppressed"] = c.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed,
                ["position_mm"] = Asm.Position(c),
            }).ToList();
            return ToolResult.Data(new Dictionary<string, object> { ["count"] = list.Count, ["components"] = list });
        }
    }

    internal sealed class GetMatesTool : ReadTool
    {
        public override string Name => "get_mates";
        public override string Description => "Mates in the active assembly with their type, the components they connect, and suppression/error state.";
        public override Dictionary<string, object> Schema => S.Obj(S.None);
        public GetMatesTool() : base() { }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            AssemblyDoc asm = ctx.Assembly;
            var list = new List<object>();
            // Only top-level features of type "MateGroup" are scanned, and every child of each is
            // reported, including children that are not Mate2.
            foreach (Feature groupFolder in Tree.TopLevel(doc).Where(f => f.GetTypeName2() == "MateGroup"))
                foreach (Feature m in Tree.SubFeatures(groupFolder))
                {
                    var info = new Dictionary<string, object> { ["name"] = m.Name, ["type"] = m.GetTypeName2() };
                    if (m.IsSuppressed()) info["suppressed"] = true;
                    // Any nonzero error code is reported by its enum name; a warning flag passed
                    // out alongside it is ignored.
                    int errCode = m.GetErrorCode2(out _);
                    if (errCode != 0) info["error"] = ((swFeatureError_e)errCode).ToString();
                    if (m.GetSpecificFeature2() is Mate2 mate)
                    {
                        var comps = new List<string>();
                        for (int i = 0; i < mate.GetMateEntityCount(); i++)
                            comps.Add(mate.MateEntity(i)?.ReferenceComponent?.Name2 ?? "(assembly)");
                        info["components"] = comps;
                    }
                    list.Add(info);
                }
            return ToolResult.Data(new Dictionary<string, object> { ["count"] = list.Count, ["mates"] = list });
        }
    }
}
