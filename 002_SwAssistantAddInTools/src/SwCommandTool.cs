/*
 * Carries out a SOLIDWORKS command by driving its PropertyManager with mouse and keyboard input,
 * for cases where no API call does the job. Execute turns the arguments into a Recipe (a named
 * recipe, or a raw command with the caller's steps) and snapshots the feature names and the
 * solid-body count. It preselects entities on the main thread and posts the command there. Then,
 * from its own thread, it finds each step's controls by name on fresh screenshots and clicks,
 * types or presses keys before confirming with OK. A second snapshot after a rebuild decides
 * whether the expected change happened. A control that cannot be found, or a missing change,
 * returns an error result with a screenshot and the list of steps done.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sw = SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Do a SOLIDWORKS command with SydaVik's cursor, for a command with no API
    /// (or whose API fails): open the command's PropertyManager, drive it step by
    /// step (click a control, type into one, key), press OK and check that the
    /// model changed.
    /// </summary>
    internal sealed class SwCommandTool : SwTool
    {
        public override string Name { get { return "sw_command"; } }
        public override string Description
        {
            get
            {
                return "A SOLIDWORKS command done with SydaVik's cursor when no API tool can do it (API first; this is the way past an API that fails). It preselects 'select' (entity ids, plane/feature names), opens the command's PropertyManager (command = swCommands_e name, e.g. 'InsertSplitFeat', 'Thicken', 'InsertFeatureMoveFace', 'AutoExplodeLine'), runs 'steps' on its controls by name (click / type into / key), confirms with OK and checks that the model changed (expect: new_feature, more_bodies or none). Recipes do known commands in one call: split_body (tool = the plane, surface or sketch that cuts; the body becomes separate bodies), mate (select = the entities, mate_type = the button: Cam, Universal Joint ... - for a mate the API cannot make), auto_explode_lines (assembly with its explode shown). When a step does not go as planned it stops there (the PropertyManager stays open) and returns the screenshot with its controls - finish with ui_action, or press escape to cancel.";
            }
        }
        /// <summary>
        /// Runs off SOLIDWORKS's main thread because it sleeps and sends input while SOLIDWORKS
        /// works; every document call therefore goes through ctx.OnMain or ctx.PostToMain.
        /// </summary>
        public override bool OffMainThread { get { return true; } }
        public override bool RecordsUndo { get { return false; } }

        /// <summary>
        /// command, steps and expect are read only when recipe names no known recipe; select is
        /// also read by the mate recipe, and finish and purpose apply to every call.
        /// </summary>
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("recipe", S.Str("A known command done in one call.", "split_body", "mate", "auto_explode_lines")),
                    ("mate_type", S.Str("mate: the mate's button in the Mate PropertyManager (Cam, Universal Joint, Slot, Hinge, Gear, Rack Pinion, Screw, Width, Symmetric, Profile Center, ...).")),
                    ("tab", S.Str("mate: Standard, Mechanical or Advanced (default: the one that holds mate_type).")),
                    ("tool", S.Str("split_body: the plane / surface / sketch that cuts (name or id).")),
                    ("command", S.Str("swCommands_e name without prefix (or its number), when no recipe fits.")),
                    ("select", S.Arr(S.Str("Entity id, plane or feature name"), "Preselected before the command opens (in order).")),
                    ("steps", S.Arr(
                        S.Obj(S.None,
                            ("click", S.Str("A control's name in the PropertyManager / dialog (e.g. 'Cut Part', 'Reverse Direction').")),
                            ("type", S.Str("Text to type (a value: '2.5mm').")),
                            ("into", S.Str("type: the control to click first (its name) - its text is replaced.")),
                            ("key", S.Str("A key or combination: enter, escape, tab, ctrl+a ...")),
                            ("wait_ms", S.Int("Wait after the step (default 600).")),
                            ("optional", S.Bool("Skip this step when its control is not there."))),
                        "The PropertyManager steps, in order.")),
                    ("finish", S.Str("How to confirm (default ok).", "ok", "none")),
                    ("expect", S.Str("What must change (default new_feature; split_body: more_bodies).", "new_feature", "more_bodies", "none")),
                    ("purpose", S.Str("What this is for (shown with SydaVik's cursor).")));
            }
        }

        // Recipes build the same steps and expectations the caller could give.
        private sealed class Recipe
        {
            /// <summary>
            /// swCommands_e name or number, resolved by UiActionTool.ResolveCommand in Execute.
            /// </summary>
            public string Command;
            /// <summary>
            /// Fallback text shown with each click when the caller gives no purpose.
            /// </summary>
            public string About;
            /// <summary>
            /// Names or ids preselected in order: the first replaces the selection and the rest are
            /// appended.
            /// </summary>
            public List<string> Select = new List<string>();
            public List<Step> Steps = new List<Step>();
            /// <summary>
            /// One of new_feature, more_bodies or none, checked after OK; any other value always
            /// fails.
            /// </summary>
            public string Expect = "new_feature";
        }
        /// <summary>
        /// A step with only Key presses keys. Otherwise the control named by AnyOf, Into or Click
        /// is clicked, Type is typed over its text, and Key follows. A TickRowsUnder step uses only
        /// its row fields and WaitMs.
        /// </summary>
        private sealed class Step
        {
            public string Click, Type, Into, Key;
            public string[] AnyOf;                 // click one of these names (they differ between releases)
            public bool Optional;
            public string TickRowsUnder;           // tick the rows (checkboxes at the left) of the list under this label
            public string RowsRef;                 // the label whose position fixes the row height
            public int Rows;                       // how many rows (0 or less: one per result body)
            /// <summary>
            /// Pause after the step, clamped to 100 to 5000 ms when applied.
            /// </summary>
            public int WaitMs = 600;
        }

        /// <summary>
        /// Named recipes hard-code their command, selection and steps, and throw ToolException when
        /// an input they need is missing. Any other recipe value, including none, falls through to
        /// the raw path, which needs command.
        /// </summary>
        private static Recipe Build(Args a)
        {
            var recipe = a.Str("recipe", null);
            var r = new Recipe();
            if (recipe == "split_body")
            {
                r.Command = "InsertSplitFeat";
                r.Select.Add(a.Str("tool", null) ?? throw new ToolException(
                    "split_body needs tool: the plane, surface or sketch that cuts the body."));
                // AnyOf covers the button's different captions; the 1500 ms pause gives the result
                // list time to appear before the tick step reads it.
                r.Steps.Add(new Step { AnyOf = new[] { "Cut Part", "Cut Body", "Cut" }, WaitMs = 1500 });
                // Then tick every result body in the list under 'Resulting Bodies'.
                r.Steps.Add(new Step { TickRowsUnder = "Resulting Bodies", RowsRef = "Cut Part", Rows = -1, WaitMs = 400 });
                r.Expect = "more_bodies";
                r.About = "Split: the trim tool is preselected, Cut Part makes the pieces, each piece is ticked, OK keeps them as bodies";
                return r;
            }
            if (recipe == "mate")
            {
                r.Command = "Mate";
                r.Select.AddRange(a.StrList("select"));
                // Fewer than two entities fail here, before SOLIDWORKS is touched.
                if (r.Select.Count < 2)
                {
                    throw new ToolException("The mate recipe needs select: the entities to mate (e.g. the cam face, then the follower face).");
                }
                var type = a.Str("mate_type", null) ?? throw new ToolException(
                    "The mate recipe needs mate_type: the mate's button name (Cam, Universal Joint, Slot, Hinge, Gear, Rack Pinion, Screw, Width, Symmetric, Profile Center, Coincident ...).");
                // Without an explicit tab, the mate type picks the tab by a case-insensitive
                // match: "gear" gives Mechanical, "Width" gives Advanced, and "Coincident" gives
                // Standard.
                var tab = a.Str("tab", null) ?? (new[] { "Cam", "Slot", "Hinge", "Gear", "Rack Pinion", "Screw", "Universal Joint" }.Contains(type, StringComparer.OrdinalIgnoreCase)
                    ? "Mechanical"
                    : new[] { "Profile Center", "Symmetric", "Width", "Path Mate", "Linear/Linear Coupler", "Distance", "Angle" }.Contains(type, StringComparer.OrdinalIgnoreCase) ? "Advanced" : "Standard");
                // Only a Standard tab click is optional, so a Mechanical or Advanced tab that
                // never appears stops the run.
                r.Steps.Add(new Step { Click = tab, WaitMs = 700, Optional = tab == "Standard" });   // Standard is open already
                r.Steps.Add(new Step { Click = type, WaitMs = 1200 });
                r.About = type + " mate in the Mate PropertyManager";
                return r;
            }
            if (recipe == "auto_explode_lines")
            {
                r.Command = "AutoExplodeLine";
                // If neither caption appears within 2 seconds, the step is recorded as skipped.
                r.Steps.Add(new Step { AnyOf = new[] { "Select components", "Components" }, Optional = true });
                r.About = "Auto explode lines on the exploded assembly";
                return r;
            }
            r.Command = a.Str("command", null)
                ?? throw new ToolException("Give recipe or command.");
            r.Select.AddRange(a.StrList("select"));
            // Caller steps support click, type, into, key, wait_ms and optional only; AnyOf and
            // row ticking are reserved for recipes.
            foreach (var s in a.Objects("steps"))
            {
                r.Steps.Add(new Step
                {
                    Click = s.Str("click", null), Type = s.Str("type", null), Into = s.Str("into", null), Key = s.Str("key", null),
                    WaitMs = s.Int("wait_ms", 600), Optional = s.Bool("optional", false)
                });
            }
            r.Expect = a.Str("expect", "new_feature");
            return r;
        }

        // ----------------------------------------------------- body-count check

        // The document's feature names and (for a part) its solid bodies.
        private static Dictionary<string, object> Snapshot(ToolContext ctx)
        {
            var doc = ctx.Doc;
            // Feature names are compared by set difference later, so a renamed feature also counts
            // as new.
            var s = new Dictionary<string, object> { ["features"] = Tree.All(doc).Select(f => f.Name).ToList() };
            var pdoc = doc as PartDoc;
            if (pdoc != null)
            {
                // Assemblies and drawings get no "bodies" entry, so more_bodies can pass only on a
                // part.
                s["bodies"] = ((pdoc.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[])?.Length) ?? 0;
            }
            return s;
        }

        /// <summary>
        /// Problems found before the command opens throw ToolException. After it opens, a
        /// ToolException from the steps or a missing change returns an error result instead,
        /// because the PropertyManager may be left open.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ScreenControl.Begin(ctx);
            var recipe = Build(a);
            var id = UiActionTool.ResolveCommand(recipe.Command, out var commandName);
            // Purpose falls back to the recipe's About text, then to the resolved command name.
            var purpose = a.Str("purpose", recipe.About ?? commandName);
            var info = new Dictionary<string, object> { ["command"] = commandName, ["steps_done"] = new List<string>() };
            // done is the same list stored in info, so every step recorded here appears in the
            // result.
            var done = (List<string>)info["steps_done"];
            var before = (Dictionary<string, object>)ctx.OnMain(() => Snapshot(ctx));
            int trimBodies = 0;
            if (a.Str("recipe", null) == "split_body")
            {
                // Asks the API which bodies the tool would produce, without creating a feature;
                // the selection is cleared before and after so that the preselection below starts
                // empty.
                trimBodies = (int)ctx.OnMain(() => { var doc = ctx.Doc; doc.ClearSelection2(true);
                    Feat.SelectRef(ctx, doc, recipe.Select[0], false, 0);
                    var parts = doc.FeatureManager.PreSplitBody2() as object[];   // the bodies the cut would make
                    doc.ClearSelection2(true); return parts == null ? 0 : parts.Length; });
            }
            // Fewer than two predicted pieces means nothing would be split, so the command is
            // never opened; trimBodies also sets how many rows the tick step clicks.
            if (a.Str("recipe", null) == "split_body" && trimBodies < 2)
            {
                throw new ToolException("'" + recipe.Select[0] + "' does not cut any body into pieces.");
            }
            if (recipe.Select.Count > 0)
            {
                ctx.OnMain(() =>
                {
                    var doc = ctx.Doc;
                    doc.ClearSelection2(true);
                    for (int i = 0; i < recipe.Select.Count; i++)
                    {
                        // Assemblies and parts resolve names through different selectors; i > 0
                        // appends each later item to the selection.
                        if (doc is AssemblyDoc) Asm.SelectRef(ctx, doc, recipe.Select[i], i > 0, 0);
                        else Feat.SelectRef(ctx, doc, recipe.Select[i], i > 0, 0);
                    }
                    return (object)null;
                });
            }

            // Run the command on SOLIDWORKS's thread, then drive its PropertyManager
            // with SydaVik's input.
            ScreenControl.RequireSwInFront();
            ScreenControl.TakeStep();
            // Unlike the OnMain calls above, the command is posted, and this thread then sleeps
            // 1500 ms before looking for controls. If the document's RunCommand returns false, the
            // application's RunCommand is tried; an exception is only logged, so a command that
            // never opens shows up as a missing control.
            ctx.PostToMain(() =>
            {
                try
                {
                    if (!ctx.Doc.Extension.RunCommand((int)id, "")) { ctx.App.RunCommand((int)id, ""); }
                }
                catch (Exception ex) { Log.Error("sw_command " + commandName, ex); }
            });
            Thread.Sleep(1500);
            done.Add("opened " + commandName);
            try
            {
                foreach (var step in recipe.Steps)
                {
                    // Fresh screenshot before each step, since the previous step may have changed
                    // the page.
                    ScreenControl.Shot(1400, new Dictionary<string, object>());
                    if (step.TickRowsUnder != null)
                    {
                        // Wait for SOLIDWORKS to list the result bodies under 'Resulting Bodies'.
                        Thread.Sleep(500);
                        ScreenControl.Shot(1400, new Dictionary<string, object>());
                        string _;
                        var under = ScreenControl.ControlPoint(step.TickRowsUnder, out _);
                        var refPt = ScreenControl.ControlPoint(step.RowsRef, out _);
                        // The row pitch is the vertical gap between the label and the reference
                        // control, at least 8 px. For example, label y=400 and Cut Part y=380 give
                        // pitch 20, so ticks land at x = label.X − 31 and y = 430, 444, 458 for
                        // three rows.
                        double pitch = Math.Max(8, Math.Abs(under.Y - refPt.Y));
                        // Rows of 0 or less use the PreSplitBody2 count; that count stays 0
                        // outside split_body, so no row is ticked there.
                        int rows = step.Rows > 0 ? step.Rows : trimBodies;
                        for (int i = 0; i < rows; i++)
                        {
                            // The tick boxes sit at the left, under the label: the 1st row about 1.5 pitches under, each next one 0.7 of a pitch further down.
                            var p = new Point((int)Math.Round(under.X - 1.56 * pitch), (int)Math.Round(under.Y + pitch * (1.52 + 0.7 * i)));
                            Click(p, purpose);
                            done.Add("ticked row " + (i + 1) + " under " + step.TickRowsUnder);
                            Thread.Sleep(250);
                        }
                        Thread.Sleep(Math.Max(100, Math.Min(5000, step.WaitMs)));
                        continue;
                    }
                    // A key-only step presses its keys without looking for a control.
                    if (step.Key != null && step.Click == null && step.AnyOf == null && step.Type == null)
                    { Keys(step.Key); done.Add("key " + step.Key); }
                    else
                    {
                        var target = step.Into ?? step.Click;
                        // AnyOf takes precedence over Into and Click. With no name at all, the
                        // wait loop exits at once and only Type and Key apply.
                        var names = step.AnyOf ?? (target != null ? new[] { target } : new string[0]);
                        // Wait for a page that is still being built: up to 2 seconds
                        // for an optional step, 8 for the others.
                        Point? at = null;
                        string desc = null;
                        var deadline = DateTime.UtcNow.AddSeconds(step.Optional ? 2 : 8);
                        while (true)
                        {
                            // Names are tried in order and the first found wins; a ToolException
                            // from ControlPoint means the name was not found.
                            foreach (var name in names)
                            {
                                try
                                {
                                    at = ScreenControl.ControlPoint(name, out desc);
                                    break;
                                }
                                catch (ToolException) { }
                            }
                            // A non-optional step retries about every 700 ms, with a new
                            // screenshot each time, for up to 8 seconds.
                            if (at.HasValue || names.Length == 0 || DateTime.UtcNow > deadline)
                            {
                                break;
                            }
                            Thread.Sleep(700);
                            ScreenControl.Shot(1400, new Dictionary<string, object>());
                        }
                        if (!at.HasValue && names.Length > 0)
                        {
                            // continue also skips this step's WaitMs pause.
                            if (step.Optional) { done.Add("skipped " + string.Join("/", names) + " (not there)"); continue; }
                            throw new ToolException("The control '" + string.Join("' / '", names) + "' is not in the " + commandName + " PropertyManager.");
                        }
                        if (at.HasValue)
                        {
                            Click(at.Value, purpose);
                            done.Add("clicked " + desc);
                        }
                        if (step.Type != null)
                        {
                            // Ctrl+A after the click selects the control's existing text, so the
                            // typed value replaces it.
                            Keys("ctrl+a");
                            ScreenControl.TypeText(step.Type);
                            done.Add("typed '" + step.Type + "'");
                        }
                        // A Key given together with a control is pressed after the click and the
                        // typing, for example enter to commit a typed value.
                        if (step.Key != null)
                        { Keys(step.Key); done.Add("key " + step.Key); }
                    }
                    Thread.Sleep(Math.Max(100, Math.Min(5000, step.WaitMs)));
                }

                // finish "none" leaves the PropertyManager open and goes straight to the change
                // check.
                if (a.Str("finish", "ok") == "ok")
                {
                    ScreenControl.Shot(1400, new Dictionary<string, object>());   // to find the OK button
                    Point? ok = null;
                    // Both captions are tried; if neither is found, Enter is pressed instead and
                    // "OK" is still recorded.
                    foreach (var n in new[] { "OK", "OK (Enter)" })
                    {
                        try { string _; ok = ScreenControl.ControlPoint(n, out _); break; }
                        catch (ToolException) { }
                    }
                    if (ok.HasValue) Click(ok.Value, purpose);
                    else Keys("enter");
                    done.Add("OK");
                    Thread.Sleep(1500);
                }
            }
            catch (ToolException ex)
            {
                // Only ToolException becomes an error result; other exceptions propagate.
                return Failed(ctx, info, ex.Message);
            }

            // Did the model change the way the recipe expects?
            var after = (Dictionary<string, object>)ctx.OnMain(() =>
            {
                // A failed rebuild is ignored, so the comparison still runs.
                try { ctx.Doc.ForceRebuild3(false); } catch { }
                return Snapshot(ctx);
            });
            var added = ((List<string>)after["features"]).Except((List<string>)before["features"]).ToList();
            info["new_features"] = added;
            if (after.ContainsKey("bodies")) info["bodies"] = new object[] { before["bodies"], after["bodies"] };
            // expect none always passes. more_bodies needs a higher count after than before, so 1
            // then 2 passes.
            var changed = recipe.Expect == "none"
                || (recipe.Expect == "new_feature" && added.Count > 0)
                || (recipe.Expect == "more_bodies" && after.ContainsKey("bodies") && (int)after["bodies"] > (int)before["bodies"]);
            if (!changed)
            {
                return Failed(ctx, info, recipe.Expect == "more_bodies"
                    ? "The body was not split (still " + after["bodies"] + " bodies)."
                    : "No new feature appeared.");
            }
            info["done"] = true;
            return ToolResult.Data(info);
        }

        /// <summary>
        /// Sets done false and the problem, then returns the screenshot result built with info, or
        /// info alone if the shot fails; either way the result is flagged as an error.
        /// </summary>
        private static ToolResult Failed(ToolContext ctx, Dictionary<string, object> info, string why)
        {
            info["done"] = false;
            info["problem"] = why;
            ToolResult shot = null;
            try { shot = ScreenControl.Shot(1400, info); } catch { }
            info["next"] = "The screenshot shows where it stopped (the PropertyManager may still be open): finish with ui_action using the controls listed, or press escape to cancel.";
            var r = shot ?? ToolResult.Data(info);
            r.IsError = true;
            return r;
        }

        // ------------------------------------------------------------- helpers

        private static void Click(Point p, string purpose)
        {
            // Waits, requires SOLIDWORKS under the point and shows the move, then presses and
            // releases the left button there and moves the pointer back to where it was before
            // marking the input.
            ScreenControl.WaitForEngineerIdle();
            ScreenControl.RequireSwAt(p, "control");
            RaveCursor.GlideTo(p, purpose ?? "", 260);      // show the move on the Rave cursor
            ScreenControl.TakeStep();                        // right before the click
            var back = ScreenControl.Pointer();              // to put the pointer back afterwards
            ScreenControl.MoveTo(p);
            Thread.Sleep(60);
            ScreenControl.Button("left", true);
            ScreenControl.Button("left", false);
            Thread.Sleep(40);
            ScreenControl.MoveTo(back);
            ScreenControl.MarkOurInput();
        }

        /// <summary>
        /// Parses a combination such as "ctrl+a" and presses it, between the same TakeStep and
        /// MarkOurInput calls that Click uses.
        /// </summary>
        private static void Keys(string combo)
        {
            ScreenControl.TakeStep();
            ScreenControl.PressCombo(ScreenControl.ParseCombo(combo));
            ScreenControl.MarkOurInput();
        }
    }
}
