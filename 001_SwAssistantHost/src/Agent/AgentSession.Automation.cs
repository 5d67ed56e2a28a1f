using Anthropic.Core;
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Agent;

// Authoring a reusable automation from the conversation: the engineer asks for a job to be saved, the executor works
// the open document with its macro tools until the scripted job does the job, then the verified script is saved as a
// new automation - the engineer runs it later from the Automations list, no AI involved.
public sealed partial class AgentSession
{
#if LEFT_OUT_OF_BUILD // another version of AutomationAsk; the built one is the record in AgentSession.StageAgent.cs
    // What the engineer asked for this turn on top of a plain build: which automation is being changed (null = a new
    // one to save).
    public sealed class AutomationAsk
    {
        public Engineering.Automation? Changing;
    }
#endif

    async Task AuthorAutomationAsync(string text, IReadOnlyList<UserImage> images, AutomationAsk ask, IAgentUi ui, CancellationToken ct)
    {
        NewWorkingDocument();
        _clock = new StageClock(); _clock.Mark("getting ready");
        ui.Emit(new { type = "activity", text = "Connecting to SOLIDWORKS" });
        var (client, settings) = await Noticed(PrepareAsync(ui, ct, main: true), ui, "Connecting to SOLIDWORKS");
        if (!SolidWorksToolsAvailable) throw new InvalidOperationException(
            "An automation is written and tested in SOLIDWORKS - start SOLIDWORKS with SydaVik first.");
        var meter = _current = new UsageMeter();
        var model = AutomationModel(settings);
        // Cleared every turn, so a clean run or a save from an earlier turn can neither open the
        // save gate nor be reported as this turn's automation.
        _authoring = ask; _authored = null; _lastScriptOk = false;   // the step detector reads these (turn-local state)
        // An empty message sent only with pictures still gives the brief a request line and the
        // digest a label.
        var request = string.IsNullOrWhiteSpace(text) ? "(see attachments)" : text;
        _activeRequest = request;
        // The worksheet: three steps - look at what is open, write and test the script, save it.
        _progress = new TaskProgress();
        _progress.AddStep("Look at what is open", 0);
        _progress.AddStep(ask.Changing == null
            ? "Write the script and test it on the open document"
            : "Change " + ask.Changing.Name + " and test it", 0);   // a CHANGE is asked for, never quoted as done
        _progress.AddStep("Save it to your automations", 0);
        foreach (var authorStep in _progress.Steps) authorStep.Ops = 0;
        _progress.Start();
        EmitProgress(ui);
        // On failure or cancellation the worksheet ends as "stopped" and the exception is
        // rethrown. The finally always clears _authoring and _activeRequest, so AuthoringStep
        // ignores later turns.
        try
        {
            ui.Emit(new { type = "phase", phase = "automation", model = model.Label });
            _clock.Mark("writing the automation");
            var snapshot = await Noticed(SnapshotAsync(ui, ct, false), ui, "Reading what is open in SOLIDWORKS");
            var messages = new List<MessageParam> {
                new() { Role = Role.User, Content = Attach(images, AutomationBrief(request, ask) + snapshot) },
            };
            var result = await RunLoopAsync(client, "executor", model, "high", _execSystem, AutomationTools(),
                                            messages, ui, meter, maxTurns: AutomationTurns, ct: ct);
            // Only SaveAutomation sets _authored during the loop, so null means no save_automation
            // call got past its checks.
            var saved = _authored;
            _progress.BuildEnded(saved != null, saved == null ? "not saved" : null);
            EmitProgress(ui);
            var reply = result.FinalText.Trim();
            // The fallback text is used only when nothing was saved and the model gave no closing
            // words.
            if (saved == null && reply.Length == 0)
                reply = "The automation was not saved - the script did not run cleanly. Say what to change, or try again.";
            ui.Emit(new { type = "assistant", text = reply, final = true });
            _digest.Add((request, saved != null ? $"Saved the automation \"{saved.Name}\" ({saved.Category}). {reply}"
                                                : "No automation saved. " + reply));
            EmitTiming(ui);
        }
        catch { _progress?.BuildEnded(false, "stopped"); EmitProgress(ui); throw; }
        finally { _authoring = null; _activeRequest = null; EndRequest(ui, meter, "(automation) " + request); }
    }

    // The brief for authoring: written afresh or an existing automation changed; the engineer's words and pictures
    // are the real ask
    static string AutomationBrief(string request, AutomationAsk ask) => request + $@"

AUTOMATION REQUEST: the engineer wants this as a reusable automation - a script SydaVik runs again later from the Automations
list, without AI: the same result every time.{(ask.Changing == null ? "" : @"
CHANGE THIS SAVED AUTOMATION: """ + ask.Changing.Name + @""" (" + ask.Changing.Category + ") - " + ask.Changing.Description + @"
Its code today, with its inputs declared at the top as they are when it runs:
```csharp
" + Automations.Script(ask.Changing, new Dictionary<string, string>()) + @"
```
Change it as the engineer asks, keep what they did not ask to change, test it, then save it " +
 (ask.Changing.Source == "library" ? "as a NEW automation of the engineer's (no automation_id - the library one stays as it is)" : "with automation_id \"" + ask.Changing.Id + "\" (the new version replaces it)") + ".\n")}
1. Look at what is open only as far as you need to (read-only tools).
2. Write the job as ONE run_csharp_script - the BODY of static object Run(SldWorks swApp, ModelDoc2 model, Action<string> log),
   C# 5: no string interpolation, no ?. or ?? on COM objects, no => members, no 'dynamic'. `model` is the active document when it
   runs and may be null or of another type: check it first and return a clear sentence (""Open an assembly first."").
   Fully qualify System.IO (System.IO.File, System.IO.Path, System.IO.Directory). API lengths are metres, angles radians.
   log(""..."") the progress; return a short summary of what was done (counts, file paths written).
   Work on what the engineer has open or in a folder they name - never assume this conversation's files.
3. Values the engineer may want to change per run (a radius, a folder, a property name, a yes/no) are INPUTS: declare each at the
   very top, one per line - double radius_mm = 2; / int count = 4; / string folder = @""C:\Out""; / bool all_parts = true; - and use
   those names. Give them the same names in save_automation; SydaVik declares them from the inputs form when it runs.
   An empty text input means ""the default place"" (for example beside the document) - handle it.
4. Run it once on the open document to test it (the engineer approves the run). If it fails, fix it and run again. Read the result:
   if it did not do the job, fix it. A script that does not work is never saved.
5. Call save_automation once with the name, description, category, inputs and the code exactly as it ran.
6. End with two or three sentences in plain words: what the automation does, the inputs it asks for, and that it is in Automations.";

    // save_automation: saves the script only after a clean test run; inputs come as {name,label,type,default,unit}
    // objects and their declarations are taken off the top of the code
    ToolOutput SaveAutomation(JsonElement input, IAgentUi ui)
    {
        // An absent code field becomes "", so one check rejects both missing and blank code.
        var code = Str(input, "code") ?? "";
        if (code.Trim().Length == 0) return ToolOutput.Text("save_automation needs the code.", true);
        // _lastScriptOk reflects only the latest run_csharp_script. A failed run after a good one
        // closes the gate again.
        if (!_lastScriptOk) return ToolOutput.Text(
            "Run the script once successfully with run_csharp_script before saving it - a script that does not work is never saved.", true);
        // Non-object entries are skipped. The label falls back to the name and the type to "text".
        // A default sent as a JSON number or boolean keeps its JSON text, lowercased: 2.5 gives
        // "2.5", true gives "true".
        var inputs = input.TryGetProperty("inputs", out var i) && i.ValueKind == JsonValueKind.Array
            ? i.EnumerateArray().Where(j => j.ValueKind == JsonValueKind.Object).Select(j => new AutomationInput(
                Str(j, "name") ?? "",
                Str(j, "label") ?? Str(j, "name") ?? "",
                Str(j, "type") ?? "text",
                Str(j, "default") ?? (j.TryGetProperty("default", out var d) && d.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                    ? d.ToString().ToLowerInvariant() : null),
                Str(j, "unit"))).ToList() : new List<AutomationInput>();
        // The input declarations at the top of the tested code are taken off and kept as the input
        // list. At run time they are declared again from the inputs form.
        var (script, declared) = Automations.WithoutDeclarations(code, inputs);
        var id = Str(input, "automation_id");
        // Only ids found in Automations.Mine() are updated. Any other id, or none, gives a new
        // automation with Source "chat".
        var existing = id != null ? Automations.Mine().FirstOrDefault(a => a.Id == id) : null;
        var authored = existing ?? new Automation { Source = "chat" };
        // Omitted fields keep the existing automation's values when updating one.
        authored.Name = Str(input, "name") ?? authored.Name;
        authored.Description = Str(input, "description") ?? authored.Description;
        authored.Category = Str(input, "category") ?? authored.Category;
        authored.Inputs = declared; authored.Code = script;
        // The object Save returns is the one remembered and reported.
        authored = Automations.Save(authored);
        _authored = authored;
        // Ticks the third worksheet step, the save.
        if (_progress is { } progress && progress.StepsDone(3, authored.Name)) EmitProgress(ui);
        ui.Emit(new { type = "automation_saved", id = authored.Id, name = authored.Name, description = authored.Description,
            category = authored.Category, inputs = authored.Inputs, code = authored.Code, replaced = existing != null });
        return ToolOutput.Text($"Saved as \"{authored.Name}\" ({authored.Category}, {authored.Inputs.Count} input(s)) - it is in the engineer's Automations list.", false);
    }

    // On an automation turn each run_csharp_script result moves the worksheet: a clean run ticks the script step and
    // opens the save step, a failed run keeps the script step open.
    void AuthoringStep(string tool, bool error, IAgentUi ui)
    {
        // Acts only on an automation turn with the three-step worksheet, and only for
        // run_csharp_script. Other tools never move the save gate.
        if (_authoring == null || _progress is not { Steps.Count: >= 3 } progress || tool != "run_csharp_script") return;
        _lastScriptOk = !error;   // the save only lands after a run that worked (the save gate above)...
        // Once any script has run, looking at what is open is past.
        progress.Steps[0].Status = "done";
        progress.Steps[1].Status = error ? "now" : "done";   // ...and the step status agrees
        progress.Steps[1].Detail = error ? "the test run failed - fixing it" : "the test run worked";
        if (!error && progress.Steps[2].Status == "todo") progress.Steps[2].Status = "now";
        EmitProgress(ui);
    }
}
