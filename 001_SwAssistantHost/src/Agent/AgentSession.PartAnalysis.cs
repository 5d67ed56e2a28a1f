/*
 * Reads the open part for the lead model: it surveys the part's features through the app tools,
 * opening the model the request names when the first survey fails, then takes seven view pictures
 * and either reuses a cached read or streams a fresh one from an analysis model. The read and the
 * survey are kept in _partAnalysis and _partSurvey and saved beside the survey they came from, so
 * later runs of the same part skip the model call. The other members build text for the models and
 * the chat: annotation placement prompts and their answers, calculation and bill-of-materials
 * markdown, and UI steps from a plan. They also track shared state across one request: the task
 * progress list, stage timing, whether a part recreation is finished, and which models have
 * declined.
 */
using System.Text;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Anthropic;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
	/// <summary>
	/// Returns text to append to the lead's prompt: empty when the feature is off or no survey
	/// could be read; the survey block alone when the part is not worth a read, no analysis model
	/// is healthy, the call fails or its answer cannot be parsed; and the analysis block followed
	/// by the survey block when a read is reused or made.
	/// </summary>
	private async Task<string> PartAnalysisAsync(string request, IAgentUi ui, CancellationToken ct)
	{
		// Cleared first, so a skipped or failed run leaves no read from an earlier request for
		// PartAnalysisFor to hand to other roles.
		_partAnalysis = null; _partSurvey = null;
		if (!PartAnalysisEnabled || !SolidWorksToolsAvailable || CursorOnly) return "";
		ui.Emit(new { type = "activity", text = "Reading the part's features" });
		// Reading from a drawing window gives no feature tree, so when the survey fails the part the request
		// names is opened and surveyed instead.
		var (error, surveyText) = await AppToolAsync("part_feature_survey", new { }, "return", ui, ct);
		// A reply that does not start with a JSON object counts as a failed survey, the same as a
		// tool error.
		if (error || !surveyText.TrimStart().StartsWith("{"))
		{
			var named = NamedModel(request);
			if (named != null)
			{
				// The survey is retried only if the open succeeded; otherwise the first failure
				// stands and the check below returns empty.
				var (openError, _) = await AppToolAsync("open_document", new { path = named }, "return", ui, ct);
				if (!openError) (error, surveyText) = await AppToolAsync("part_feature_survey", new { }, "return", ui, ct);
			}
		}
		// This second check covers both a request that names no model and a retried survey that
		// still failed.
		if (error || !surveyText.TrimStart().StartsWith("{")) return "";
		// Malformed JSON and a root that is not an object both end here as null.
		JsonObject? survey; try { survey = JsonNode.Parse(surveyText) as JsonObject; } catch { survey = null; }
		if (survey == null) return "";
		_partSurvey = survey;
		// The survey goes with the reading whatever the reading produced, so its entity ids are always at hand.
		var surveyBlock = "\n\nPART SURVEY (current - do not survey again; entity ids for the dimension plan and the drawing tools):\n" + surveyText + "\n";
		// When PartAnalysis.Worth rejects the survey, the lead still gets the survey, but no
		// pictures are taken and no model is asked.
		if (!PartAnalysis.Worth(survey)) return surveyBlock;
		// The pictures the model gets with the survey.
		var pictures = new List<UserImage>();
		try
		{
			// Pictures are optional: any failure other than cancellation is traced and the read
			// goes ahead with an empty list.
			var shots = FromBridge(await CallBridgeAsync("capture_views",
				JsonSerializer.SerializeToElement(new { views = new[] { "front", "back", "top", "bottom", "right", "left", "isometric" } }), "return", ct));
			pictures = shots.Content.OfType<ImageItem>().Select(i => new UserImage(i.MediaType, i.Base64)).ToList();
		}
		catch (OperationCanceledException) { throw; }
		catch (Exception ex) { RunTrace.Append(ConversationId, "app", "-", 0, "(part analysis)", true, 0, $"no pictures: {ex.Message}"); }
		// The same part asks the same question each time, so its read is reused until the part changes.
		var cacheFile = AnalysisCacheFile(survey);
		// Any file or parse error in the cache is swallowed and treated as a miss, so a fresh read
		// follows.
		try
		{
			if (File.Exists(cacheFile))
			{
				// The cache file holds the analysis with its source survey under "_survey" (see
				// SaveAnalysis); that entry is taken out and Rebind is given the stored and the
				// current survey, and only a JsonObject result is used.
				var cached = PartAnalysis.Parse(File.ReadAllText(cacheFile), out _);
				if (cached != null && cached["_survey"] is JsonObject cachedSurvey && cached.Remove("_survey")
					 && PartAnalysis.Rebind(cached, cachedSurvey, survey) is JsonObject rebound)
				{
					// The "_model" entry is written before saving, so a reused read can still name
					// the model that made it.
					_partAnalysis = rebound; _partAnalysisModel = rebound["_model"]?.ToString() ?? "an earlier read";
					RunTrace.Append(ConversationId, "app", "-", 0, "(part analysis)", false, 0, $"reused {Path.GetFileName(cacheFile)}");
					ui.Emit(new { type = "assistant", text = PartAnalysis.Card(rebound, $"{_partAnalysisModel}, reused - the part has not changed") });
					return PartAnalysis.Block(rebound, "lead", _partAnalysisModel) + surveyBlock;
				}
			}
		}
		catch { }
		// No healthy analysis model means the lead works from the survey alone.
		var analysisModel = FirstHealthy(AnalysisModels);
		if (analysisModel is null) return surveyBlock;
		var model = Models.Get(analysisModel);
		// RulesOfThumbFor is told only whether the survey holds a parting_line object.
		var prompt = PartAnalysis.Prompt(request, surveyText, PartAnalysis.RulesOfThumbFor(survey["parting_line"] is JsonObject),
			pictures.Count);
		ui.Emit(new { type = "activity", text = $"{model.Label} is reading the part like an engineer" });
		var started = Stopwatch.StartNew();
		var text = new StringBuilder();
		// A model that writes no answer at medium effort is asked once more at low effort.
		foreach (var effort in new[] { "medium", "low" })
		{
			// Each attempt starts from an empty buffer, so nothing from the medium-effort attempt
			// mixes into the low-effort one.
			text.Clear();
			var shown = 0;
			Message response;
			try
			{
				response = await _client.StreamTextAsync(new MessageCreateParams
				{
					Model = model.Id, MaxTokens = 64000,
					Messages = [new MessageParam { Role = Role.User, Content = Attach(pictures, prompt) }]
				}, piece =>
				{
					text.Append(piece);
					// A progress line goes out each time at least 2,500 more characters have
					// arrived: after one at 2,600 characters, the next comes at 5,100 or later.
					if (text.Length - shown >= 2500)
					{
						shown = text.Length;
						ui.Emit(new { type = "activity", text = $"{model.Label} is writing the part analysis ({text.Length:N0} characters so far)" });
					}
				}, ct, effort);
			}
			catch (OperationCanceledException) { throw; }
			catch (Exception ex)
			{
				RunTrace.Append(ConversationId, "app", "-", 0, "(part analysis)", true, started.ElapsedMilliseconds, $"{model.Label} failed: {ex.Message}");
				// A failed call ends the read at once; the low-effort retry is only for a call
				// that succeeded but returned nothing usable.
				return surveyBlock;
			}
			// Each attempt is logged and metered, including one that produced no answer.
			ApiRequestLog.Append(ConversationId, "part-analysis", model, effort, 1, started.ElapsedMilliseconds, response.Usage,
				response.StopReason?.ToString() ?? "unknown");
			Meter("lead", model.Id, response.Usage, _current, null, ProviderClient.ViaSubscription(response));
			// When the stream delivered no text, the text blocks of the final message are used
			// instead.
			if (text.Length == 0)
				foreach (var block in response.Content)
					if (block.TryPickText(out var textBlock)) text.Append(textBlock.Text);
			// A '{' is the only test here; full parsing happens after the loop. After the
			// low-effort attempt the loop ends anyway, so text may still lack JSON and Parse
			// reports it.
			if (text.ToString().Contains('{')) break;
			RunTrace.Append(ConversationId, "app", "-", 0, "(part analysis)", true, started.ElapsedMilliseconds,
				$"{model.Label} at {effort} effort wrote no answer ({response.StopReason})");
		}
		// The raw answer is kept beside the run traces.
		try
		{
			// The raw answer is written whether or not it parses, one file per conversation,
			// overwritten by each run.
			var dir = Path.Combine(SettingsStore.Dir, "runs");
			_ = Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, $"{ConversationId}-part-analysis.raw.txt"), text.ToString());
		}
		catch { }
		// The answer is parsed once here; on failure the reason goes to the trace and the lead
		// gets only the survey.
		var analysis = PartAnalysis.Parse(text.ToString(), out var parseError);
		if (analysis == null)
		{
			RunTrace.Append(ConversationId, "app", "-", 0, "(part analysis)", true, started.ElapsedMilliseconds,
				$"the answer could not be read ({text.Length} characters): {parseError}");
			return surveyBlock;
		}
		// Set before saving, so the cached copy carries the model label read back on reuse.
		analysis["_model"] = model.Label;
		_partAnalysis = analysis; _partAnalysisModel = model.Label; SaveAnalysis(cacheFile, analysis, survey);
		// These counts go only to the trace line below.
		var features = (analysis["features"] as JsonArray)?.Count ?? 0;
		var dimensionItems = (analysis["drawing"]?["dimension_plan"] as JsonArray)?.Count ?? 0;
		RunTrace.Append(ConversationId, "app", "-", 0, "(part analysis)", false, started.ElapsedMilliseconds,
			$"{model.Label}: {features} elements, {dimensionItems} dimension items");
		ui.Emit(new { type = "assistant", text = PartAnalysis.Card(analysis, model.Label) });
		return PartAnalysis.Block(analysis, "lead", model.Label) + surveyBlock;
	}

	/// <summary>Keeps a part's analysis, with the survey it was made from, for the next run.</summary>
	public static void SaveAnalysis(string cacheFile, JsonObject analysis, JsonObject survey)
	{
		try
		{
			// Clones are stored, so adding "_survey" and dropping profile_ms do not change the
			// objects held in _partAnalysis and _partSurvey.
			var storedAnalysis = (JsonObject)analysis.DeepClone();
			var storedSurvey = (JsonObject)survey.DeepClone(); _ = storedSurvey.Remove("profile_ms");
			storedAnalysis["_survey"] = storedSurvey;
			_ = Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
			File.WriteAllText(cacheFile, storedAnalysis.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		}
		catch { /* caching is an optimization */ }
	}

	/// <summary>Where a part's analysis is kept between runs - per part, and per what the survey described.</summary>
	public static string AnalysisCacheFile(JsonObject survey) =>
		Path.Combine(SettingsStore.Dir, "part-analysis", $"{PartAnalysis.CacheKey(survey)}.json");

	/// <summary>The part's analysis for a model in the given role; the lead already has it with the survey.</summary>
	private string PartAnalysisFor(string role) => _partAnalysis is null || role == "lead" ? "" : PartAnalysis.Block(_partAnalysis, role, _partAnalysisModel);

	/// <summary>
	/// Builds the instruction for one drawing view; listJson is inserted verbatim, and the answer
	/// format it asks for is the one ParsePlacements reads.
	/// </summary>
	public static string PlacementPrompt(string view, string listJson) =>
		"You are the senior draftsman placing the annotations of drawing view '" + view + "'. The picture shows the view zoomed, "
		+ "with a grid in SHEET millimetres (labels along the top and the left edge), every annotation in a red box with its number, "
		+ "this view's outline as a blue dashed rectangle and other views as grey dashed rectangles.\n"
		+ "Give every numbered annotation the sheet point (mm) where the centre of its text must be:\n"
		+ "- outside this view's outline wherever possible, on the side nearest its feature, with a short leader or extension lines "
		+ "that cross no other view, no other leader and no dimension line;\n"
		+ "- dimensions in tidy parallel rows or columns: the first about 10 mm from the part, the next ones 8 mm further out, "
		+ "the shortest nearest the part; values of one direction lined up;\n"
		+ "- callouts, frames, datum symbols and notes next to their feature, never on the part's lines or on other text;\n"
		+ "- nothing over a grey rectangle, the title block or past the sheet frame; stay inside the region shown;\n"
		+ "- an annotation that already sits right keeps its current centre.\n"
		+ "THE ANNOTATIONS (number, name, kind, text, current box [x1, y1, x2, y2] in sheet mm):\n"
		+ listJson
		+ "\nAnswer with ONLY this JSON: {\"placements\": [{\"n\": 1, \"x_mm\": 123.4, \"y_mm\": 210.0}, ...]} - one entry per number.";

	/// <summary>
	/// Takes the text from the first '{' to the last '}', so prose or fences around the JSON are
	/// ignored: "Here: {\"placements\":[...]} done" parses the middle. Entries lacking a numeric n,
	/// x_mm or y_mm are skipped, a repeated n keeps its last point, and invalid JSON gives an empty
	/// dictionary.
	/// </summary>
	public static Dictionary<int, (double x, double y)> ParsePlacements(string text)
	{
		var placements = new Dictionary<int, (double, double)>();
		var start = text.IndexOf('{');
		var end = text.LastIndexOf('}');
		if (start < 0 || end <= start) return placements;
		try
		{
			if (JsonNode.Parse(text[start..(end + 1)])?["placements"] is JsonArray list)
				foreach (var item in list)
					if (item?["n"] is JsonValue n && n.TryGetValue<int>(out var number)
						&& item["x_mm"] is JsonValue x && x.TryGetValue<double>(out var xMm)
						&& item["y_mm"] is JsonValue y && y.TryGetValue<double>(out var yMm))
						placements[number] = (xMm, yMm);
		}
		catch { }
		return placements;
	}

	private void EmitProgress(IAgentUi ui)
	{
		// Does nothing while there is no progress list.
		if (_progress != null) ui.Emit(_progress.Event());
	}

	private void BeginProgress(JsonElement? plan, bool drawing, IAgentUi ui)
	{
		// A plan with no progress list keeps any earlier _progress, so a later request goes on
		// with that list.
		var progress = TaskProgress.FromPlan(plan);
		if (progress != null) _progress = progress;
		if (_progress == null) return;
		_progress.AddCheck(drawing ? "Check the drawing" : "Measure the result against the request");
		_progress.Start();
		EmitProgress(ui);
	}

	private ToolOutput ProgressTool(JsonElement input, IAgentUi ui)
	{
		if (_progress == null) return ToolOutput.Text("No task progress list for this request - carry on.", false);
		// A missing or non-numeric "done" is read as 0 steps; the UI is updated only when
		// StepsDone reports a change, but the reply always echoes the count.
		var done = input.TryGetProperty("done", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
		var note = input.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
		if (_progress.StepsDone(done, note)) EmitProgress(ui);
		return ToolOutput.Text($"Noted: {done} step(s) done.", false);
	}

	private void EmitTiming(IAgentUi ui)
	{
		// Stages shorter than half a second are dropped from both the list and the total: 0.3,
		// 2.04 and 5.0 seconds give a total of 7.0 over two stages.
		var stages = _clock!.Stages.Where(x => x.Item2 >= 0.5).ToList();
		if (stages.Count > 0)
			ui.Emit(new
			{
				type = "timing",
				seconds = Math.Round(stages.Sum(x => x.Item2), 1),
				stages = stages.Select(x => new { stage = x.Item1, seconds = Math.Round(x.Item2, 1) })
			});
	}

	/// <summary>
	/// Output token cap for quick calls: 64000 for the anthropic and openai providers, 32000 for
	/// any other.
	/// </summary>
	internal static int QuickCap(ModelInfo model) => model.Provider is "anthropic" or "openai" ? 64000 : 32000;

	/// <summary>
	/// Tries the StrongBuilder ids before the Builder ids, skipping the current model, unusable
	/// providers and models known to be unhealthy; a model with no health record counts as usable.
	/// Null when none is left.
	/// </summary>
	private ModelInfo? AnotherQuickModel(ModelInfo current) =>
		TaskProfiles.StrongBuilder.Concat(TaskProfiles.Builder)
			.Where(id => id != current.Id && Usable(Models.ProviderOf(id)) && (!ModelHealth.Known(id, out var healthy) || healthy))
			.Select(id => Models.Get(id))
			.FirstOrDefault();

	internal static string CalculationBlock(int number, string title, string inputs, string reasoning, string equation, string result, string decision)
	{
		// The title is trimmed and loses trailing periods; blank fields add no line, so a
		// calculation with only a title and a result gives a heading and one line.
		var sb = new StringBuilder($"**Calculation {number}: {title.Trim().TrimEnd('.')}**\n");
		void Line(string label, string text)
		{
			if (!string.IsNullOrWhiteSpace(text)) sb.Append($"- **{label}:** {text.Trim()}\n");
		}
		Line("Inputs", inputs);
		Line("Reasoning", reasoning);
		Line("Calculation", equation);
		Line("Result", result);
		Line("Used in the design", decision);
		return sb.ToString().TrimEnd();
	}

	internal static string CalculationLine(string line, int number)
	{
		// Splits on " | ". Six or more parts give title, inputs, reasoning, equation, result and
		// decision, with any extra parts joined back into the decision; five parts omit reasoning,
		// as in "Shaft | T=10 Nm | tau=T/Z | 20 MPa | 8 mm chosen"; anything shorter is shown as
		// one plain line.
		var parts = line.Split(" | ").Select(x => x.Trim()).ToArray();
		if (parts.Length >= 6)
			return CalculationBlock(number, parts[0], parts[1], parts[2], parts[3], parts[4], string.Join(" | ", parts.Skip(5)));
		if (parts.Length == 5)
			return CalculationBlock(number, parts[0], parts[1], "", parts[2], parts[3], parts[4]);
		return $"**Calculation {number}:** {line.Trim()}";
	}

	internal static string CalculationsText(JsonElement? plan)
	{
		// Anything but an object plan with a "calculations" array gives no text.
		if (plan is not { ValueKind: JsonValueKind.Object } root
			|| !root.TryGetProperty("calculations", out var list) || list.ValueKind != JsonValueKind.Array)
			return "";
		var blocks = new List<string>();
		foreach (var c in list.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object))
		{
			string Field(string name) =>
				!c.TryGetProperty(name, out var v) ? ""
				: (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()).Trim();
			// Entries with neither a title nor an equation are skipped, and numbering counts only
			// kept entries, so the numbers stay consecutive. Non-string values are shown as their
			// raw JSON text.
			if (Field("title").Length != 0 || Field("equation").Length != 0)
				blocks.Add(CalculationBlock(blocks.Count + 1, Field("title"), Field("inputs"), Field("reasoning"),
					Field("equation"), Field("result"), Field("decision")));
		}
		return string.Join("\n\n", blocks);
	}

	private async Task<string> BomTextAsync(CancellationToken ct)
	{
		// Without the SOLIDWORKS tools there is no bill of materials; any failure other than
		// cancellation also gives empty text.
		if (!SolidWorksToolsAvailable) return "";
		try
		{
			var bom = FromBridge(await CallBridgeAsync("get_bom",
				JsonSerializer.SerializeToElement(new { top_level_only = true }), "approved", ct));
			if (bom.IsError) return "";
			// All text items of the reply are joined by newlines and parsed as one JSON document.
			using var doc = JsonDocument.Parse(string.Join("\n", bom.Content.OfType<TextItem>().Select(t => t.Text)));
			return BomTable(doc.RootElement);
		}
		catch (OperationCanceledException) { throw; }
		catch { return ""; }
	}

	internal static string BomTable(JsonElement bom)
	{
		string S(JsonElement row, string name) =>
			!row.TryGetProperty(name, out var v) ? ""
			: v.ValueKind != JsonValueKind.String ? v.ToString()
			: v.GetString() ?? "";
		// Pipes and newlines are replaced, so a value cannot break the markdown table row.
		string Cell(string text) => text.Replace("|", "/").Replace("\n", " ").Trim();

		if (!bom.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
			return "";
		var sb = new StringBuilder("**Bill of materials - " + Cell(S(bom, "assembly")) + "**\n\n"
			+ "| Item | Qty | Part | Description | Material | Source |\n|---|---|---|---|---|---|\n");
		foreach (var row in rows.EnumerateArray())
		{
			var partNo = S(row, "manufacturer_part_number");
			var link = S(row, "catalogue_link");
			// A row counts as bought when it names a manufacturer or a manufacturer part number,
			// otherwise as made; the catalogue link is added only when it starts with "http".
			var source = partNo.Length > 0 || S(row, "manufacturer").Length > 0
				? ("Bought: " + Cell(S(row, "manufacturer")) + " " + Cell(partNo)).Trim()
					+ (link.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? " - [catalogue](" + link.Trim() + ")" : "")
				: "Made";
			var number = S(row, "part_number");
			// Without a part number, the file name without its extension names the part.
			var part = number is { Length: > 0 } ? number : Path.GetFileNameWithoutExtension(S(row, "file"));
			sb.Append($"| {S(row, "item")} | {S(row, "quantity")} | {Cell(part)} | {Cell(S(row, "description"))} | {Cell(S(row, "material"))} | {source} |\n");
		}
		return sb.ToString().TrimEnd();
	}

	/// <summary>
	/// Collects plan lines whose text, after an optional "3." or "3)" number or bullet and optional
	/// bold marker, begins with "UI:": "2. **UI: open the sheet" matches, "Use the UI: ..." does
	/// not.
	/// </summary>
	internal static List<string> UiSteps(JsonElement? plan) =>
		Regex.Matches(Str(plan, "plan") ?? "", @"^\s*(?:\d+[.)]|[-*•])?\s*(?:\*\*)?UI:.*$", RegexOptions.Multiline)
			.Select(m => m.Value.Trim())
			.ToList();

	private void BeginRecreate(string message)
	{
		List<string> work;
		// The work list is copied under a lock on _digest, so it is not read while another thread
		// changes it.
		lock (_digest) work = [.. _digest.Select(d => d.Item1)];
		// A request enters recreation mode when the message applies to the work done so far or the
		// pending request is a recreation; the verdict and push counters start over either way.
		_recreate = RecreateTask.Applies(message, work) || RecreateTask.Is(_pending?.Request);
		_compareVerdict = null;
		_recreatePushes = 0;
		_changesAtPush = 0;
	}

	// Notes the finding of the last comparison, and forgets it when a later call changes the geometry.
	private void NoteCompare(string tool, string line, bool error)
	{
		// A failed tool call leaves the last verdict as it was.
		if (error) { return; }
		var verdict = RecreateTask.Verdict(line);
		if (verdict != null) { _compareVerdict = verdict; return; }
		// A geometry-changing call after a comparison clears the verdict, so an earlier
		// "identical" cannot end a run whose part has since changed.
		if (IsProgress(tool) && RecreateTask.ChangesGeometry(tool)) { _compareVerdict = null; }
	}

	/// <summary>What to carry on with while a recreation is unfinished, or null once there is nothing left to say.</summary>
	private string? RecreateLeft(int changes)
	{
		// Returns null when not recreating, once the parts were found identical, or after
		// MaxRecreatePushes nudges.
		if (!_recreate || _compareVerdict == "identical" || _recreatePushes >= MaxRecreatePushes) return null;
		// No nudge is repeated without new changes: after a push at 4 changes, a call at 4 returns
		// null, and a call at 6 pushes again.
		if (_recreatePushes > 0 && changes == _changesAtPush) return null;
		_recreatePushes++;
		_changesAtPush = changes;
		return _compareVerdict switch
		{
			null when changes == 0
				=> "Nothing has been built yet. The whole part is to be rebuilt: read the first stage with read_recipe (or read_profile) and build it now, then go on through every stage. A large part or a tight tolerance is no reason to stop - compare_parts calculates the tolerance.",
			null => "Not finished: the part as it is now has not been compared. Build what is still missing, then run compare_parts.",
			_ => "Not finished: compare_parts did not find the parts identical. Build or correct what it lists, then compare again."
		};
	}

	/// <summary>The outcome stated in the final summary rather than left to it - so a finished recreation says, in those words.</summary>
	private string RecreateOutcome() => _compareVerdict switch
	{
		"identical" => "**Compared with the original: identical** - size, volume, subtraction both ways, every face and the form/fit/function features.",
		"different" => "**Not finished: the rebuilt part is not identical to the original.** The last comparison lists what differs. Say **continue** to carry on from here.",
		"inconclusive" => "**Not proved:** the last comparison could not finish every check. Say **continue** to carry on from here.",
		_ => "**Not proved:** the rebuilt part was not compared with the original after its last change. Say **continue** to carry on from here."
	};

	/// <summary>
	/// Records the refusing model and, while fewer than MaxRefusals models have declined, asks
	/// AutoRouting for another; the last argument is true only for the executor, lead and reviewer
	/// roles. With no successor it tells the user who declined and returns null.
	/// </summary>
	private ModelInfo? AfterRefusal(string role, ModelInfo model, string? category, IAgentUi ui)
	{
		_refusedBy.Add(model.Id);
		RunTrace.Append(ConversationId, role, model.Id, 0, "(declined)", true, 0,
			$"stop reason refusal, category {category ?? "not given"}");
		var next = _refusedBy.Count < MaxRefusals
			? AutoRouting.AfterRefusal(model.Id, _refusedBy, Exhausted(), ProviderAccess.HasKey, role is "executor" or "lead" or "reviewer")
			: null;
		if (next is not null) return Models.Get(next);
		var told = _refusedBy.Count > 1
			? "These models declined this request: " + string.Join(", ", _refusedBy.Select(id => Models.Get(id).Label))
			: $"{model.Label} declined this request and no other model is available";
		ui.Emit(new { type = "error", message = $"{told}{(string.IsNullOrEmpty(category) ? "." : $" (reason given: {category}).")} Work done so far stays in SOLIDWORKS." });
		return null;
	}
}
