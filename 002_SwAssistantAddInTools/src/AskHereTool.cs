/*
 * Implements the ask_here tool. On the SOLIDWORKS main thread it clears the selection, selects
 * whatever the arguments name, works out a model point to anchor on, zooms to the selection and
 * converts that point to a screen position. Back on the calling thread it shows AskBubble there,
 * blocks until the bubble closes, then turns the Answer into a result dictionary. If the engineer
 * answered after dragging the arrow, a second main-thread call looks up the face under the new
 * position; a pasted screenshot is attached as PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Ask the engineer about a SPECIFIC place: the cursor is put on the entity
    /// (highlighted, zoomed to), a chat bubble appears AT the cursor, the question's
    /// answer - text, a quick reply, a pasted screenshot, or an ARROW DRAG to the
    /// right spot - comes back.
    /// </summary>
    internal sealed class AskHereTool : SwTool
    {
        public override string Name => "ask_here";

        public override string Description =>
            "Ask the engineer a question about a SPECIFIC PLACE, right there in SOLIDWORKS: your cursor " +
            "points at the face/edge/feature/component (highlighted, zoomed) and a chat bubble at the " +
            "cursor shows your question. The engineer answers in the bubble - text, one of your quick " +
            "replies, a pasted screenshot - and can DRAG your arrow to the right spot if you pointed at " +
            "the wrong one; you get back what is under the new position (a face id). Waits for the answer. " +
            "Use it for 'this edge or that one?', 'where should the opening go?', 'is this the mounting " +
            "face?'. For values and decisions not tied to a place use ask_user in the plan.";

        public override ToolRisk Risk => ToolRisk.Read;       // highlighting is not undoable
        /// <summary>
        /// Execute runs off the main thread so it can block on the bubble; every model access here
        /// goes through ctx.OnMain.
        /// </summary>
        public override bool OffMainThread => true;
        public override bool RecordsUndo => false;

        public override Dictionary<string, object> Schema => S.Obj(new[] { "question" }, new[]
        {
            ("question", S.Str("One short, direct question about the place you point at.")),
            ("entity_ids", S.Arr(S.Str("Face/edge id"), "What to point at (from find_entities).")),
            ("feature", S.Str("Or a feature / sketch name.")),
            ("component", S.Str("Or an assembly component instance name.")),
            ("options", S.Arr(S.Str("Quick reply"), "Up to 4 one-click answers, e.g. ['Yes', 'No, the opposite face'].")),
            ("timeout_s", S.Int("How long to wait for the engineer (default 240, max 900)."))
        });

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            string question = a.ReqStr("question");

            Point tip = Point.Empty;
            List<string> what = new List<string>();

            ctx.OnMain(() =>
            {
                ModelDoc2 doc = ctx.Doc;
                double[] place = null;

                // Starts from an empty selection so only what this call names is highlighted and
                // zoomed to.
                doc.ClearSelection2(true);

                List<string> ids = a.StrList("entity_ids");
                if (ids.Count > 0)
                {
                    // The ids are selected first; the feature and component below append to them
                    // instead of replacing them.
                    ctx.Entities.Select(doc, ids, false, 0);
                    what.AddRange(ids);

                    // Where to draw the bubble: on the (first) entity.
                    object o = ctx.Entities.Resolve(doc, ids[0]);
                    // Only the first id decides the anchor. For a face it is the centre of its
                    // bounding box (GetBox gives min x, y, z then max x, y, z): a box from 0,0,0
                    // to 0.1,0.2,0 anchors at 0.05,0.1,0.
                    Face2 f = o as Face2;
                    double[] box = f != null ? U.Arr(f.GetBox()) : null;
                    if (box != null)
                        place = new[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
                    else if (o is Edge e)
                    {
                        // For an edge the anchor is the midpoint between its start and end points,
                        // which for a closed edge is the start point itself.
                        CurveParamData cp = e.GetCurveParams3();
                        double[] s = U.Arr(cp.StartPoint), en = U.Arr(cp.EndPoint);
                        if (s != null && en != null)
                            place = new[] { (s[0] + en[0]) / 2, (s[1] + en[1]) / 2, (s[2] + en[2]) / 2 };
                    }
                }

                string feature = a.Str("feature");
                // An unknown feature name aborts the call with a ToolException before any bubble
                // is shown; a found one is selected, appending when something is already selected.
                if (!string.IsNullOrEmpty(feature))
                {
                    (Tree.Find(doc, feature) ?? throw new ToolException("Feature '" + feature + "' not found.")).Select2(what.Count > 0, 0);
                    what.Add(feature);
                }

                string component = a.Str("component");
                if (!string.IsNullOrEmpty(component))
                {
                    // A component needs an assembly as the active document; either failed check
                    // throws before the bubble appears.
                    AssemblyDoc asm = doc as AssemblyDoc ?? throw new ToolException("'component' needs an assembly as the active document.");
                    Component2 c = Asm.Find(asm, component) ?? throw new ToolException("Component '" + component + "' not found.");
                    c.Select4(what.Count > 0, null, false);
                    what.Add(component);

                    double[] p = Asm.Position(c);
                    // The component's position anchors the bubble only when no entity gave a
                    // place.
                    if (place == null && p != null)
                        place = new[] { p[0] / 1000, p[1] / 1000, p[2] / 1000 };   // mm -> m
                }

                // A failed zoom is ignored; the question is still asked.
                if (what.Count > 0)
                    try { doc.ViewZoomToSelection(); } catch { }
                doc.GraphicsRedraw2();

                // Falls back from the projected anchor to the centre of the view, then to wherever
                // the mouse currently is.
                tip = (place != null ? ViewMath.ToScreen(ctx.App, doc, place) : null) ?? ViewMath.ViewCenter(doc) ?? Cursor.Position;
                return null;
            });

            RaveCursor.Hide();

            // Clamps timeout_s to 10–900 seconds, default 240: 5 becomes 10, 2000 becomes 900.
            int timeout = Math.Max(10, Math.Min(900, a.Int("timeout_s", 240)));
            AskBubble.Answer answer = AskBubble.Ask(tip, question, a.StrList("options"), timeout);

            Dictionary<string, object> d = new Dictionary<string, object>
            {
                ["question"] = question,
                ["pointed_at"] = what,
            };

            // Timeout and dismissal give a no_answer hint instead of an answer. A textless answer
            // only gets through when the arrow moved or a screenshot was pasted, so the
            // placeholder names whichever applies, preferring the move.
            if (answer.TimedOut)
                d["no_answer"] = "The engineer did not answer in the bubble in time. Ask in the chat (ask_user / your reply) instead.";
            else if (answer.Dismissed)
                d["no_answer"] = "The engineer closed the bubble without answering. Ask in the chat (ask_user / your reply) instead.";
            else
                d["answer"] = answer.Text.Length > 0 ? answer.Text :
                              (answer.Moved ? "(no text - the engineer moved your arrow: see moved_to)"
                                             : "(see the attached screenshot)");

            if (answer.Moved && answer.Answered)
            {
                // The face lookup runs on the main thread at the arrow's final screen point; any
                // exception counts as nothing found.
                object under = ctx.OnMain(() => { try { return ViewMath.FaceAt(ctx, ctx.Doc, answer.Tip); } catch { return null; } });
                d["moved"] = true;
                if (under is Dictionary<string, object> hit)
                    d["moved_to"] = hit;
                else
                    d["moved_to_note"] = "The engineer moved the arrow, but no model face is under it there (empty space or a toolbar).";
            }

            ToolResult r = ToolResult.Data(d);
            // The screenshot travels as an image alongside the data, not inside the dictionary.
            if (answer.ImagePng != null) r.AddPng(answer.ImagePng);
            return r;
        }
    }
}
