/*
 * Hands out short string ids for SOLIDWORKS entities and turns them back into live objects.
 * Register stores an entity's persistent-reference bytes with a document slot and the active
 * configuration name, and returns the existing id when the same entity is registered again.
 * Resolve checks the slot and configuration before asking SOLIDWORKS to rebuild the object from
 * those bytes. Select, DescribeFace and DescribeEdge build on these two. Select resolves ids and
 * selects the objects, and the Describe methods register an entity and return a dictionary of its
 * geometry.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    public sealed class EntityRegistry
    {
        /// <summary>
        /// One slot per distinct document seen. Index is its position in _docs and goes into
        /// registration keys, so it never changes once assigned.
        /// </summary>
        private sealed class DocSlot
        {
            public int Index;
            public ModelDoc2 Doc;     // most recent SW instance, refreshed on every resolve
            public string Title, Path;
        }

        // Tool-stable ids backed by PersistRef bytes. Resolution checks the document, the
        // configuration and that the entity still exists.
        private sealed class Entry
        {
            /// <summary>
            /// Only used to name the document in Resolve's mismatch message.
            /// </summary>
            public string DocTitle;
            public DocSlot Doc;
            public string Config;       // null = no active configuration (e.g. drawings)
            public byte[] PersistRef;
        }

        /// <summary>
        /// _byId maps an id to its entry, and _idByKey maps the "slot|config|base64" key back to
        /// the id so re-registering the same entity deduplicates.
        /// </summary>
        private readonly Dictionary<string, Entry> _byId = new Dictionary<string, Entry>();
        private readonly Dictionary<string, string> _idByKey = new Dictionary<string, string>();
        private readonly List<DocSlot> _docs = new List<DocSlot>();
        /// <summary>
        /// One counter shared by every prefix, so numbers never repeat across kinds: a face and
        /// then an edge get "F1" and then "E2".
        /// </summary>
        private int _next = 1;

        public string Register(ModelDoc2 doc, object entity, string prefix)
        {
            var persist = doc.Extension.GetPersistReference3(entity) as byte[];
            if (persist == null) throw new ToolException("Could not create a persistent reference for the entity.");
            var slot = Slot(doc, true);
            string config = Config(doc);
            // Example key: slot 0, configuration "Default" gives "0|Default|<base64 bytes>". A
            // null configuration concatenates as nothing, giving "0||...".
            string key = slot.Index + "|" + config + "|" + Convert.ToBase64String(persist);
            // Returns the previously issued id, keeping whatever prefix it was first registered
            // with.
            string existing; if (_idByKey.TryGetValue(key, out existing)) return existing;
            string id = prefix + (_next++);
            _byId[id] = new Entry { DocTitle = doc.GetTitle(), Doc = slot, Config = config, PersistRef = persist };
            _idByKey[key] = id;
            return id;
        }

        public object Resolve(ModelDoc2 doc, string id)
        {
            Entry e;
            if (!_byId.TryGetValue(id.Trim(), out e)) throw new ToolException("Unknown entity id '" + id + "'. Call find_entities or get_selection to get current ids.");
            // Slot with create=false returns null for a document never seen, so that fails the
            // reference check. For a known slot it still refreshes Doc and Title, so a reopened
            // file matched by path passes.
            if (!ReferenceEquals(Slot(doc, false), e.Doc) || e.Config != Config(doc)) throw new ToolException("Entity '" + id + "' belongs to a different document instance or configuration ('" + e.DocTitle + "'). Refresh entity IDs.");
            int err;
            object obj = doc.Extension.GetObjectByPersistReference3(e.PersistRef, out err);
            // GetObjectByPersistReference3 returns null when the referenced entity can no longer
            // be found in the model.
            if (obj == null) throw new ToolException("Entity '" + id + "' no longer exists in the model (it was probably consumed by a later feature). Call find_entities again.");
            return obj;
        }

        private static string Config(ModelDoc2 doc) { return doc.ConfigurationManager.ActiveConfiguration?.Name; }

        /// <summary>
        /// Matches a document first by live object reference, then, if saved, by path ignoring
        /// case, then, if unsaved, by title among unsaved slots. With create=true an unmatched
        /// document gets a new slot.
        /// </summary>
        private DocSlot Slot(ModelDoc2 doc, bool create)
        {
            string title = doc.GetTitle();
            string path = doc.GetPathName() ?? "";
            DocSlot slot = _docs.Find(d => ReferenceEquals(d.Doc, doc));
            if (slot == null && path.Length > 0) slot = _docs.Find(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
            if (slot == null && path.Length == 0) slot = _docs.Find(d => d.Path.Length == 0 && d.Title == title);
            // Appending at index _docs.Count keeps each slot's Index equal to its list position.
            if (slot == null) { if (!create) return null; slot = new DocSlot { Index = _docs.Count }; _docs.Add(slot); }
            slot.Doc = doc; slot.Title = title;
            // A known path is never replaced by an empty one; unsaved slots get "" so the
            // Path.Length test above never sees null.
            if (path.Length > 0) slot.Path = path;
            else if (slot.Path == null) slot.Path = "";
            return slot;
        }

        /// <summary>
        /// With append=false the first object replaces the current selection and the rest are
        /// added. With append=true every object is added.
        /// </summary>
        public void Select(ModelDoc2 doc, IEnumerable<string> ids, bool append, int mark = 0)
        {
            var sm = (SelectionMgr)doc.SelectionManager;
            bool first = !append;
            foreach (string id in ids)
            {
                object obj = Resolve(doc, id);
                var sd = sm.CreateSelectData();
                sd.Mark = mark;
                bool ok;
                var entity = obj as Entity;
                // Dispatch on the resolved object's kind, since each SOLIDWORKS type has its own
                // select call. The first argument is the append flag.
                if (entity != null) ok = entity.Select4(!first, sd);
                else if (obj is Feature f) ok = f.Select2(!first, mark);
                else if (obj is Component2 c) ok = c.Select4(!first, sd, false);
                else throw new ToolException("Entity '" + id + "' cannot be selected.");
                if (!ok) throw new ToolException("Failed to select entity '" + id + "'.");
                first = false;
            }
        }

        public Dictionary<string, object> DescribeFace(ModelDoc2 doc, Face2 face, string component = null)
        {
            // GetArea is in square metres; multiplying by 1e6 gives mm².
            var d = new Dictionary<string, object>
            {
                { "id", Register(doc, face, "F") },
                { "area_mm2", U.R(face.GetArea() * 1e6, 3) },
            };
            if (component != null) d["component"] = component;

            Surface s = face.GetSurface();
            double[] box = U.Arr(face.GetBox());
            // GetBox returns min x,y,z then max x,y,z, so each center coordinate is the midpoint,
            // e.g. x from 0.01 and 0.03 gives 0.02.
            if (box != null) d["center_mm"] = new[] { U.Mm((box[0] + box[3]) / 2), U.Mm((box[1] + box[4]) / 2), U.Mm((box[2] + box[5]) / 2) };

            if (s.IsPlane())
            {
                d["surface"] = "plane";
                double[] n = U.Arr(face.Normal);
                if (n != null) d["normal"] = Array.ConvertAll(n, v => U.R(v, 4));
            }
            else if (s.IsCylinder())
            {
                // CylinderParams holds an axis point at 0–2, the axis direction at 3–5 and the
                // radius at 6.
                double[] p = U.Arr(s.CylinderParams);
                d["surface"] = "cylinder";
                d["radius_mm"] = U.Mm(p[6]);
                d["axis"] = new[] { U.R(p[3], 4), U.R(p[4], 4), U.R(p[5], 4) };
                d["axis_point_mm"] = new[] { U.Mm(p[0]), U.Mm(p[1]), U.Mm(p[2]) };
            }
            else if (s.IsCone()) d["surface"] = "cone";
            else if (s.IsSphere()) d["surface"] = "sphere";
            else if (s.IsTorus()) d["surface"] = "torus";
            else d["surface"] = "freeform";

            var feat = face.GetFeature() as Feature;
            if (feat != null) d["feature"] = feat.Name;
            return d;
        }

        public Dictionary<string, object> DescribeEdge(ModelDoc2 doc, Edge edge, string component = null)
        {
            var d = new Dictionary<string, object> { { "id", Register(doc, edge, "E") } };
            if (component != null) d["component"] = component;

            Curve c = edge.GetCurve();
            CurveParamData cp = edge.GetCurveParams3();
            double[] a = U.Arr(cp.StartPoint), b = U.Arr(cp.EndPoint);

            if (c != null)
            {
                // Any failure computing the length just leaves out length_mm.
                try { d["length_mm"] = U.Mm(c.GetLength3(cp.UMinValue, cp.UMaxValue)); } catch { }
                if (c.IsLine()) d["curve"] = "line";
                else if (c.IsCircle())
                {
                    // CircleParams uses the same layout: center at 0–2, axis at 3–5, radius at 6.
                    double[] p = U.Arr(c.CircleParams);
                    d["curve"] = "circle";
                    d["center_mm"] = new[] { U.Mm(p[0]), U.Mm(p[1]), U.Mm(p[2]) };
                    d["radius_mm"] = U.Mm(p[6]);
                    // Start and end coinciding within 1e-9 model units marks a full circle rather
                    // than an arc.
                    d["closed"] = a != null && b != null && Dist(a, b) < 1e-9;
                }
                else d["curve"] = "other";
            }
            if (a != null) d["start_mm"] = U.Mm(a);
            if (b != null) d["end_mm"] = U.Mm(b);
            return d;
        }

        private static double Dist(double[] a, double[] b)
        {
            return Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2) + Math.Pow(a[2] - b[2], 2));
        }
    }
}
