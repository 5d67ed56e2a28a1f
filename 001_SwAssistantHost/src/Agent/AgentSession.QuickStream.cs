using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
#if LEFT_OUT_OF_BUILD // another version of the measured checks; the built one is DoChecksAsync in AgentSession.ExecuteToolAndChecks.cs
    /// <summary>
    /// Measure the active document and compare it with the baseline taken before the build.
    /// Under-defined sketches the assistant did not draw are left out of the findings and only counted.
    /// </summary>
    public async Task<Measured> MeasureChecksAsync(IAgentUi ui, CancellationToken ct)
    {
        if (!SolidWorksToolsAvailable)
        {
            // Returns with no findings and not measured, so callers can tell an unavailable check
            // from a clean one.
            return new Measured(false, new List<string>(), "Measured checks unavailable (SOLIDWORKS not connected).", false);
        }

        var callId = "measured_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        ui.Emit(new { type = "tool_call", id = callId, name = "measured_checks", input = new { }, agent = "app" });

        var read = await ReadChecksAsync(ct, false)
                   ?? new CheckReading(null, "the active document", new List<(string, string)>(), new List<string>(), new List<string>(), 0, false);

        // Findings for sketches not drawn here are dropped from the reading but counted, so the
        // user still learns they exist.
        var undrawn = read.Findings.Count(f => NotDrawnHere(read, f));
        var reading = undrawn != 0
            ? read with { Findings = read.Findings.Where(f => !NotDrawnHere(read, f)).ToList() }
            : read;

        CheckReading? baseline;
        // Baselines, own files and the build log are shared with other tasks, so each is copied
        // out under its lock before use.
        lock (_baselines)
        {
            _baselines.TryGetValue(reading.Title, out baseline);
        }

        bool madeFiles;
        lock (_ownFiles)
        {
            madeFiles = _ownFiles.Count > 0;
        }

        // An assembly with no baseline gets one built from foreign parts when it was not created
        // here or when files were made, so parts the assistant did not build do not show up as new
        // defects.
        if (baseline == null && reading.Type == "assembly" && (!_ownAssembly || madeFiles))
        {
            baseline = ForeignBaseline(reading);
        }

        var (found, ok) = NewFindings(reading, baseline);

        if (undrawn > 0)
        {
            ok.Add($"{undrawn} under-defined sketch(es) that MightyCad did not draw are not counted");
        }

        // Without a sketch list in the reading, build log entries are the only source for
        // under-defined sketches.
        if (!reading.SketchesListed)
        {
            List<string> log;
            lock (_buildLog)
            {
                log = _buildLog.ToList();
            }

            foreach (var line in log.Where(l => l.StartsWith("- create_sketch", StringComparison.Ordinal)
                                                && l.Contains("UnderConstrained", StringComparison.OrdinalIgnoreCase)))
            {
                found.Add("a sketch is under-defined (the standard: fully defined from the origin): " + Cut(line, 220));
            }
        }

        var message = (found.Count > 0 ? "FOUND:\n" + string.Join("\n", found.Select(f => "- " + f)) + "\n" : "")
                      + (ok.Count > 0 ? "OK: " + string.Join("; ", ok) + "." : "");

        // The result is flagged as an error whenever anything was found; an empty message is shown
        // as "Nothing to measure.".
        ui.Emit(new { type = "tool_result", id = callId, isError = found.Count > 0, content = message.Length > 0 ? message : "Nothing to measure.", images = Array.Empty<string>() });
        RunTrace.Append(ConversationId, "app", "measured", 0, "measured_checks", found.Count > 0, 0L, Cut(message, 400));

        return new Measured(true, found, message, reading.Type == "assembly");
    }
#endif

    /// <summary>
    /// Ask the lead model for the whole build in one streamed answer and run each operation as
    /// soon as it arrives. Returns false when nothing was built and the request should be planned
    /// first; otherwise hands what ran to the regular build.
    /// </summary>
    private async Task<bool> QuickStreamAsync(ProviderClient client, AppSettings s, ModelInfo model, string effort, string request, List<UserImage> images, string snapshot, IAgentUi ui, UsageMeter meter, CancellationToken ct, bool simple)
    {
        _clock.Mark("writing and building");
        ui.Emit(new { type = "phase", phase = "executing", model = model.Label });
        ui.Emit(new { type = "activity", text = "Waiting for " + model.Label + "'s first build step" });

        var briefing = QuickSystem + _builderCatalog + DesignDefaults.Context() + (simple ? SimpleNote : "");
        var user = $"CONVERSATION SO FAR (digest):\n{Digest()}\n\nREQUEST:\n{request}\n{snapshot}{KnowledgeStore.Current().Context(request)}";

        var messages = new List<MessageParam>
        {
            new MessageParam { Role = Role.User, Content = WithDigests(Attach(images, user), ui, null) },
        };
        var system = new List<TextBlockParam>
        {
            new TextBlockParam { Text = briefing, CacheControl = new CacheControlEphemeral() },
        };

        var parameters = model.AdaptiveThinking
            ? new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = QuickCap(model),
                System = system,
                Messages = messages,
                CacheControl = new CacheControlEphemeral(),
                Thinking = new ThinkingConfigAdaptive { Display = Display.Summarized },
                OutputConfig = new OutputConfig { Effort = ParseEffort(effort) },
            }
            : new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = QuickCap(model),
                System = system,
                Messages = messages,
                CacheControl = new CacheControlEphemeral(),
            };

        // A fresh log per attempt; measured checks later scan it for under-defined sketches when
        // the reading does not list them.
        _buildLog = new List<string>();

        var run = new QuickBuildRun
        {
            session = this, ui = ui, model = model, ct = ct,
            parser = new QuickBuildParser(),
            queue = Channel.CreateUnbounded<JsonElement>(),
            solidworks = new Stopwatch(),
            first = Stopwatch.StartNew(),
            firstStep = -1d,
            done = 0,
            failure = "",
            declined = false,
        };

        var worker = Task.Run(() => run.RunAsync(), ct);
        var clock = Stopwatch.StartNew();
        Message? response = null;
        Exception? error = null;

        try
        {
            try
            {
                var echo = new QuickBuildStream
                {
                    run = run,
                    shown = 0,
                    said = Stopwatch.StartNew(),
                    sent = Stopwatch.StartNew(),
                    thinkId = "think_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    thought = new StringBuilder(),
                    unsent = new StringBuilder(),
                    noteShown = false,
                };

                try
                {
                    response = await client.StreamTextAsync(parameters, echo.OnText, ct, effort, echo.OnThinking);
                }
                finally
                {
                    // Thinking is flushed even when the stream throws, so partial reasoning still
                    // reaches the UI.
                    echo.FlushThinking();
                    if (echo.thought.Length > 0)
                    {
                        ui.Emit(new { type = "thinking", agent = "lead", text = echo.thought.ToString(), id = echo.thinkId });
                    }
                }

                // Operations still buffered in the parser when the stream ends are only released
                // by Flush, so this must follow the stream and precede completing the queue.
                foreach (var op in run.parser.Flush())
                {
                    run.Enqueue(op);
                }

                echo.EmitNote();
                echo.EmitCalculations();
            }
            catch (OperationCanceledException)
            {
                // Completing the queue lets the worker drain and stop before cancellation
                // propagates; the outer finally completes it again, which TryComplete tolerates.
                run.queue.Writer.TryComplete();
                throw;
            }
            catch (Exception e) when (e is not CreditExhaustedException && e is not RaveBusyException)
            {
                error = e;
            }
        }
        finally
        {
            // The worker only ends once the writer is completed, so this must happen on every path
            // before the await below, or it would wait forever.
            run.queue.Writer.TryComplete();
        }

        await worker;

        if (response != null)
        {
            ApiRequestLog.Append(ConversationId, "lead", model, effort, 1, clock.ElapsedMilliseconds, response.Usage, response.StopReason?.ToString() ?? "unknown", null);
            Meter("lead", model.Id, response.Usage, meter, null);
            ui.Emit(MeterEvent());
        }
        else
        {
            ApiRequestLog.Append(ConversationId, "lead", model, effort, 1, clock.ElapsedMilliseconds, null, "request_failed_or_cancelled", null);
        }

        if (error is ProviderLimitException limit)
        {
            lock (_exhausted)
            {
                // The provider is held back until the limit's hold time passes, keyed by provider
                // so other models of it are skipped too.
                _exhausted[model.Provider] = (DateTime.UtcNow.AddMinutes(ProviderLimitException.HoldMinutes(limit.Kind)), limit.Kind);
            }
        }

        var operations = run.parser.Operations;

        // A refusal counts only when nothing was parsed or run, no error was caught and the parser
        // did not ask for a plan, so a partly written build is never retried as declined.
        _quickDeclined = run.done == 0 && operations.Count == 0 && error == null && run.parser.NeedsPlan == null
                         && (response?.StopReason?.ToString().Contains("refusal", StringComparison.OrdinalIgnoreCase) ?? false);

        if (_quickDeclined)
        {
            ui.Emit(new { type = "activity", text = model.Label + " did not answer - asking again" });
            RunTrace.Append(ConversationId, "app", "-", 0, "(quick build declined)", true, 0L, model.Id + " stopped with 'refusal' before writing anything");
            _buildLog = new List<string>();
            return false;
        }

        // Planning is chosen only when no operation has run yet; once anything ran in the
        // document, what remains goes to the regular build instead of starting over.
        if (run.done == 0 && (operations.Count == 0 || run.parser.NeedsPlan != null || error != null))
        {
            var why = run.parser.NeedsPlan ?? (error != null ? Cut(error.Message, 160) : "no build steps came back");
            ui.Emit(new { type = "activity", text = "Not built in one go (" + why + ") - planning it first" });
            RunTrace.Append(ConversationId, "app", "-", 0, "(quick build -> plan)", false, 0L, why);
            _buildLog = new List<string>();
            return false;
        }

        // Failure reasons are filled in order, so the first one found wins: the worker's own
        // failure, then an unreadable operation, then a caught error, then truncation.
        if (run.failure.Length == 0 && run.parser.Bad.Count > 0)
        {
            // Done + 1 names the first operation that did not run, counting from one.
            run.failure = $"operation {run.done + 1} could not be read: {Cut(run.parser.Bad[0], 300)}";
        }

        if (run.failure.Length == 0 && error != null)
        {
            run.failure = "the model's answer stopped early (" + Cut(error.Message, 160) + ")";
        }

        // Truncation counts only when the parser never received its closing done text.
        if (run.failure.Length == 0
            && (response?.StopReason?.ToString().Contains("max_tokens", StringComparison.OrdinalIgnoreCase) ?? false)
            && run.parser.Done.Length == 0)
        {
            run.failure = "the model's answer was cut off at the length limit before the build was complete";
        }

        // Complete means no failure, no decline and every parsed operation ran.
        var complete = run.failure.Length == 0 && !run.declined && run.done == operations.Count;

        var preplan = JsonSerializer.SerializeToElement(new
        {
            domain = "engineering",
            depth = "full",
            rigor = "standard",
            plan = string.Join("\n", operations.Select((o, i) => $"{i + 1}. {o.GetProperty("tool").GetString()} {Cut(o.GetProperty("arguments").GetRawText(), 160)}")),
            note = run.parser.Note,
            done = run.parser.Done,
            operations,
            calculations = run.parser.Calculations,
            assumptions = run.parser.Assumptions.Select(a =>
            {
                // Assumptions read as "name: value - reason". With no colon, or a colon first, the
                // whole text is the name with empty value and reason; with no " - " after the
                // colon, the rest is the value. Example: "wall: 3 mm - printable" gives name
                // "wall", value "3 mm", reason "printable".
                var colon = a.IndexOf(':');
                // The dash search starts at the colon so a " - " inside the name is not taken as
                // the reason separator.
                var dash = a.IndexOf(" - ", colon < 0 ? 0 : colon, StringComparison.Ordinal);
                var name = colon > 0 ? a.Substring(0, colon).Trim() : a;
                var value = colon <= 0
                    ? ""
                    : (dash <= colon ? a.Substring(colon + 1) : a.Substring(colon + 1, dash - colon - 1)).Trim();
                var reason = colon <= 0 || dash <= colon ? "" : a.Substring(dash + 3).Trim();
                return new { name, value, source = "", status = "assumed", reason };
            }),
        });

        // The unrun tail starts at Done, which assumes operations ran in parsed order; unreadable
        // entries are prefixed, at most three, so the build can rewrite them.
        var remaining = (run.parser.Bad.Count > 0 ? "NOT VALID JSON (rewrite it): " + string.Join("\n", run.parser.Bad.Take(3)) + "\n" : "")
                        + JsonSerializer.Serialize(operations.Skip(run.done));

        _preDirect = new DirectRun(true, complete, run.done, operations.Count,
            complete ? "" : run.failure.Length > 0 ? run.failure : "the operations did not all run",
            complete ? "" : remaining,
            run.declined);

        _clock.Note($"first step after {run.firstStep:0} s");
        _clock.Note($"SOLIDWORKS busy {run.solidworks.Elapsed.TotalSeconds:0} s");
        _clock.Note(model.Label + ", " + effort + " effort");
        _routing.Refine(preplan);

        RunTrace.Append(ConversationId, "app", "-", 0, "(quick build)", !complete, 0L,
            $"{run.done}/{operations.Count} operations ran while {model.Id} wrote them; first step after {run.firstStep:0.0} s{(complete ? "" : "; " + Cut(run.failure, 200))}");

        await BuildAsync(client, s, meter, ui, request, images, preplan, null, ct);
        return true;
    }
}
