/*
 * Refreshes per-document JSON digests for the open, saved SOLIDWORKS parts and assemblies. Execute
 * sets an optional time budget and Sweep walks the documents, active one first. For each document
 * Sweep compares the live stamp with the source_stamp stored in the existing digest, and skips the
 * document when they match. Otherwise Build runs a fixed series of read tools against that
 * document, and Summary condenses the result into one line. The digest is written through a
 * temporary file. Two conditions stop later documents from being started: a busy COM error, which
 * latches for the rest of the sweep, or an expired WorkBudget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    // Writes a JSON description next to the document file: geometry, mass
    // properties, custom properties, material, features, dimensions, equations and,
    // for assemblies, components and mates.
    //
    // A part gets <name>.json; an assembly gets <name>.SLDASM.json when a part of the
    // same base name sits beside it. Only documents whose stamp changed since their
    // digest are rewritten; the source stamp records the state that was digested.
    internal sealed class ModelDigestTool : ReadTool
    {
        /// <summary>
        /// Written into every digest as the rave_model_digest field, so readers can tell which
        /// layout they are reading.
        /// </summary>
        public const int Version = 1;
        public override string Name { get { return "write_model_digests"; } }
        public override string Description
        {
            get
            {
                return "Write/refresh the model digest JSON (<name>.json next to the file) of open "
                  + "saved parts and assemblies whose model changed since their digest. Returns each "
                  + "document's digest path and a one-line summary. The app runs it automatically; "
                  + "call it only after saving changes made outside SydaVik.";
            }
        }

        /// <summary>
        /// Declares the three arguments that Execute and Sweep read: documents, force and
        /// budget_ms.
        /// </summary>
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("documents", S.Arr(S.Str("Title or path"), "Only these open documents (default: all open parts and assemblies).")),
                    ("force", S.Bool("Rewrite even when the digest is current.")),
                    ("budget_ms", S.Int("Time limit: no further document is started after it (default 20000; 0 = no limit). The active document goes first.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // A budget of zero or less never starts WorkBudget, so WorkBudget.Expired stays false
            // and every selected document is attempted.
            int budget = a.Int("budget_ms", 20000);
            if (budget > 0) WorkBudget.Start(budget);
            // The finally clears the budget even when Sweep throws, so no limit carries over into
            // a later call.
            try { return Sweep(ctx, a); }
            finally { WorkBudget.Clear(); }
        }

        /// <summary>
        /// Only two specific COM error codes count as busy. Any other exception, COM or not, is
        /// reported as an ordinary failure by the callers.
        /// </summary>
        private static bool Busy(Exception ex) { var c = ex as COMException; return c != null && (c.ErrorCode == unchecked((int)0x80010001) || c.ErrorCode == unchecked((int)0x8001010A)); }

        private static ToolResult Sweep(ToolContext ctx, Args a)
        {
            // When documents is absent, wanted stays null and every open part and assembly
            // qualifies. Matching ignores case and accepts the title, the full path or the bare
            // file name.
            HashSet<string> wanted = a.Has("documents")
                ? new HashSet<string>(a.StrList("documents"), StringComparer.OrdinalIgnoreCase) : null;
            // With no active document, activePath is empty. Unsaved documents are filtered out
            // below, so an empty path never matches any candidate.
            string activePath = (ctx.App.ActiveDoc as ModelDoc2)?.GetPathName() ?? "";
            // The active document first — that is the one a person is waiting on.
            var docs = ((ctx.App.GetDocuments() as object[]) ?? new object[0])
                .OfType<ModelDoc2>()
                .Where(d => d is PartDoc || d is AssemblyDoc)
                .Where(d => !string.IsNullOrEmpty(d.GetPathName()))
                .Where(d => wanted == null || wanted.Contains(d.GetTitle())
                              || wanted.Contains(d.GetPathName())
                              || wanted.Contains(Path.GetFileName(d.GetPathName())))
                .OrderBy(d => string.Equals(d.GetPathName(), activePath, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();

            var written = new List<object>();
            // Once set, busy stays true for the rest of the loop, and each later document is
            // reported as skipped without being read further.
            bool busy = false;
            foreach (ModelDoc2 doc in docs)
            {
                if (busy || WorkBudget.Expired)
                {
                    // The title read is guarded because SOLIDWORKS may still be rejecting calls;
                    // "?" stands in when it does.
                    string title; try { title = doc.GetTitle(); } catch { title = "?"; }
                    written.Add(new Dictionary<string, object> { { "document", title },
                        { "status", busy ? "skipped: SOLIDWORKS is busy" : "skipped: time limit" } });
                    continue;
                }
                // Only busy errors are caught while reading the path and stamp. In that case the
                // document is listed as "?" because its title was never read.
                string path, digest, stamp; try { path = doc.GetPathName(); digest = DigestPath(path); stamp = ModelContextTool.Stamp(doc); } catch (Exception bex) when (Busy(bex)) { busy = true; written.Add(new Dictionary<string, object> { { "document", "?" }, { "status", "skipped: SOLIDWORKS is busy" } }); continue; }
                // StoredStamp returns null for a missing or unreadable digest, so such a document
                // is rebuilt unless the stamp itself is null. force=true bypasses the comparison
                // entirely.
                if (!a.Bool("force", false) && StoredStamp(digest) == stamp)
                {
                    written.Add(new Dictionary<string, object> { { "document", doc.GetTitle() }, { "digest", digest }, { "status", "current" } });
                    continue;
                }
                var watch = Stopwatch.StartNew();
                try
                {
                    var text = Build(ctx, doc, stamp);
                    // The stamp recorded is the one read before the tools ran. If the model changed while
                    // it was being digested, that stamp will not match the next sweep's stamp,
                    // and the document is redone rather than marked current.
                    text["source_stamp"] = stamp;
                    string img = Path.ChangeExtension(digest, ".png");
                    Log.Info("digest " + Path.GetFileName(path) + ": picture");
                    // A picture is captured only when this document is the active one, and only if
                    // ModelPicture.Capture reports success. Otherwise the reuse rule below
                    // decides.
                    ModelDoc2 active2 = ctx.App.ActiveDoc as ModelDoc2;
                    if (active2 != null && string.Equals(active2.GetPathName(), path, StringComparison.OrdinalIgnoreCase)
                        && ModelPicture.Capture(doc, img, 768))
                    { text["image"] = Path.GetFileName(img); text["image_stamp"] = text["source_stamp"]; }
                    else if (File.Exists(img))
                    {
                        // Re-use an existing picture only with the stamp its previous digest
                        // recorded for it; without one, leave it out rather than mislabel it.
                        string prev = Previous(digest, "image_stamp");
                        if (prev != null) { text["image"] = Path.GetFileName(img); text["image_stamp"] = prev; }
                    }
                    // The JSON is written to digest.tmp first. If serialising or writing fails,
                    // the previous digest is left untouched and the error is reported as a failure
                    // for this document.
                    string tmp = digest + ".tmp";
                    File.WriteAllText(tmp, Json.Serialize(text));
                    if (File.Exists(digest)) File.Delete(digest);
                    File.Move(tmp, digest);
                    written.Add(new Dictionary<string, object> { { "document", doc.GetTitle() }, { "digest", digest },
                        { "status", "written" }, { "ms", watch.ElapsedMilliseconds }, { "summary", text["summary"] } });
                }
                catch (TimeoutException)
                {
                    written.Add(new Dictionary<string, object> { { "document", Path.GetFileName(path) }, { "digest", digest },
                        { "status", "skipped: time limit" } });
                }
                catch (Exception ex)
                {
                    // A busy error during Build also latches busy, so the remaining documents are
                    // skipped rather than queued behind a blocked SOLIDWORKS.
                    if (Busy(ex)) busy = true;
                    written.Add(new Dictionary<string, object> { { "document", Path.GetFileName(path) }, { "digest", digest },
                        { "status", Busy(ex) ? "skipped: SOLIDWORKS is busy" : "failed: " + ex.Message } });
                }
            }
            Log.Info(string.Format("digest sweep done: {0} document(s){1}", written.Count, busy ? ", SOLIDWORKS busy" : ""));
            // count covers every entry, including the current, skipped and failed ones, not just
            // the digests written.
            return ToolResult.Data(new Dictionary<string, object> { { "count", written.Count }, { "digests", written }, { "busy", busy } });
        }

        // <name>.json for a part; <name>.SLDASM.json for an assembly (it shares the
        // base name when the part exists, which would otherwise collide).
        public static string DigestPath(string modelPath)
        {
            // Example: C:\m\Bracket.SLDASM gives C:\m\Bracket.SLDASM.json when C:\m\Bracket.SLDPRT
            // exists, and C:\m\Bracket.json when it does not. Bracket.SLDPRT always gives
            // Bracket.json.
            string dir = Path.GetDirectoryName(modelPath) ?? "", name = Path.GetFileNameWithoutExtension(modelPath);
            bool asm = Path.GetExtension(modelPath).ToUpperInvariant() == ".SLDASM"
                && File.Exists(Path.Combine(dir, name + ".SLDPRT"));
            return Path.Combine(dir, asm ? name + ".SLDASM.json" : name + ".json");
        }

        // One field of a document's own previous digest; null when there is none.
        // Used to decide whether an existing picture still belongs to what is on disk.
        private static string Previous(string digest, string key)
        {
            try
            {
                if (!File.Exists(digest)) return null;
                // Any read or parse error, or a value that is not a string, yields null, which
                // callers treat as "no recorded value".
                var old = Json.ParseObject(File.ReadAllText(digest));
                object v;
                return old != null && old.TryGetValue(key, out v) ? v as string : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the source_stamp recorded in an existing digest, or null when the file is
        /// missing, unparsable or lacks a string value. Null never equals a non-null live stamp.
        /// </summary>
        private static string StoredStamp(string digest)
        {
            try
            {
                if (!File.Exists(digest)) return null;
                var old = Json.ParseObject(File.ReadAllText(digest));
                object v;
                return old != null && old.TryGetValue("source_stamp", out v) ? v as string : null;
            }
            catch { return null; }
        }

        private static Dictionary<string, object> Build(
            ToolContext ctx, ModelDoc2 doc, string stamp)
        {
            // The tools run against this document rather than the active one.
            var tc = new ToolContext(ctx.App, ctx.Entities, doc);
            // Wraps each tool call. The budget is checked both before and after the tool runs.
            // Busy and timeout errors propagate and abort the whole document, while any other
            // error becomes an {"unavailable": message} entry so one failing tool does not lose
            // the digest.
            Func<SwTool, Dictionary<string, object>, object> E = (tool, args) =>
            {
                if (WorkBudget.Expired) throw new TimeoutException();
                Log.Info("digest " + Path.GetFileName(doc.GetPathName()) + ": " + tool.Name);
                try
                {
                    // Each tool's first content item is expected to carry JSON text, which is
                    // parsed back into a dictionary for embedding.
                    var parsed = Json.ParseObject((string)tool.Execute(tc, new Args(args))
                        .Content[0]["text"]);
                    if (WorkBudget.Expired) throw new TimeoutException();
                    return parsed;
                }
                catch (Exception ex) when (Busy(ex)) { throw; }
                catch (TimeoutException) { throw; }
                catch (Exception ex) { return new Dictionary<string, object> { { "unavailable", ex.Message } }; }
            };

            bool assembly = doc is AssemblyDoc;
            // The entries are evaluated in the listed order, so a timeout part-way through
            // abandons the tools that follow it.
            var digest = new Dictionary<string, object>
            {
                { "rave_model_digest", Version },
                { "generated_utc", DateTime.UtcNow.ToString("o") },
                { "file", doc.GetPathName() },
                { "name", Path.GetFileNameWithoutExtension(doc.GetPathName()) },
                { "type", assembly ? "assembly" : "part" },
                { "configuration", doc.ConfigurationManager.ActiveConfiguration == null ? null
                    : doc.ConfigurationManager.ActiveConfiguration.Name },
                { "configurations", ((string[])(doc.GetConfigurationNames() as string[]) ?? new string[0]).ToList() },
                { "source_stamp", stamp },
                { "unsaved_changes", doc.GetSaveFlag() },
                { "units", "mm, degrees, kg" },
                { "model", E(new GetActiveDocTool(), null) },
                { "geometry", E(new GetGeometrySummaryTool(), null) },
                { "mass_properties", E(new MassPropertiesTool(), null) },
                { "custom_properties", E(new GetPropertiesTool(), null) },
                { "features", E(new GetFeatureTreeTool(), null) },
                { "dimensions", E(new GetDimensionsTool(), null) },
                { "equations", Equations(doc) },
            };
            var part = doc as PartDoc;
            if (part != null)
            {
                string db;
                // The material is read for the active configuration, or for an empty name when
                // there is none. The database name returned in db is not used.
                digest["material"] = part.GetMaterialPropertyName2(
                    doc.ConfigurationManager.ActiveConfiguration?.Name ?? "", out db);
                Log.Info("digest " + Path.GetFileName(doc.GetPathName()) + ": holes and faces");
                // ModelInterfaces.Read is guarded like the tools: busy errors abort the document,
                // and anything else is stored as unavailable.
                try { digest["interfaces"] = ModelInterfaces.Read(part); }
                catch (Exception ex) when (Busy(ex)) { throw; }
                catch (Exception ex) { digest["interfaces"] = new Dictionary<string, object> { { "unavailable", ex.Message } }; }
            }
            if (assembly)
            {
                digest["components"] = E(new ListComponentsTool(), null);
                digest["mates"] = E(new GetMatesTool(), null);
            }
            // Summary runs last because it reads the entries filled in above.
            digest["summary"] = Summary(digest);
            return digest;
        }

        private static List<string> Equations(ModelDoc2 doc)
        {
            var list = new List<string>();
            try
            {
                EquationMgr m = doc.GetEquationMgr();
                // If a call fails part-way, the equations collected so far are kept. A null
                // manager gives an empty list.
                for (int i = 0; m != null && i < m.GetCount(); i++) list.Add(m.get_Equation(i));
            }
            catch { }
            return list;
        }

        // One line: kind, size, material, mass, feature/dimension counts, hole count
        // and, for assemblies, the component and mate counts.
        private static string Summary(Dictionary<string, object> d)
        {
            var bits = new List<string> { (string)d["type"] };
            var geom = d["geometry"] as Dictionary<string, object>;
            object o;
            if (geom != null)
            {
                // A bounding box takes precedence. For example, [100, 50, 20] adds "size 100 x 50
                // x 20 mm". Without a box, the body count and the first body's size are used
                // instead.
                if (geom.TryGetValue("bbox_size_mm", out o) && o is IEnumerable bbox)
                    bits.Add("size " + string.Join(" x ", bbox.Cast<object>()) + " mm");
                else if (geom.TryGetValue("bodies", out o) && o is IEnumerable bodies)
                {
                    var list = bodies.OfType<Dictionary<string, object>>().ToList();
                    bits.Add(list.Count + " bod" + (list.Count == 1 ? "y" : "ies"));
                    object s;
                    if (list.Count > 0 && list[0].TryGetValue("size_mm", out s) && s is IEnumerable sz)
                        bits.Add("size " + string.Join(" x ", sz.Cast<object>()) + " mm");
                }
            }
            if (d.TryGetValue("material", out o))
            {
                string mat = o as string;
                if (mat != null && mat.Length > 0) bits.Add(mat);
            }
            var mp = d["mass_properties"] as Dictionary<string, object>;
            // An unavailable mass_properties entry has no mass_kg, so the mass is simply left out
            // of the line.
            if (mp != null && mp.TryGetValue("mass_kg", out o)) bits.Add(o + " kg");
            bits.Add(Count(d, "features", "features") + " features, " + Count(d, "dimensions", "dimensions") + " dimensions");
            if (d.TryGetValue("interfaces", out o))
            {
                var iface = o as Dictionary<string, object>;
                if (iface != null && iface.TryGetValue("holes", out o) && o is IEnumerable holes)
                {
                    // Hole groups are summed by their count fields. For example, groups of 4 and 2
                    // add "6 holes".
                    int drill = holes.OfType<Dictionary<string, object>>().Sum(x => Convert.ToInt32(x["count"]));
                    if (drill > 0) bits.Add(drill + " hole" + (drill == 1 ? "" : "s"));
                }
            }
            if ((string)d["type"] == "assembly")
                bits.Add(Count(d, "components", "components") + " components, " + Count(d, "mates", "mates") + " mates");
            // A typical result is "part, size 100 x 50 x 20 mm, Steel, 1.2 kg, 14 features, 30
            // dimensions, 6 holes".
            return string.Join(", ", bits);
        }

        // Number of items in d[key][list]; 0 when either is missing or not a list.
        private static int Count(Dictionary<string, object> d, string key, string list)
        {
            object o;
            if (!d.TryGetValue(key, out o)) return 0;
            var m = o as Dictionary<string, object>;
            if (m == null || !m.TryGetValue(list, out o) || !(o is IEnumerable)) return 0;
            // For example, features holding {"features": [a, b, c]} counts 3. An unavailable
            // entry, which has no such list, counts 0.
            return ((IEnumerable)o).Cast<object>().Count();
        }

    }
}
