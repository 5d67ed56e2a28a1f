/*
 * Performs one step in the SOLIDWORKS window and returns a fresh screenshot of the result. Execute
 * either resolves a swCommands_e command and posts it to the main thread, or waits for the
 * engineer to go idle, checks that SOLIDWORKS is in front, spends one step and drives the pointer,
 * buttons, wheel or keyboard through ScreenControl. For pointer actions other than move and point,
 * the engineer's pointer position is saved first and restored after the input. Each path ends with
 * a clamped wait and a screenshot, or with the bare info dictionary if the screenshot throws a
 * ToolException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.swcommands;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>One deliberate step in the SOLIDWORKS window: move the engineer's real cursor to an on-screen control,
    /// click, double-click, right-click, drag, scroll, type or press keys, and hand back a fresh screenshot to decide
    /// the next step with. The point is that SydaVik acts exactly the way the engineer does — hover to see what he
    /// would see, click, then read the result.</summary>
    internal sealed class UiActionTool : SwTool
    {
        public override string Name { get { return "ui_action"; } }
        public override string Description { get { return
@"CURSOR CONTROL (fallback only - the API tools are faster and exact). One step in the SOLIDWORKS window, then returns a new screenshot. action: command (open a SOLIDWORKS command/PropertyManager by swCommands_e name, e.g. 'Fillet' - start here instead of hunting icons), click / double_click / right_click / scroll / move (hover) on a CONTROL BY NAME (control: an id or name from the screenshot's 'controls' list - prefer this, it is exact) or at [x,y], drag from [x,y] to [x,y], type text into the focused field, key (enter, escape, tab, ctrl+z, ...), point (only show the engineer where something is - SydaVik's cursor goes there with your 'purpose' as its label, nothing is clicked). Coordinates are pixels of the LATEST ui_screenshot/ui_action image. SydaVik acts with its own on-screen cursor; the engineer's pointer is put back afterwards. Only SOLIDWORKS windows can be targeted; it waits while the engineer is using the mouse; 120 actions per 10 minutes. Check every returned screenshot before the next step; press escape and stop if the screen is not what you expected."; } }
        public override ToolRisk Risk { get { return ToolRisk.Modify; } }
        public override bool OffMainThread { get { return true; } }
        public override bool RecordsUndo { get { return false; } }

        public override Dictionary<string, object> Schema
        {
            get { return S.Obj("action",
                S.P("action", S.Str("The step.", "command", "click", "double_click", "right_click", "drag",
                    "scroll", "move", "point", "type", "key")),
                S.P("control", S.Str("click/double_click/right_click/scroll/move/point: a control from the last screenshot's 'controls' - its id ('c7') or name ('Draft'). Use instead of 'at'.")),
                S.P("command", S.Str("command: swCommands_e name without prefix (e.g. 'Fillet', 'Extrude', 'Options') or its number.")),
                S.P("at", S.Arr(S.Num(), "click/double_click/right_click/scroll/move: [x, y] in screenshot pixels.")),
                S.P("from", S.Arr(S.Num(), "drag: start [x, y].")),
                S.P("to", S.Arr(S.Num(), "drag: end [x, y].")),
                S.P("text", S.Str("type: text for the focused field (\\n = Enter).")),
                S.P("keys", S.Str("key: e.g. 'enter', 'escape', 'tab', 'ctrl+z', 'shift+tab', 'delete', 'f5'.")),
                S.P("notches", S.Int("scroll: wheel notches, positive = up/zoom in (default 3).")),
                S.P("wait_ms", S.Int("Wait before the result screenshot (default 700, max 5000).")),
                S.P("purpose", S.Str("What this step is for (shown to the engineer)."))); }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Runs before any other ScreenControl call in this method, so every later check and
            // step sees this call's context.
            ScreenControl.Begin(ctx);
            string action = a.ReqStr("action");
            // Collects what was actually done, for example the control label, coordinates or typed
            // length. It is attached to the screenshot or returned on its own if the screenshot
            // fails.
            var info = new Dictionary<string, object> { ["action"] = action };
            string purpose = a.Str("purpose", null);
            if (purpose != null) info["purpose"] = purpose;

            if (action == "command")
            {
                // An unknown name throws here, before SOLIDWORKS is checked or a step is spent.
                // The command path skips the idle wait because it moves no pointer.
                string name; int id = ResolveCommand(a.ReqStr("command"), out name);
                ScreenControl.RequireSwInFront();
                ScreenControl.TakeStep();
                // The command is queued, not awaited, so a failure is only logged and the result
                // still reports the command as issued.
                ctx.PostToMain(() => { try { ctx.App.RunCommand(id, ""); } catch (Exception ex) { Log.Error("RunCommand " + name, ex); } });
                info["command"] = name;
            }
            else
            {
                // Parsing the keys before the idle wait means a malformed combo fails without
                // consuming a step; combo stays null for every other action.
                var combo = action == "key" ? ScreenControl.ParseCombo(a.ReqStr("keys")) : null; // validate early
                ScreenControl.WaitForEngineerIdle();
                ScreenControl.RequireSwInFront();
                switch (action)
                {
                    case "click": case "point": case "double_click": case "right_click": case "move": case "scroll":
                        Point at;
                        string controlName = a.Str("control", null);
                        // An empty control string counts as absent and falls through to the "at"
                        // coordinates.
                        if (controlName != null && controlName.Length > 0)
                        {
                            string controlLabel;
                            at = ScreenControl.ControlPoint(controlName, out controlLabel);
                            info["control"] = controlLabel;
                        }
                        else
                        {
                            at = ScreenControl.ToScreen(a.Vec("at", null), "at");
                            info["at"] = a.Vec("at", null);
                        }
                        // The resolved screen point is checked even when it came from a named
                        // control.
                        ScreenControl.RequireSwAt(at, "at");
                        RaveCursor.GlideTo(at, a.Str("purpose", ""), 260);    // SydaVik's cursor arrives first…
                        // Point only moves the separate cursor; it spends no step and leaves the
                        // real pointer untouched.
                        if (action == "point") { info["pointing"] = true; break; } // …and only points, clicks nothing
                        ScreenControl.TakeStep();
                        // The pointer position is captured after the glide but before the real
                        // pointer moves, so it is the engineer's own position that gets restored.
                        Point park = ScreenControl.Pointer();             // …so the engineer's is back while actions run.
                        ScreenControl.MoveTo(at);
                        Thread.Sleep(60);                                 // let the UI see a hover first
                        if (action == "scroll") ScreenControl.Wheel(a.Int("notches", 3));
                        else if (action != "move")
                        {
                            string btn = action == "right_click" ? "right" : "left";
                            int clicks = action == "double_click" ? 2 : 1;
                            // A double click is two down/up pairs, each followed by a 40 ms pause.
                            for (int i = 0; i < clicks; i++) { ScreenControl.Button(btn, true); ScreenControl.Button(btn, false); Thread.Sleep(40); }
                        }
                        // Move deliberately leaves the pointer on the target so the hover state
                        // remains visible in the screenshot.
                        if (action != "move") { Thread.Sleep(40); ScreenControl.MoveTo(park); }
                        break;
                    case "drag":
                        Point from = ScreenControl.ToScreen(a.Vec("from", null), "from");
                        Point to = ScreenControl.ToScreen(a.Vec("to", null), "to");
                        ScreenControl.RequireSwAt(from, "from");
                        ScreenControl.RequireSwAt(to, "to");
                        ScreenControl.TakeStep();
                        RaveCursor.GlideTo(from, a.Str("purpose", ""), 260);    // the cursor grabs at "from" first
                        Point dragPark = ScreenControl.Pointer();
                        ScreenControl.MoveTo(from);
                        Thread.Sleep(60);
                        ScreenControl.Button("left", true);
                        // The drag is interpolated in 12 integer steps of 25 ms each. Example:
                        // from (100,200) to (220,260), i=1 gives (110,205) and i=12 gives exactly
                        // (220,260).
                        for (int i = 1; i <= 12; i++) { ScreenControl.MoveTo(new Point(from.X + (to.X - from.X) * i / 12, from.Y + (to.Y - from.Y) * i / 12)); Thread.Sleep(25); }
                        ScreenControl.Button("left", false);
                        RaveCursor.GlideTo(to, a.Str("purpose", ""), 60);  // …and drops at "to"
                        Thread.Sleep(40);
                        ScreenControl.MoveTo(dragPark);
                        info["from"] = a.Vec("from", null); info["to"] = a.Vec("to", null);
                        break;
                    case "type":
                        string text = a.ReqStr("text");
                        // The length check comes before TakeStep, so rejected text does not use up
                        // a step.
                        if (text.Length > 500) throw new ToolException("type: at most 500 characters per step.");
                        ScreenControl.TakeStep();
                        ScreenControl.TypeText(text);
                        info["typed_chars"] = text.Length;
                        break;
                    case "key":
                        ScreenControl.TakeStep();
                        ScreenControl.PressCombo(combo);
                        info["keys"] = a.Str("keys", null);
                        break;
                    default:
                        throw new ToolException("Unknown action '" + action + "'.");
                }
                // Every non-command action reaches this line, including point.
                ScreenControl.MarkOurInput();
            }
            // wait_ms is clamped to the range 100 to 5000. For example, 0 becomes 100, 9000
            // becomes 5000, and an omitted value uses 700.
            Thread.Sleep(Math.Max(100, Math.Min(5000, a.Int("wait_ms", 700))));
            // Only a ToolException from the screenshot is caught; the action already happened, so
            // the info is still returned along with the remaining step count.
            try { return ScreenControl.Shot(1400, info); }
            catch (ToolException ex) { info["screenshot_error"] = ex.Message; info["actions_left"] = ScreenControl.StepsLeft(); return ToolResult.Data(info); }
        }

        /// <summary>"Fillet", "swCommands_FilletExtrusion1", "FilletExtrusion" or a raw number → the swCommands_e value.</summary>
        internal static int ResolveCommand(string text, out string name)
        {
            // Surrounding whitespace is trimmed so that padded names or numbers still match.
            text = text.Trim();
            int num;
            // Any integer is returned as-is; the name falls back to its digits when the enum has
            // no member with that value.
            if (int.TryParse(text, out num)) { name = Enum.GetName(typeof(swCommands_e), num) ?? num.ToString(); return num; }
            var names = Enum.GetNames(typeof(swCommands_e));
            // The match ignores case, and a bare name is tried both as given and with the
            // swCommands_ prefix; the first enum name that matches wins.
            string exact = names.FirstOrDefault(x => x.Equals(text, StringComparison.OrdinalIgnoreCase) || x.Equals("swCommands_" + text, StringComparison.OrdinalIgnoreCase));
            if (exact != null) { name = exact; return (int)Enum.Parse(typeof(swCommands_e), exact); }
            // Suggestions drop the prefix and spaces. For example, "Fillet Extrusion" fails the
            // exact match but becomes the key "FilletExtrusion", which can then find names
            // containing it.
            string key = text.Replace("swCommands_", "").Replace(" ", "");
            // At most 25 suggestions are listed to keep the error message short.
            var close = names.Where(x => x.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0).Take(25).ToList();
            throw new ToolException("Unknown SOLIDWORKS command '" + text + "'." + (close.Count > 0 ? " Close matches: " + string.Join(", ", close) : " Use a swCommands_e name."));
        }
    }
}
