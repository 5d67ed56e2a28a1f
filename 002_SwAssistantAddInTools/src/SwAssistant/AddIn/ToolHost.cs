/*
 * Runs tool calls from the pipe. Call checks the licence and reads the pinned document, and
 * CallStep then does the work. CallStep brings the working document forward and asks the tool for
 * its risk. Approve then decides whether to run, hand back for approval or refuse. CallStep runs
 * the tool inside an undo record and, for main-thread tools, with CommandInProgress set. It then
 * adds a solid report and the active-document summary to the answer. Every SOLIDWORKS step goes
 * through onMain, which runs inline for main-thread tools and through OnMain for off-main ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    public sealed partial class ToolContext
    {
        /// <summary>The document this run works on (the pinned one, or the one a step adopted).</summary>
        internal WorkingRef Working { get; set; } = new WorkingRef();
        /// <summary>Brings the working document back to the front.</summary>
        public Action EnsureWorking { get; set; } = () => { };
    }

    public static partial class ToolCatalog
    {
        /// <summary>The tool classes whose constructor takes the host (execute_operations).</summary>
        internal static IEnumerable<SwTool> WithHost(ToolHost host)
        {
            // The same Flags select the constructor and create the instance, so every class found
            // here can be built. Each call builds new instances.
            return Classes().Where(t => t.GetConstructor(Flags, null, new[] { typeof(ToolHost) }, null) != null)
                .Select(t => (SwTool)Activator.CreateInstance(t, Flags, null, new object[] { host }, null)).ToList();
        }
    }

    /// <summary>
    /// Holds the tools and runs a call the way the pipe asks for it: behind the licence, pinned to the
    /// working document, with the approval the risk needs, as one undo step, sounds muted.
    /// </summary>
    public sealed class ToolHost
    {
        private readonly List<SwTool> _tools;
        private readonly EntityRegistry _entities = new EntityRegistry();

        public ToolHost(ISldWorks app, IEnumerable<SwTool> tools)
        {
            App = app;
            // Host-taking tools are built once App is set and are appended after the given tools.
            // Find takes the first name match, so a given tool hides a host tool of the same name.
            _tools = tools.Concat(ToolCatalog.WithHost(this)).ToList();
        }

        public ISldWorks App { get; }
        public IReadOnlyList<SwTool> Tools { get { return _tools; } }
        public SoundMute Sounds { get; } = new SoundMute();
        /// <summary>
        /// Until the host wires these hooks, confirmation always declines, folder picking gives
        /// null, and main-thread work runs inline on the caller.
        /// </summary>
        public Func<string, bool> ConfirmInSw { get; set; } = m => false;
        public Func<string, string> PickFolder { get; set; } = p => null;
        public Func<Func<object>, object> OnMain { get; set; } = f => f();
        public Action<Action> PostToMain { get; set; } = a => a();

        /// <summary>The list_tools items.</summary>
        public List<Dictionary<string, object>> Describe()
        {
            return _tools.Select(t => new Dictionary<string, object>
            {
                { "name", t.Name },
                { "description", t.Description },
                { "inputSchema", t.Schema },
                { "risk", t.Risk.ToString().ToLowerInvariant() },
            }).ToList();
        }

        public bool IsOffMainThread(string name)
        {
            var t = Find(name);
            return t != null && t.OffMainThread;
        }

        private SwTool Find(string name) { return _tools.FirstOrDefault(t => t.Name == name); }

        /// <summary>A call from the pipe. No valid licence, no tool call.</summary>
        public Dictionary<string, object> Call(string name, Dictionary<string, object> arguments, ApprovalMode mode)
        {
            string reason;
            // The licence is checked before the tool is looked up, so without a licence even an
            // unknown name reports the licence error.
            if (!License.Current.IsValid(out reason)) return ToolResult.Error("LICENSE: " + reason).Wire();
            var pin = WorkingDocument.Take(arguments);
            return CallStep(name, arguments, mode, new WorkingRef { Title = pin.Title, Path = pin.Path });
        }

        /// <summary>One call on the given working document (a batch passes its own for every step).</summary>
        internal Dictionary<string, object> CallStep(string name, Dictionary<string, object> arguments, ApprovalMode mode, WorkingRef working)
        {
            var tool = Find(name);
            if (tool == null) return ToolResult.Error("Unknown tool '" + name + "'.").Wire();
            // Null arguments become an empty dictionary, so Args, WorkingDocument and NextSteps
            // always get one.
            arguments = arguments ?? new Dictionary<string, object>();
            WorkingDocument.Take(arguments);
            working = working ?? new WorkingRef();
            bool main = !tool.OffMainThread;
            // A main-thread tool is already on that thread, so onMain runs inline. For an off-main
            // tool, each SOLIDWORKS step is sent through OnMain.
            Func<Func<object>, object> onMain = f => main ? f() : OnMain(f);
            string restored = null;
            ModelDoc2 undoDoc = null;
            ModelHealth.Shot before = null;
            ToolResult result;
            Sounds.Begin(App, main, OnMain, PostToMain);
            try
            {
                // Tools that choose the working document themselves skip this restore. Otherwise a
                // pinned title or path is brought forward first, and its note becomes
                // document_restored.
                if (!WorkingDocument.Chooses(name) && (working.Title != null || working.Path != null))
                    onMain(() => { var b = WorkingDocument.Bring(App, working.Title, working.Path); working.Doc = b.Doc; restored = b.Note; return null; });
                var ctx = new ToolContext(App, _entities, working.Doc)
                {
                    PickFolder = PickFolder, OnMain = OnMain, PostToMain = PostToMain,
                    Working = working,
                };
                // A tool may call this mid-run; it brings the same pinned document forward again
                // and replaces working.Doc.
                ctx.EnsureWorking = () => onMain(() => working.Doc = WorkingDocument.Bring(App, working.Title, working.Path).Doc);
                var args = new Args(arguments);
                var risk = (ToolRisk)onMain(() => tool.AssessRisk(ctx, args));
                string refused = Approve(tool, risk, ctx, args, mode, onMain);
                // An empty string from Approve means Return mode: nothing runs, and the caller
                // gets needsApproval with the risk. The finally block still ends the sound mute;
                // no undo record exists yet.
                if (refused == "") return new Dictionary<string, object>
                {
                    { "needsApproval", true }, { "risk", risk.ToString().ToLowerInvariant() },
                    { "content", ToolResult.Text(name + " needs the engineer's approval (" + risk.ToString().ToLowerInvariant() + ").").Content },
                };
                if (refused != null) return ToolResult.Error(refused).Wire();

                onMain(() =>
                {
                    // The before shot and the undo record use the active document at this moment,
                    // which is the one the restore just brought forward.
                    var doc = App?.ActiveDoc as ModelDoc2;
                    if (name == "undo") ModelHealth.Forget();
                    if (doc != null && ModelHealth.Watches(name)) before = ModelHealth.Before(doc);
                    // Only tools that record undo and whose risk is not Read open an undo record,
                    // so reads leave no entry.
                    if (doc != null && tool.RecordsUndo && risk != ToolRisk.Read) { doc.Extension.StartRecordingUndoObject(); undoDoc = doc; }
                    return null;
                });
                // Main-thread tools run with CommandInProgress set; off-main tools run directly on
                // this thread.
                result = main ? WithCommand(() => tool.Execute(ctx, args)) : tool.Execute(ctx, args);
                if (WorkingDocument.Chooses(name)) onMain(() => { WorkingDocument.Adopt(working, App); return null; });
                // The solid report is added only after a successful result.
                if (!result.IsError && ModelHealth.Watches(name)) onMain(() => { Health(name, before, result); return null; });
            }
            catch (Exception e)
            {
                // A ToolException is an expected failure and is not logged. Either way the message
                // gets suggested next steps appended and becomes an error result.
                if (!(e is ToolException)) Log.Error("Tool " + name + " failed", e);
                result = ToolResult.Error(NextSteps.Append(e.Message, NextSteps.For(name, arguments, e.Message, App)));
            }
            finally
            {
                // The undo record is closed even when the tool throws, so everything the step
                // changed undoes as one entry named "AI: " plus the tool name.
                if (undoDoc != null) onMain(() => undoDoc.Extension.FinishRecordingUndoObject2("AI: " + name, false));
                Sounds.End();
            }
            var wire = result.Wire();
            // The summary is read after the call, so it shows whichever document is active now.
            wire["active_document"] = onMain(() => WorkingDocument.Summary(App));
            if (restored != null) wire["document_restored"] = restored;
            return wire;
        }

        /// <summary>null: run; "": hand back for approval; else the refusal text.</summary>
        private string Approve(SwTool tool, ToolRisk risk, ToolContext ctx, Args args, ApprovalMode mode, Func<Func<object>, object> onMain)
        {
            // Approved mode, or a risk that needs no approval, runs at once. Return mode hands
            // back, and any other mode asks the engineer in SOLIDWORKS.
            if (mode == ApprovalMode.Approved || !NeedsApproval(risk, ctx.Settings)) return null;
            if (mode == ApprovalMode.Return) return "";
            // A batch writes its own summary of the steps; any other tool shows its name, risk and
            // raw arguments as JSON.
            string text = (tool is OperationBatchTool batch ? (string)onMain(() => batch.ApprovalSummary(ctx, args, risk))
                : tool.Name + " (" + risk.ToString().ToLowerInvariant() + "): " + Json.Serialize(args.Raw)) + "\n\nAllow it?";
            return (bool)onMain(() => ConfirmInSw(text)) ? null : "The user declined this action in SOLIDWORKS.";
        }

        private static bool NeedsApproval(ToolRisk risk, AssistantSettings s)
        {
            // Read never needs approval, and nothing does under autonomy "work". Scripts need it
            // unless AutoApproveScripts is on. Destructive always needs it, and other risks need
            // it except under "destructive_only" or "autonomous". For example, Destructive under
            // "autonomous" asks, while Script under "destructive_only" asks only if scripts are
            // not auto-approved.
            if (risk == ToolRisk.Read || s.Autonomy == "work") return false;
            if (risk == ToolRisk.Script) return !s.AutoApproveScripts;
            return risk == ToolRisk.Destructive || (s.Autonomy != "destructive_only" && s.Autonomy != "autonomous");
        }

        /// <summary>Adds the solid's measurement (and a warning when the step did not do what was meant) to the answer.</summary>
        private void Health(string name, ModelHealth.Shot before, ToolResult result)
        {
            var doc = App.ActiveDoc as ModelDoc2;
            // Only a result whose first content item is text that parses as a JSON object is
            // rewritten; any other result is left as it is.
            if (doc == null || result.Content.Count == 0 || !(result.Content[0]["text"] is string text)) return;
            Dictionary<string, object> data;
            try { data = Json.ParseObject(text); } catch { return; }
            string warning;
            // before is null when no document was active before the run; ModelHealth.Report then
            // decides alone, and a null solid adds nothing.
            var solid = ModelHealth.Report(name, before, ModelHealth.Take(doc), out warning);
            if (solid == null) return;
            data["solid"] = solid;
            if (warning != null) data["solid_warning"] = warning;
            result.Content[0]["text"] = Json.Serialize(data);
        }

        /// <summary>Tells SOLIDWORKS an add-in command is running for the length of the tool.</summary>
        private T WithCommand<T>(Func<T> run)
        {
            bool was = false;
            // The previous flag is restored afterwards, so an outer command keeps its state.
            // Errors while reading or setting the flag are ignored, and the tool still runs.
            try { was = App.CommandInProgress; App.CommandInProgress = true; } catch { }
            try { return run(); }
            finally { try { App.CommandInProgress = was; } catch { } }
        }

        /// <summary>Runs what needs SOLIDWORKS' ordinary interactive state (activating, new documents) outside the command.</summary>
        public static void WithoutCommand(ISldWorks app, Action run)
        {
            bool was = false;
            // The mirror of WithCommand: the flag is cleared for run and then put back as it was.
            try { was = app.CommandInProgress; app.CommandInProgress = false; } catch { }
            try { run(); }
            finally { try { app.CommandInProgress = was; } catch { } }
        }
    }
}
