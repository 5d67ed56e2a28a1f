/*
 * Nested helper types for AgentSession that hold captured state for bridge calls, ownership
 * filters, streamed quick builds and background warmup. BridgeReader reads tool results through
 * the session bridge in "return" mode and caches geometry summaries per document. It skips that
 * cache for documents in _madeFiles or _changedDocs, and records the source stamp from
 * get_model_context. The three Approved*Call types call the bridge in "approved" mode and differ
 * only in what they return on failure. QuickBuildStream feeds streamed model text to a
 * QuickBuildParser, and QuickBuildRun drains the parsed operations from a channel in batches
 * through RunBatchAsync. Warmup prepares a client, may start ModelProbe chains, then sweeps
 * digests and lays out, each phase under its own timeout.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Anthropic;
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Mcp;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    private sealed partial class BridgeReader
    {
        internal async Task<JsonElement?> ReadAsync(string tool, object args)
        {
            try
            {
                var arguments = JsonSerializer.SerializeToElement(args);
                // Only get_geometry_summary calls with a document argument use the cache; for
                // every other tool part stays null and the call always goes to the bridge.
                var part = tool == "get_geometry_summary" && arguments.TryGetProperty("document", out var name) ? name.GetString() : null;
                if (part != null)
                {
                    bool dead;
                    // Made and changed documents are matched by file name without extension, so
                    // "C:\\x\\Bracket.SLDPRT" is checked as "Bracket". A cached summary for such a
                    // document is bypassed. Both sets are read under the _ownFiles lock.
                    lock (session._ownFiles)
                    {
                        dead = session._madeFiles.Contains(Path.GetFileNameWithoutExtension(part)) || session._changedDocs.Contains(Path.GetFileNameWithoutExtension(part));
                    }
                    lock (session._partBodies)
                    {
                        // The cache key is the full document argument, while the bypass check uses
                        // only the stem.
                        if (!dead && session._partBodies.TryGetValue(part, out var recorded)) return recorded;
                    }
                }
                var result = FromBridge(await session._bridge.CallToolAsync(tool, arguments, "return", ct));
                if (result.IsError) return null;
                var body = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));
                // A body that is not JSON throws here and ends in the catch below, which returns
                // null.
                var parsed = JsonDocument.Parse(body).RootElement;
                // Each successful get_model_context read overwrites stamp, so it holds the most
                // recent value.
                if (tool == "get_model_context" && parsed.TryGetProperty("source_stamp", out var sourceStamp)) stamp = sourceStamp.GetString();
                if (part != null)
                {
                    lock (session._partBodies)
                    {
                        // This also refreshes the entry of a bypassed document, but that entry
                        // stays unused while its name is in either set.
                        session._partBodies[part] = parsed;
                    }
                }
                return parsed;
            }
            catch (OperationCanceledException)
            {
                // Cancellation still reaches the caller, while every other failure collapses into
                // null, indistinguishable from a tool error.
                throw;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Serves get_model_context from first once that is set, and sends every other call and any
    /// call before then to the wrapped reader.
    /// </summary>
    private sealed class CachedContextReader
    {
        public JsonElement? first;

        public BridgeReader reader;

        internal Task<JsonElement?> ReadAsync(string tool, object args)
        {
            return tool == "get_model_context" && first != null ? Task.FromResult(first) : reader.ReadAsync(tool, args);
        }
    }

    /// <summary>
    /// Measures time since the last change, excluding time spent waiting for approval.
    /// </summary>
    private sealed class ActiveTimer
    {
        public Stopwatch sinceChange;

        public AgentSession session;

        public TimeSpan waitedAtChange;

        public Func<ToolUseBlock, bool> notProgress;

        internal TimeSpan ActiveTime()
        {
            // The approval time accrued since the change is subtracted: with 50 s elapsed,
            // _approvalWaited at 30 s and waitedAtChange at 10 s, the result is 50 - 20 = 30 s.
            return sinceChange.Elapsed - (session._approvalWaited - waitedAtChange);
        }

        internal bool IsNotProgress(ToolUseBlock t)
        {
            // Judged by tool name through the session's IsProgress.
            return !session.IsProgress(t.Name);
        }
    }

    private sealed class OwnershipFilter
    {
        public HashSet<string> own;

        public HashSet<string> made;

        public Func<string, bool> madeMatch;

        /// <summary>
        /// "fixed:" keys are checked against own, and "sketch:" keys naming a document are checked
        /// against made. Any other key, or a sketch without " in ", counts as owned.
        /// </summary>
        internal bool IsOwned(string key)
        {
            // "fixed:" keys carry a name after the six-character prefix, which is normalised
            // through OwnKey before the lookup in own.
            if (key.StartsWith("fixed:", StringComparison.Ordinal))
            {
                return own.Contains(OwnKey(key.Substring(6, key.Length - 6)));
            }
            if (key.StartsWith("sketch:", StringComparison.Ordinal))
            {
                // The last " in " is used, so in "sketch:Sketch1 in Plate.SLDPRT" start lands on
                // "Plate.SLDPRT", giving the stem "Plate".
                var at = key.LastIndexOf(" in ", StringComparison.Ordinal);
                if (at >= 0)
                {
                    var start = at + 4;
                    return made.Contains(Path.GetFileNameWithoutExtension(key.Substring(start, key.Length - start).Trim()));
                }
                return true;
            }
            return true;
        }

        internal bool NoMadePart(string p)
        {
            // The path is split into " / " components, so "Asm / Plate / Hole" is true only if
            // none of the three names is a made document. The IsMade delegate is cached in
            // madeMatch on first use.
            return !p.Split(" / ").Any(madeMatch ??= IsMade);
        }

        internal bool IsMade(string c)
        {
            return made.Contains(OwnKey(c));
        }

        internal bool NotOwned((string call, string title) f)
        {
            // Shaped for filtering (call, title) pairs, keeping those whose call key is not owned.
            return !IsOwned(f.call);
        }
    }

    private sealed class ApprovedCall
    {
        public AgentSession session;

        public System.Threading.CancellationToken ct;

        internal async Task<System.Text.Json.Nodes.JsonNode> CallAsync(string tool, object args)
        {
            try
            {
                // Returns null on a tool error, unparsable text or any exception other than
                // cancellation.
                var result = FromBridge(await session._bridge.CallToolAsync(tool, JsonSerializer.SerializeToElement(args), "approved", ct));
                var text = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));
                return result.IsError ? null : System.Text.Json.Nodes.JsonNode.Parse(text);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }
    }

    private sealed class ApprovedFileCall
    {
        public AgentSession session;

        public System.Threading.CancellationToken ct;

        public HashSet<string> made;

        public string activeTitle;

        internal async Task<System.Text.Json.Nodes.JsonNode> CallAsync(string tool, object args)
        {
            try
            {
                var result = FromBridge(await session._bridge.CallToolAsync(tool, JsonSerializer.SerializeToElement(args), "approved", ct));
                return result.IsError ? null : System.Text.Json.Nodes.JsonNode.Parse(string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text)));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        internal bool IsMade(string t)
        {
            // The empty-string check rejects blank titles before the stem lookup.
            return t.Length > 0 && made.Contains(Path.GetFileNameWithoutExtension(t));
        }

        internal int ActiveRank(string t)
        {
            // Gives 1 to the active document, matched case-insensitively, so ordering by this rank
            // puts it last when ascending.
            return string.Equals(t, activeTitle, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        internal bool IsOther(string t)
        {
            return !string.Equals(t, activeTitle, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ApprovedRawCall
    {
        public AgentSession session;

        public System.Threading.CancellationToken ct;

        /// <summary>
        /// Unlike the other approved calls, this keeps the raw text and turns exceptions into
        /// (null, message, true) instead of null.
        /// </summary>
        internal async Task<(System.Text.Json.Nodes.JsonNode body, string text, bool error)> CallAsync(string tool, object args)
        {
            try
            {
                var result = FromBridge(await session._bridge.CallToolAsync(tool, JsonSerializer.SerializeToElement(args), "approved", ct));
                var text = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));
                System.Text.Json.Nodes.JsonNode body = null;
                // A successful reply that is not JSON comes back with a null body, its text and
                // error false.
                if (!result.IsError) try { body = System.Text.Json.Nodes.JsonNode.Parse(text); } catch { /* keep raw text */ }
                return (body, text, result.IsError);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (null, ex.Message, true);
            }
        }
    }

    private sealed class SketchFilter
    {
        public AgentSession session;

        public CheckReading read;

        internal bool IsForeignSketch((string call, string title) f)
        {
            // Exactly the complement of IsKept for sketch keys; every non-sketch key is kept and
            // never foreign.
            return f.call.StartsWith("sketch:", StringComparison.Ordinal) && !session.OwnSketch(f.call, read.Title);
        }

        internal bool IsKept((string call, string title) f)
        {
            return !f.call.StartsWith("sketch:", StringComparison.Ordinal) || session.OwnSketch(f.call, read.Title);
        }
    }

    private sealed class QuickBuildRun
    {
        public System.Threading.Channels.Channel<JsonElement> queue;

        public string failure;

        public bool declined;

        public AgentSession session;

        public int done;

        public double firstStep;

        public System.Threading.CancellationToken ct;

        public Stopwatch first;

        public Stopwatch solidworks;

        public IAgentUi ui;

        public QuickBuildParser parser;

        public ModelInfo model;

        public Func<JsonElement, string> refuse;

        internal async Task RunAsync()
        {
            // The loop ends when the channel is completed and drained. A cancelled token makes
            // WaitToReadAsync throw instead.
            while (await queue.Reader.WaitToReadAsync(ct))
            {
                var batch = new List<JsonElement>();
                // A batch takes at most DirectBatch of the operations already queued.
                while (batch.Count < DirectBatch && queue.Reader.TryRead(out var item))
                {
                    batch.Add(item);
                }
                // failure must start as an empty string. Once it or declined is set, later batches
                // are still read and dropped, so the loop only ends with the channel.
                if (failure.Length > 0 | declined)
                {
                    continue;
                }
                // The first refusal stops the whole batch before any of its operations run. The
                // number counts from the batch start: with done at 4 the message reads "operation
                // 5: ...".
                var refused = batch.Select(refuse ??= RefusalOf).FirstOrDefault(r => r != null);
                if (refused != null)
                {
                    failure = $"operation {done + 1}: {refused}";
                    continue;
                }
                // firstStep below zero marks the first batch. A baseline is ensured unless that
                // batch begins with new_document.
                if (firstStep < 0.0 && batch[0].GetProperty("tool").GetString() != "new_document")
                {
                    await session.EnsureBaselineAsync(ct);
                }
                if (firstStep < 0.0)
                {
                    firstStep = first.Elapsed.TotalSeconds;
                }
                // Started and stopped around each batch, so solidworks sums only batch run time.
                solidworks.Start();
                try
                {
                    var (count, error, refusedByUser) = await session.RunBatchAsync(batch, done, null, ui, ct);
                    done += count;
                    failure = error;
                    declined = refusedByUser;
                    // A short count without an error message gets a generic one naming the first
                    // unfinished operation. With done 0 and a batch of 5 that ran 3, it reads
                    // "operation 4 failed".
                    if (error.Length == 0 && count < batch.Count)
                    {
                        failure = $"operation {done + 1} failed";
                    }
                }
                finally
                {
                    solidworks.Stop();
                }
            }
        }

        internal string RefusalOf(JsonElement o)
        {
            return DocumentTarget.Refuse(session._docTarget, o.GetProperty("tool").GetString(), o.GetProperty("arguments"));
        }

        internal void Enqueue(JsonElement op)
        {
            // Operations arriving while the parser reports NeedsPlan are dropped, not queued.
            if (parser.NeedsPlan == null)
            {
                queue.Writer.TryWrite(op);
            }
        }
    }

    private sealed class QuickBuildStream
    {
        public int shown;

        public StringBuilder unsent;

        public string thinkId;

        public Stopwatch sent;

        public StringBuilder thought;

        public Stopwatch said;

        public bool noteShown;

        public QuickBuildRun run;

        internal void EmitCalculations()
        {
            // shown tracks how many calculations were already emitted, so each call emits only new
            // ones, numbered from 1.
            while (shown < run.parser.Calculations.Count)
            {
                run.ui.Emit(new { type = "assistant", text = CalculationLine(run.parser.Calculations[shown], shown + 1) });
                shown++;
            }
        }

        internal void FlushThinking()
        {
            if (unsent.Length == 0)
            {
                return;
            }
            run.ui.Emit(new { type = "thinking_delta", id = thinkId, agent = "lead", text = unsent.ToString() });
            unsent.Clear();
            sent.Restart();
        }

        internal void OnThinking(string piece)
        {
            thought.Append(piece);
            unsent.Append(piece);
            // Buffered thinking is sent once 400 ms have passed since the last send or more than
            // 400 characters are waiting.
            if (sent.Elapsed > TimeSpan.FromMilliseconds(400.0) || unsent.Length > 400)
            {
                FlushThinking();
            }
            // The activity line appears at most every 5 s, and only until the first operation is
            // parsed.
            if (said.Elapsed < TimeSpan.FromSeconds(5.0) || run.parser.Operations.Count > 0)
            {
                return;
            }
            said.Restart();
            // The k figure is the character count divided by 4000, at least 1: 10,000 characters
            // show as "about 2k tokens".
            run.ui.Emit(new { type = "activity", text = $"{run.model.Label} is thinking the design through (about {Math.Max(1, thought.Length / 4000)}k tokens so far) - building starts with its first step" });
        }

        internal void EmitNote()
        {
            if (noteShown || run.parser.Note.Length == 0)
            {
                return;
            }
            noteShown = true;
            // Pending thinking is flushed first so it reaches the UI before the note.
            FlushThinking();
            run.ui.Emit(new { type = "assistant", text = run.parser.Note });
        }

        internal void OnText(string piece)
        {
            // Operations are queued as the parser completes them, before the note and calculations
            // are emitted.
            foreach (var op in run.parser.Feed(piece))
            {
                run.Enqueue(op);
            }
            EmitNote();
            EmitCalculations();
        }
    }

    private sealed class Warmup
    {
        public CancellationToken idle;

        public AgentSession session;

        public QuietUi quiet;

        public Func<string, bool> usable;

        /// <summary>
        /// Each phase has its own try, so a failed or timed-out prepare still lets layout run. Both
        /// also stop when idle cancels.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                var probe = new ModelProbe { warmup = this };
                using var prepare = CancellationTokenSource.CreateLinkedTokenSource(idle);
                prepare.CancelAfter(TimeSpan.FromSeconds(30.0));
                var (client, settings) = await session.PrepareAsync(quiet, prepare.Token, false);
                probe.client = client;
                if (settings.RoutingMode == "task" && !session._metered)
                {
                    // Probes of the three chains start together and are not awaited. This happens
                    // only under task routing on an unmetered session.
                    _ = Task.WhenAll(new string[][] { TaskProfiles.Builder, TaskProfiles.StrongBuilder, TaskProfiles.Lookups }.Select(probe.ProbeAsync));
                }
                await session.SweepDigestsAsync(quiet, prepare.Token, 25000);
            }
            catch
            {
            }
            try
            {
                using var layout = CancellationTokenSource.CreateLinkedTokenSource(idle);
                layout.CancelAfter(TimeSpan.FromSeconds(40.0));
                await session.LayoutAsync(quiet, layout.Token);
            }
            catch
            {
            }
        }

        internal bool IsUsable(string id)
        {
            return session.Usable(Models.ProviderOf(id));
        }
    }

    private sealed class ModelProbe
    {
        public ProviderClient client;

        public Warmup warmup;

        internal async Task ProbeAsync(string[] chain)
        {
            try
            {
                // Models whose provider is unusable are skipped. The walk stops at the first model
                // that passes the health check.
                foreach (var id in chain.Where(warmup.usable ??= warmup.IsUsable))
                {
                    // CancellationToken.None means a probe is not bound by the warmup timeouts.
                    if (await ModelHealth.CheckAsync(client, id, CancellationToken.None))
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }
    }

    private sealed partial class HealthCheck
    {
        public AgentSession session;

        public ProviderClient client;

        public System.Threading.CancellationToken ct;

        public IAgentUi ui;

        public Func<string, bool> usable;

        internal bool IsUsable(string id)
        {
            // Same test as Warmup.IsUsable: the model's provider must be usable by the session.
            return session.Usable(Models.ProviderOf(id));
        }
    }

    // The reader's state: the session it reads through, the caller's token and the latest stamp.
    private sealed partial class BridgeReader
    {
        public AgentSession session;

        public System.Threading.CancellationToken ct;

        public string stamp;
    }

    /// <summary>A document name as the ownership sets hold it: the file name without extension.</summary>
    private static string OwnKey(string name) => Path.GetFileNameWithoutExtension(name);
}
