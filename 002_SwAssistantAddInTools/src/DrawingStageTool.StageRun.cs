/*
 * Holds the shared state of one run through the drawing stages and the helpers the stages call on
 * it. RunTool executes a named tool with runCtx, logs the step, parses any JSON object reply, and
 * records failures in problems. TryTool turns those failures into plain step notes. ForEachSheet
 * visits every sheet and then reactivates firstSheet, and both ApplyOnSheets and FinishViews rely
 * on it. PlaceItems sends a filtered set of dimension items to drawing_dimension_plan and gathers
 * what was placed and what was not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// One call runs every stage of the drawing method, in the right order.
    internal sealed partial class DrawingStageTool : SwTool
    {
        private sealed partial class StageRun
        {
            public DrawingDoc drw;
            public Dictionary<string, SwTool> tools;
            public ToolContext runCtx;
            public StepClock clock;
            /// <summary>
            /// Notes of completed work, added by RunTool, TryTool and FinishViews; problems holds
            /// the messages from failed tool calls.
            /// </summary>
            public List<string> steps;
            public List<string> problems;
            public string[] sheets;
            public string original;
            public string firstSheet;
            public Dictionary<string, string> datumEntity;
            public string bEntity;
            public List<Args> items;
            public List<object> placed;
            public List<object> notPlaced;
            public ModelDoc2 model;
            public ToolContext ctx;
            public Args spec;
            public bool dimxpert;
            public List<Args> sheetSpecs;
            public ModelDoc2 doc;
            public List<object> emptyCuts;
            public string[] featureKinds;
            public string mainSheet;
            public List<object> failures;
            public int annotations;
            public HashSet<string> codes;
            public string stage;
            public HashSet<string> reported;
            public Args env;

            /// <summary>
            /// True when any view that references a model document sits on sheet n, with the sheet
            /// name compared ignoring case.
            /// </summary>
            internal bool SheetHasModelViews(string n)
            {
                return Dwg.AllViews(drw).Any(v =>
                    v.ReferencedDocument != null &&
                    string.Equals(DrawingDimensionPlanTool.SheetOf(v), n, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Returns null only when the tool throws, after the note and error message are added
            /// to problems. On success the clock is marked and the note goes into steps before the
            /// reply is read, so a success is logged even if its reply cannot be parsed.
            /// </summary>
            internal Dictionary<string, object> RunTool(string tool, Dictionary<string, object> args, string note)
            {
                try
                {
                    ToolResult result = tools[tool].Execute(runCtx, new Args(args));
                    clock.Mark(tool);
                    steps.Add(note);
                    // Only the first content entry whose type is "text" is looked at; any others
                    // are ignored.
                    string text = result.Content
                        .Where(c => Equals(c["type"], "text"))
                        .Select(c => c["text"] as string)
                        .FirstOrDefault();
                    try
                    {
                        // Leading whitespace is allowed. Text that is not a JSON object, or fails
                        // to parse, yields an empty dictionary, so a non-null result still means
                        // the tool ran.
                        return text != null && text.TrimStart().StartsWith("{")
                            ? Json.ParseObject(text)
                            : new Dictionary<string, object>();
                    }
                    catch
                    {
                        return new Dictionary<string, object>();
                    }
                }
                catch (ToolException ex)
                {
                    problems.Add(note + ": " + ex.Message);
                }
                catch (Exception ex)
                {
                    problems.Add(note + ": SOLIDWORKS error " + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Failures added during this call are moved out of problems into steps, prefixed
            /// "tried, not done:". The result is still null on failure. For example, with 2
            /// problems before the call and 1 new one, Skip(2) picks the new one and RemoveRange(2,
            /// 1) drops it.
            /// </summary>
            internal Dictionary<string, object> TryTool(string tool, Dictionary<string, object> args, string note)
            {
                int before = problems.Count;
                Dictionary<string, object> result = RunTool(tool, args, note);
                if (problems.Count > before)
                {
                    steps.AddRange(problems.Skip(before).Select(p => "tried, not done: " + p));
                    problems.RemoveRange(before, problems.Count - before);
                }
                return result;
            }

            internal void ForEachSheet(Action<string> act)
            {
                // With zero or one sheet, act runs once with original and no sheet is activated.
                if (sheets.Length <= 1)
                {
                    act(original);
                    return;
                }
                try
                {
                    foreach (string sheetName in sheets)
                    {
                        drw.ActivateSheet(sheetName);
                        act(sheetName);
                    }
                }
                finally
                {
                    // Runs even when act throws, so the drawing is always left on firstSheet after
                    // a multi-sheet pass.
                    drw.ActivateSheet(firstSheet);
                }
            }

            /// <summary>
            /// Builds a SheetPass bound to this run and the reason, then calls its Apply once per
            /// sheet.
            /// </summary>
            internal void ApplyOnSheets(string why)
            {
                SheetPass pass = new SheetPass();
                pass.run = this;
                pass.why = why;
                ForEachSheet(pass.Apply);
            }

            /// <summary>
            /// Tidies each sheet's views and tallies the results. Every drawing call is wrapped on
            /// its own, so a failing view or note does not stop the rest. Summary lines are added
            /// to steps only when their totals are non-zero.
            /// </summary>
            internal void FinishViews(string why)
            {
                int lines = 0;
                int marks = 0;
                List<string> labels = new List<string>();
                ForEachSheet(sheetName =>
                {
                    // Only views of part documents get centre-mark dedupe and centrelines. ToList
                    // takes a snapshot before the drawing is changed.
                    foreach (View view in Dwg.Views(drw).Where(x => x.ReferencedDocument is PartDoc).ToList())
                    {
                        try
                        {
                            marks += Layout.DedupeCenterMarks(drw, view);
                        }
                        catch
                        {
                        }
                        try
                        {
                            double[] m = U.Arr(view.ModelToViewTransform.ArrayData);
                            // Centrelines are added only when one of entries 2, 5 or 8 of the
                            // transform has a magnitude within 0.001 of 1. For example, 0.9995
                            // passes and 0.7071 does not.
                            if (new[] { m[2], m[5], m[8] }.Any(z => Math.Abs(Math.Abs(z) - 1d) < 0.001))
                                lines += Layout.AddCenterlines(drw, view);
                        }
                        catch
                        {
                        }
                    }

                    foreach (View v in Dwg.Views(drw))
                    {
                        // Picks notes on this view that contain "SCALE " and are not view labels.
                        // Annotations are queried again for each view.
                        var scaleNotes = Layout.Annotations(drw, false).Where(x =>
                            x.View == v.GetName2() &&
                            x.Kind == "note" &&
                            (x.Text ?? "").Contains("SCALE ") &&
                            !Layout.IsViewLabel(x));
                        foreach (Layout.Ann ann in scaleNotes)
                        {
                            try
                            {
                                Note note = ann.A.GetSpecificAnnotation() as Note;
                                if (note == null)
                                    continue;
                                string oldText = note.GetText() ?? "";
                                // Matches text such as "SCALE 1:2" or "SCALE 1 : 2.5" and puts in
                                // the text that Layout builds from the view's ScaleDecimal. A note
                                // is written and logged only when its text actually changes.
                                string newText = Regex.Replace(oldText,
                                    "SCALE \\d+(?:\\.\\d+)?\\s*:\\s*\\d+(?:\\.\\d+)?",
                                    "SCALE " + Layout.Text(Layout.Standard(v.ScaleDecimal)));
                                if (newText != oldText)
                                {
                                    note.SetText(newText);
                                    labels.Add(v.GetName2() + " label now reads " + newText);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    try
                    {
                        labels.AddRange(Layout.PlaceViewLabels(drw));
                    }
                    catch
                    {
                    }
                });
                if (lines > 0)
                    steps.Add(string.Format("centre lines on {0} axis(es) seen from the side ({1})", lines, why));
                if (marks > 0)
                    steps.Add(string.Format("{0} doubled centre mark(s) removed ({1})", marks, why));
                if (labels.Count > 0)
                    steps.Add("view labels under their views: " + string.Join("; ", labels));
            }

            internal string DatumEntityOf(string l)
            {
                string entity;
                // An unknown label gives null instead of throwing.
                if (!datumEntity.TryGetValue(l, out entity))
                    return null;
                return entity;
            }

            internal bool HasDatum(string l)
            {
                return datumEntity.ContainsKey(l);
            }

            /// <summary>
            /// True for an item of kind "locate" whose origin is bEntity and whose origin_2 is
            /// missing or blank.
            /// </summary>
            internal bool LocatesFromBaseOnly(Args i)
            {
                return i.Str("kind", null) == "locate" &&
                       i.Str("origin", null) == bEntity &&
                       string.IsNullOrWhiteSpace(i.Str("origin_2", null));
            }

            /// <summary>
            /// Sends every item the predicate selects in a single drawing_dimension_plan call; with
            /// none selected, nothing is called.
            /// </summary>
            internal void PlaceItems(Func<Args, bool> mine, string what)
            {
                List<Args> chosen = items.Where(mine).ToList();
                if (chosen.Count == 0)
                    return;
                Dictionary<string, object> result = RunTool("drawing_dimension_plan",
                    new Dictionary<string, object>
                    {
                        ["items"] = chosen.Select(i => (object)i.Raw).ToList()
                    },
                    string.Format("{0} ({1} item(s))", what, chosen.Count));
                // A failed call is already recorded in problems by RunTool, so nothing is
                // collected from it.
                if (result == null)
                    return;
                object value;
                // Entries from the reply's items and not_placed lists are appended to the run-wide
                // lists, so they build up across calls.
                if (result.TryGetValue("items", out value) && value is System.Collections.IEnumerable placedItems)
                {
                    foreach (object item in placedItems)
                        placed.Add(item);
                }
                if (result.TryGetValue("not_placed", out value) && value is System.Collections.IEnumerable missedItems)
                {
                    foreach (object item in missedItems)
                        notPlaced.Add(item);
                }
                try
                {
                    // firstSheet is reactivated in case the tool left another sheet active; an
                    // error here is ignored.
                    drw.ActivateSheet(firstSheet);
                }
                catch
                {
                }
            }
        }
    }
}
