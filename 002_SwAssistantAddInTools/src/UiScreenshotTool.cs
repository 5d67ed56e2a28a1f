/*
 * Two tools that drive the SOLIDWORKS window through the screen: one returns a screenshot, the
 * other performs one step and then returns a screenshot. Both call ScreenControl.Begin before
 * anything else. A "command" action resolves a swCommands_e value with ResolveCommand and posts
 * RunCommand to the main thread without touching mouse or keyboard. Every other action first
 * checks input and target points. It then glides the visible RaveCursor, sends the mouse or
 * keyboard input, and puts the engineer's pointer back. Each step ends with a clamped wait and a
 * 1400-pixel screenshot; if the screenshot fails, the step details are returned as data instead.
 */
using System.Collections.Generic;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Screenshot of the SOLIDWORKS window as the engineer sees it. Its coordinates are what ui_action uses.</summary>
    internal sealed class UiScreenshotTool : SwTool
    {
        public override string Name => "ui_screenshot";

        public override string Description =>
            "CURSOR CONTROL. Screenshot of the SOLIDWORKS window as the engineer sees it (including an open dialog or PropertyManager). Its pixel coordinates are what ui_action uses. " +
            "When another program is in front it waits (up to 2 minutes, SOLIDWORKS' taskbar button flashing) for the engineer to bring SOLIDWORKS forward - do not give up on the first refusal. Use it when the cursor button is on, " +
            "for a step no API tool can do, or for an API step that keeps failing; prefer capture_views to check geometry.";

        public override ToolRisk Risk => ToolRisk.Read;
        public override bool OffMainThread => true;

        /// <summary>
        /// No argument is required; max_side is the only one read.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("max_side", S.Int("Longest image side in pixels (default 1400; larger = sharper, more tokens).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ScreenControl.Begin(ctx);
            // An empty info dictionary means the screenshot carries no step details, unlike the
            // one returned by UiActionTool.
            return ScreenControl.Shot(a.Int("max_side", 1400), new Dictionary<string, object>());
        }
    }

    /// <summary>One mouse/keyboard step in the SOLIDWORKS window, then a screenshot. For things no other tool can do.</summary>
    internal sealed class UiActionTool : SwTool
    {
        public override string Name => "ui_action";

        public override string Description =>
            "CURSOR CONTROL (fallback only - the API tools are faster and exact). One step in the SOLIDWORKS window, then returns a new screenshot. " +
            "action: command (open a SOLIDWORKS command/PropertyManager by swCommands_e name, e.g. 'Fillet' - start here instead of hunting icons), " +
            "click / double_click / right_click / scroll / move (hover) on a CONTROL BY NAME (control: an id or name from the screenshot's 'controls' list - prefer this, it is exact) or at [x,y], " +
            "drag from [x,y] to [x,y], type text into the focused field, key " +
            "(enter, escape, tab, ctrl+z, ...), " +
            "point (only show the engineer where something is - MightyCad's cursor goes there with your 'purpose' as its label, nothing is clicked). " +
            "Coordinates are pixels of the LATEST ui_screenshot/ui_action image. MightyCad acts with its own on-screen cursor; the engineer's pointer is put back afterwards. " +
            "Only SOLIDWORKS windows can be targeted; it waits while the engineer is using the mouse; 120 actions per 10 minutes. Check every returned screenshot before the next step; press escape and stop if the screen is not what you expected.";

        public override ToolRisk Risk => ToolRisk.Modify;
        public override bool OffMainThread => true;
        public override bool RecordsUndo => false;

        /// <summary>
        /// Only "action" is required; every other field is read just by the actions named in its
        /// description.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(new[] { "action" },
            ("action", S.Str("The step.", "command", "click", "double_click", "right_click", "drag", "scroll", "move", "point", "type", "key")),
            ("control", S.Str("click/double_click/right_click/scroll/move/point: a control from the last screenshot's 'controls' - its id ('c7') or name ('Draft'). Use instead of 'at'.")),
            ("command", S.Str("command: swCommands_e name without prefix (e.g. 'Fillet', 'Extrude', 'Options') or its number.")),
            ("at", S.Arr(S.Num(""), "click/double_click/right_click/scroll/move: [x, y] in screenshot pixels.")),
            ("from", S.Arr(S.Num(""), "drag: start [x, y].")),
            ("to", S.Arr(S.Num(""), "drag: end [x, y].")),
            ("text", S.Str("type: text for the focused field (\\n = Enter).")),
            ("keys", S.Str("key: e.g. 'enter', 'escape', 'tab', 'ctrl+z', 'shift+tab', 'delete', 'f5'.")),
            ("notches", S.Int("scroll: wheel notches, positive = up/zoom in (default 3).")),
            ("wait_ms", S.Int("Wait before the result screenshot (default 700, max 5000).")),
            ("purpose", S.Str("What this step is for (shown to the engineer).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ScreenControl.Begin(ctx);
            var action = a.ReqStr("action");
            var info = new Dictionary<string, object> { ["action"] = action };
            var purpose = a.Str("purpose");
            // Purpose is stored only when given; GlideTo below falls back to an empty label.
            if (purpose != null) info["purpose"] = purpose;

            // TakeStep is called once per performed action in every branch. It always comes after
            // the checks that can throw, so a rejected request costs no step. "point" never calls
            // it.
            if (action == "command")
            {
                // An unknown command throws here, before SOLIDWORKS is checked or a step is taken.
                var id = ResolveCommand(a.ReqStr("command"), out var name);
                ScreenControl.RequireSwInFront();                 // the command is an API call; the engineer waits, never gets focus stolen
                ScreenControl.TakeStep();
                // Exceptions from RunCommand are only logged inside the posted action, so this
                // Execute never returns them; the screenshot is what shows whether the command
                // opened.
                ctx.PostToMain(() =>
                {
                    try { ctx.App.RunCommand(id, ""); }
                    catch (System.Exception ex) { Log.Error("RunCommand " + name, ex); }
                });
                info["command"] = name;
            }
            else
            {
                // For every action other than "key", parsed stays null and is never used.
                var parsed = action == "key" ? ScreenControl.ParseCombo(a.ReqStr("keys")) : null;   // before any mouse/keyboard move: a bad combo cannot leave the key/button down
                ScreenControl.WaitForEngineerIdle();              // let a hand-move settle; do not fight the mouse
                ScreenControl.RequireSwInFront();                 // SOLIDWORKS focused in every state (no-activation cannot be taken for granted - found in field)
                // Returns the name of the window SOLIDWORKS was behind, or null when it was
                // already in front.
                var brought = ScreenControl.TakeBroughtForward();
                if (brought != null)
                    info["brought_forward"] = "SOLIDWORKS was behind '" + brought + "' - MightyCad's cursor brought it to the front";
                System.Drawing.Point p;
                switch (action)
                {
                    case "click":
                    case "point":
                    case "double_click":
                    case "right_click":
                    case "move":
                    case "scroll":
                        {
                            var control = a.Str("control");
                            // An empty control string is treated like a missing one and falls back
                            // to "at".
                            if (control != null && control.Length > 0)
                            {
                                p = ScreenControl.ControlPoint(control, out var cname);
                                info["control"] = cname;
                            }
                            else
                            {
                                // "at" is read twice: converted here to a screen point, and stored
                                // unchanged in info as screenshot pixels.
                                p = ScreenControl.ToScreen(a.Vec("at"), "at");
                                info["at"] = a.Vec("at");
                            }
                            // The target is checked before the cursor moves at all, so a point
                            // outside SOLIDWORKS throws with nothing shown or clicked.
                            ScreenControl.RequireSwAt(p, "at");
                            RaveCursor.GlideTo(p, a.Str("purpose", ""), 260);   // the cursor METHODICALLY glides to the control - the visceral \"looking at this\"
                            // "point" skips TakeStep and all input, but still reaches
                            // MarkOurInput, the wait and the screenshot below.
                            if (action == "point") { info["pointing"] = true; break; }   // no click - MightyCad just shows the engineer where it is
                            ScreenControl.TakeStep();
                            // The engineer's pointer position is saved after the glide and
                            // restored at the end, except for "move".
                            var back = ScreenControl.Pointer();
                            ScreenControl.MoveTo(p);
                            System.Threading.Thread.Sleep(60);
                            if (action == "scroll")
                                ScreenControl.Wheel(a.Int("notches", 3));
                            else if (action != "move")
                            {
                                var btn = action == "right_click" ? "right" : "left";
                                // A double click is two press/release pairs 40 ms apart; every
                                // other click is one pair.
                                var n = action == "double_click" ? 2 : 1;
                                for (var i = 0; i < n; i++)
                                {
                                    ScreenControl.Button(btn, true); ScreenControl.Button(btn, false);
                                    System.Threading.Thread.Sleep(40);
                                }
                            }
                            // For "move" the pointer stays on p, so hover effects remain in the
                            // screenshot. Every other action returns the pointer to its saved
                            // position after 40 ms.
                            if (action != "move") { System.Threading.Thread.Sleep(40); ScreenControl.MoveTo(back); }
                            break;
                        }
                    case "drag":
                        {
                            // Both endpoints are converted and checked before TakeStep and before
                            // the button goes down, so a rejected point never leaves the left
                            // button held.
                            var from = ScreenControl.ToScreen(a.Vec("from"), "from");
                            var to = ScreenControl.ToScreen(a.Vec("to"), "to");
                            ScreenControl.RequireSwAt(from, "from");
                            ScreenControl.RequireSwAt(to, "to");
                            ScreenControl.TakeStep();
                            RaveCursor.GlideTo(from, a.Str("purpose", ""), 260);
                            var back = ScreenControl.Pointer();
                            ScreenControl.MoveTo(from);
                            System.Threading.Thread.Sleep(60);
                            ScreenControl.Button("left", true);
                            // Each move is an integer fraction of the way to the end point. For
                            // example, a drag from (100,100) to (220,160) gives (110,105) at i=1
                            // and reaches exactly (220,160) at i=12.
                            for (var i = 1; i <= 12; i++)   // intermediate moves so handles (e.g. sketch line endpoints) track the drag
                            {
                                ScreenControl.MoveTo(new System.Drawing.Point(from.X + (to.X - from.X) * i / 12, from.Y + (to.Y - from.Y) * i / 12));
                                System.Threading.Thread.Sleep(25);
                            }
                            ScreenControl.Button("left", false);
                            // The glide to the end point runs after the button is released, with
                            // the shorter 60 ms duration.
                            RaveCursor.GlideTo(to, a.Str("purpose", ""), 60);
                            System.Threading.Thread.Sleep(40);
                            ScreenControl.MoveTo(back);
                            info["from"] = a.Vec("from");
                            info["to"] = a.Vec("to");
                            break;
                        }
                    case "type":
                        {
                            var text = a.ReqStr("text");
                            // The length limit is checked before TakeStep, so over-long text costs
                            // no step. A 501-character string throws with nothing typed.
                            if (text.Length > 500) throw new ToolException("type: at most 500 characters per step.");
                            ScreenControl.TakeStep();
                            ScreenControl.TypeText(text);
                            info["typed_chars"] = text.Length;
                            break;
                        }
                    case "key":
                        ScreenControl.TakeStep();
                        // Uses the combo parsed at the start, before any input was sent.
                        ScreenControl.PressCombo(parsed);
                        info["keys"] = a.Str("keys");
                        break;
                    // Reached only after the idle wait and the front check. It throws without
                    // taking a step or sending input.
                    default:
                        throw new ToolException("Unknown action '" + action + "'.");
                }
                // Runs after every branch that did not throw, including "point".
                ScreenControl.MarkOurInput();
            }

            // The wait is clamped to 100–5000 ms: wait_ms 50 waits 100, 9000 waits 5000, and
            // omitting it waits 700.
            System.Threading.Thread.Sleep(System.Math.Max(100, System.Math.Min(5000, a.Int("wait_ms", 700))));
            // The input has already happened at this point, so a screenshot failure does not
            // throw. It returns the step details with the error and the remaining step count.
            try { return ScreenControl.Shot(1400, info); }
            catch (ToolException ex) { info["screenshot_error"] = ex.Message; info["actions_left"] = ScreenControl.StepsLeft(); return ToolResult.Data(info); }
        }

        /// <summary>"Fillet", "swCommands_Fillet", "275" or a fragment that matches exactly one command.</summary>
        internal static int ResolveCommand(string text, out string name)
        {
            text = text.Trim();
            // A number is returned as given even if no swCommands_e member has it. In that case
            // the name is the number's text, e.g. "99999".
            if (int.TryParse(text, out var number))
            {
                name = System.Enum.GetName(typeof(SolidWorks.Interop.swcommands.swCommands_e), number) ?? number.ToString();
                return number;
            }
            var all = System.Enum.GetNames(typeof(SolidWorks.Interop.swcommands.swCommands_e));
            // The comparison ignores case and accepts the bare name or the full member name, so
            // "fillet" matches a member named swCommands_Fillet.
            var exact = System.Linq.Enumerable.FirstOrDefault(all, x => x.Equals(text, System.StringComparison.OrdinalIgnoreCase)
                || x.Equals("swCommands_" + text, System.StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                name = exact;
                return (int)System.Enum.Parse(typeof(SolidWorks.Interop.swcommands.swCommands_e), exact);
            }
            // A text that is not an exact name never resolves. Its fragment, with the prefix and
            // spaces removed, only selects up to 25 containing member names for the error message.
            var key = text.Replace("swCommands_", "").Replace(" ", "");
            var near = all.Where(x => x.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0).Take(25).ToList();
            throw new ToolException("Unknown SOLIDWORKS command '" + text + "'." + (near.Count > 0 ? " Close matches: " + string.Join(", ", near) : " Use a swCommands_e name."));
        }
    }
}
