using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Anthropic.Models.Messages;
using SwAssistant.Host.Tools;
using SwAssistant.Host.Native;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

/// <summary>
/// One model writing and feeding the program, for requests that do not need
/// a hand-off.
///
/// The answer is streamed, and every finished operation is queued for
/// SOLIDWORKS as it lands, so the first step can be built while the rest is
/// still being written. Whatever the pass could not finish is handed on to
/// the regular build.
/// </summary>
public sealed partial class AgentSession
{
    /// <summary>
    /// Write-and-feed. Returns false when the answer could not be carried out on its own
    /// (a refusal, nothing to build, or a request that needs a plan first), and the caller
    /// fills the rest in with the two-step path.
    /// </summary>
    async Task<bool> QuickBuildAsync(ProviderClient client, AppSettings s, UsageMeter meter, IAgentUi ui, ModelInfo model,
        string request, string snapshot, bool simple, List<UserImage>? images, string effort, CancellationToken ct)
    {
        _clock.Mark("writing and building");
        _engineerAnswered = StatesThickness(request);
        _mapAnswered = StatesHeightMapInputs(request);
        ui.Emit(new { type = "phase", phase = "executing", model = model.Label });
        ui.Emit(new { type = "activity", text = $"Waiting for {model.Label}'s first build step" });

        string system = QuickSystem + _builderCatalog + DesignDefaults.Context();
        string ask = $"CONVERSATION SO FAR (digest):\n{Digest()}\n\nREQUEST:\n{request}\n{snapshot}" +
                     KnowledgeStore.Current().Context(request) + (simple ? SimpleNote : "");
        List<MessageParam> msgs = new()
        {
            new MessageParam { Role = Role.User, Content = simple ? Attach(images, ask) : WithDigests(Attach(images, ask), ui) }
        };

        // Only models with adaptive thinking get the thinking and effort settings. Otherwise the
        // request is identical.
        MessageCreateParams p = model.AdaptiveThinking
            ? new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = QuickCap(model),
                System = new List<TextBlockParam> { new() { Text = system, CacheControl = new CacheControlEphemeral() } },
                Messages = msgs,
                CacheControl = new CacheControlEphemeral(),
                Thinking = new ThinkingConfigAdaptive { Display = Display.Summarized },
                OutputConfig = new OutputConfig { Effort = ParseEffort(effort) },
            }
            : new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = QuickCap(model),
                System = new List<TextBlockParam> { new() { Text = system, CacheControl = new CacheControlEphemeral() } },
                Messages = msgs,
                CacheControl = new CacheControlEphemeral(),
            };

        _buildLog = new List<string>();
        QuickBuildParser parser = new();
        // Producer/consumer: the stream writes finished operations into the
        // channel, the build task reads them in order, and nothing is held
        // while either side waits.
        Channel<JsonElement> pending = Channel.CreateUnbounded<JsonElement>();
        Stopwatch solidworks = new();
        // Started before the consumer runs, so the time to the first step
        // includes everything the model wrote before it.
        Stopwatch first = Stopwatch.StartNew();
        // -1 means no step has run yet.
        double firstStep = -1;
        int done = 0;
        string failure = "";
        bool declined = false;
        bool stopped = false;

        // On an unbounded channel TryWrite succeeds until the writer is completed. After that the
        // operation is dropped.
        void Feed(JsonElement op) => pending.Writer.TryWrite(op);

        // Consumer. Owns the queue so the producer side - the stream - is
        // never blocked on SOLIDWORKS.
        Task build = Task.Run(async () =>
        {
            try
            {
                // WaitToReadAsync returns false only once the writer is completed and the queue is
                // empty, so this loop ends after the stream's finally block runs TryComplete.
                while (!stopped && await pending.Reader.WaitToReadAsync(ct))
                    while (pending.Reader.TryRead(out JsonElement op))
                    {
                        List<string>? held = null;
                        // Consent is asked of the USER, not of the model: a risky call still
                        // goes through RaveTools' own gate, which shows its reason and waits.
                        await RaveTools.InSwMutex.WaitAsync(ct);
                        try
                        {
                            _ctx.RaveTools.Confirm = async (tool, reason, changes) =>
                                await ui.Confirm(string.IsNullOrWhiteSpace(reason) ? tool : reason, changes);
                            // How long one call spent doing SOLIDWORKS's own work.
                            solidworks.Start();
                            Stopwatch call = Stopwatch.StartNew();
                            bool ran = false;
                            try
                            {
                                await _exec.ExecuteAsync(op, ui);
                                ran = true;
                            }
                            catch (Exception e)
                            {
                                // Keeps the first failure only. Later ones would hide the step
                                // that actually broke.
                                if (failure.Length == 0)
                                    failure = Frame(op) + " could not be carried out: " + e.Message;
                            }
                            finally
                            {
                                call.Stop();
                                if (ran) (held ??= new()).Add(
                                    $"{solidworks.Elapsed.TotalSeconds:0.0} s SOLIDWORKS busy, +" +
                                    $"{call.ElapsedMilliseconds:0} ms on {Label(op)} (first step at {firstStep:0.0} s)");
                                solidworks.Stop();
                            }
                            if (ran)
                            {
                                if (firstStep < 0) firstStep = first.Elapsed.TotalSeconds;
                                done++;
                                if (held != null)
                                    foreach (var line in held) _buildLog.Add(line);

                                // The full list every time; the count comes from the log itself.
                                ui.Emit(new { type = "mirror", version = MirrorInput.Version,
                                    operations = SketchOp.Compact(_buildLog),
                                    count = _buildLog.Count });
                            }
                            else
                            {
                                // Keep everything already built; the remaining operations
                                // go through the regular build.
                                stopped = true;
                                break;
                            }
                            // An operation that wants data it was not given gets it
                            // before the next one is built.
                            var paused = _pause.Next(op);
                            if (paused is not null) { failure = paused; stopped = true; break; }
                        }
                        finally { RaveTools.InSwMutex.Release(); }
                    }
            }
            catch (Exception e) { failure = e.Message; }
        }, ct);

        Stopwatch generating = Stopwatch.StartNew();
        Message? final = null;
        Exception? streamError = null;
        try
        {
            Stopwatch said = Stopwatch.StartNew();
            // "think_" plus 8 hex characters from a hyphen-free GUID, shared by every chunk of
            // this line.
            string saidId = "think_" + Guid.NewGuid().ToString("N")[..8];
            // Everything the model has thought so far.
            StringBuilder thought = new();
            // What has arrived but not yet been sent to the panel.
            StringBuilder unsent = new();
            int stepsShown = 0;
            // The line is written out a character at a time on its own clock,
            // not in the deltas the stream delivers.
            const int TargetChars = 1;
            bool writing = false;
            async Task Write()
            {
                writing = true;
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        // With one character per 200 ms tick the line advances five characters a
                        // second, so 100 waiting characters take about 20 s unless Drain flushes
                        // them first.
                        await Task.Delay(200, ct);
                        if (ct.IsCancellationRequested) break;
                        if (unsent.Length == 0) break;
                        int n = Math.Min(TargetChars, unsent.Length);
                        string part = unsent.ToString(0, n);
                        unsent.Remove(0, n);
                        ui.Emit(Act(
                            thought.ToString(0, Math.Max(0, thought.Length - unsent.Length)),
                            null, false, true, false, false, part));
                    }
                }
                finally { writing = false; }
            }
            void Drain()
            {
                if (unsent.Length == 0) return;
                ui.Emit(new { type = "thinking", phase = "lead", text = thought.ToString(),
                    id = saidId, start = saidId + ":" + stepsShown * 1000 + ":" + unsent.Length });
                unsent.Clear();
                said.Restart();
                if (!writing) _ = Task.Run(Write, ct);
            }
            try
            {
                final = await client.StreamTextAsync(p, text =>
                {
                    foreach (JsonElement op in parser.Feed(text)) Feed(op);
                    if (!HasActiveRequest()) return;
                    ui.Emit(new { type = "phase", phase = "proposing", label = model.Label });
                }, ct, effort, shaped =>
                {
                    thought.Append(shaped);
                    unsent.Append(shaped);
                    said.Restart();
                    if (!writing) _ = Task.Run(Write, ct);
                });
            }
            finally
            {
                // In a finally, so whatever thinking arrived still reaches the panel when the
                // stream throws.
                Drain();
                // The same id as every chunk of the streaming line, so the panel can
                // settle that line on this record rather than adding a second one.
                if (thought.Length > 0)
                    ui.Emit(new { type = "thinking", role = "lead", text = thought.ToString(), id = saidId });
            }

            // Whatever the parser still holds is queued for the build now.
            foreach (JsonElement residue in parser.Flush()) Feed(residue);

            Drain();
        }
        catch (OperationCanceledException) { pending.Writer.TryComplete(); throw; }
        catch (Exception e) when (e is not CreditExhaustedException && e is not RaveBusyException) { streamError = e; }
        finally { pending.Writer.TryComplete(); }
        // Read before awaiting the build, so this covers only the model's writing and the parser
        // flush, not the wait for the remaining SOLIDWORKS steps.
        long writtenMs = generating.ElapsedMilliseconds;

        // Awaited before done, failure and _buildLog are read, because the consumer task writes
        // them.
        await build;

        if (final != null)
        {
            ApiRequestLog.Append(ConversationId, "lead", model, effort, 1, writtenMs, final.Usage,
                final.StopReason?.ToString() ?? "unknown");
            Meter("lead", model.Id, final.Usage, meter, null, ProviderClient.ViaSubscription(final));
            ui.Emit(MeterEvent());
        }
        else
        {
            ApiRequestLog.Append(ConversationId, "lead", model, effort, 1, writtenMs, null, "request_failed_or_cancelled");
        }

        // The provider has refused, so hold it for its own period rather than
        // walking into the same limit on the next turn.
        if (streamError is ProviderLimitException lim)
            lock (_exhausted) _exhausted[model.Provider] = (DateTime.UtcNow.AddMinutes(
                ProviderLimitException.HoldMinutes(lim.Kind)), lim.Kind);

        IReadOnlyList<JsonElement> operations = parser.Operations;

        // Counts as declined only when nothing ran, nothing was parsed, the stream did not fail,
        // no plan was asked for, and the stop reason names a refusal. A null final gives false.
        _quickDeclined = done == 0 && operations.Count == 0 && streamError == null
                         && parser.NeedsPlan == null && final?.StopReason?.ToString().Contains("refusal", StringComparison.OrdinalIgnoreCase) == true;
        if (_quickDeclined)
        {
            ui.Emit(new { type = "activity", text = $"{model.Label} did not answer - asking again" });
            RunTrace.Append(ConversationId, "app", "-", 0, "(quick build declined)", true, 0,
                $"{model.Id} stopped with 'refusal' before writing anything");
            _buildLog = new();
            return false;
        }
        // Once any step has run, this pass never falls back. The built steps stay, and the rest
        // goes on through BuildAsync below.
        if (done == 0 && (operations.Count == 0 || parser.NeedsPlan != null || streamError != null))
        {
            string why = parser.NeedsPlan ?? (streamError != null ? Cut(streamError.Message, 160) : "no build steps came back");
            ui.Emit(new { type = "activity", text = $"Not built in one go ({why}) - planning it first" });
            RunTrace.Append(ConversationId, "app", "-", 0, "(quick build -> plan)", false, 0, why);
            _buildLog = new();
            return false;
        }
        // Only the first reason is kept, in this order: a step that failed to run, an unreadable
        // operation, a stream error, then a length cut-off with no built summary.
        if (failure.Length == 0 && parser.Bad.Count > 0)
            failure = $"operation {done + 1} could not be read: {Cut(parser.Bad[0], 300)}";
        if (failure.Length == 0 && streamError != null)
            failure = $"the model's answer stopped early ({Cut(streamError.Message, 160)})";
        if (failure.Length == 0 && final?.StopReason?.ToString().Contains("max_tokens", StringComparison.OrdinalIgnoreCase) == true && parser.Done.Length == 0)
            failure = "the model's answer was cut off at the length limit before the build was complete";

        bool complete = failure.Length == 0 && !declined && done == operations.Count;
        JsonElement eng = JsonSerializer.SerializeToElement(new
        {
            task_kind = "engineering",
            mode = "full",
            complexity = "standard",
            plan = string.Join("\n", operations.Select((o, i) => $"{i + 1}. {o.GetProperty("tool").GetString()} {Cut(o.GetProperty("arguments").GetRawText(), 160)}")),
            reply = parser.Note,
            built_summary = parser.Done,
            operations = operations,
            calculations_shown = parser.Calculations,
            expect = parser.Expectations,
            parameters = parser.Assumptions.Select(a => {
                // Reads "name: value - note". For example, "wall: 3 mm - typical" gives name
                // "wall", value "3 mm" and note "typical". Without a colon, or with one at index
                // 0, the whole text becomes the name and the value is empty.
                int p = a.IndexOf(':');
                int d = a.IndexOf(" - ", p < 0 ? 0 : p, StringComparison.Ordinal);
                return new {
                    name = p > 0 ? a[..p].Trim() : a,
                    value = p > 0 ? (d > p ? a[(p + 1)..d] : a[(p + 1)..]).Trim() : "",
                    unit = "",
                    basis = "assumed",
                    note = p > 0 && d > p ? a[(d + 3)..].Trim() : "",
                };
            }),
        });
        // Hands on only the operations that did not run. With 5 parsed and 2 done, the last 3 are
        // sent, after up to three unreadable ones.
        string answer = (parser.Bad.Count > 0
            ? "NOT VALID JSON (rewrite it): " + string.Join("\n", parser.Bad.Take(3)) + "\n" : "")
            + JsonSerializer.Serialize(operations.Skip(done));

        _preDirect = new DirectRun(true, complete, done, operations.Count,
            complete ? "" : (failure.Length > 0 ? failure : "the operations did not all run"), complete ? "" : answer, declined);

        _clock.Note($"first step after {firstStep:0} s");
        _clock.Note($"written in {writtenMs / 1000.0:0} s");
        _clock.Note($"SOLIDWORKS busy {solidworks.Elapsed.TotalSeconds:0} s");
        _clock.Note($"{model.Label}, {effort} effort");
        _routing.Refine(eng);
        RunTrace.Append(ConversationId, "app", "-", 0, "(quick build)", !complete, 0,
            $"{done}/{operations.Count} operations ran while {model.Id} wrote them; first step after {firstStep:0.0} s"
            + (complete ? "" : "; " + Cut(failure, 200)));

        // Runs even when complete. Returning true tells the caller not to take the two-step path.
        await BuildAsync(client, s, meter, ui, request, images, eng, null, ct);
        return true;
    }
}
