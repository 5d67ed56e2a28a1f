using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Anthropic.Models.Messages;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Agent;

/// <summary>Direct Anthropic/OpenAI transport with the SDK's message contract.</summary>
public sealed partial class ProviderClient
{
	/// <summary>Process-wide pool shared by every client that uses the default transport.</summary>
	private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
	{
		AllowAutoRedirect = false,
		PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
		ConnectTimeout = TimeSpan.FromSeconds(30),
	}) { Timeout = TimeSpan.FromMinutes(10) };
	/// <summary>
	/// A transport failure faster than this may be retried once.
	/// </summary>
	internal static TimeSpan FastFailure = TimeSpan.FromSeconds(5);
	internal static TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
	private readonly HttpClient _http;
	private readonly Func<string, string> _key;
	private readonly Func<string, string>? _baseUrl;
	/// <summary>
	/// Entries live only as long as their key object, which the table does not keep alive.
	/// </summary>
	private readonly ConditionalWeakTable<object, NativeHistory> _histories = [];
	public ProviderClient(HttpClient? http = null, Func<string, string>? key = null, Func<string, string>? baseUrl = null)
	{
		_http = http ?? SharedHttp;
		_key = key ?? (p => SettingsStore.GetApiKey(p));
		_baseUrl = baseUrl;
	}

	/// <summary>A client that sends no provider API key at all: model keys live on the gateway and the request
	/// carries the license instead, so this process holds and transmits nothing that can bill a model.</summary>
	public static ProviderClient ForGateway(string gatewayUrl, HttpMessageHandler? inner = null)
	{
		// Provider endpoints answer with redirects; the gateway's path is fixed and ours, so it never asks.
		HttpMessageHandler handler = inner ?? new HttpClientHandler { AllowAutoRedirect = false };
		// "no-license" is non-empty, so RequireKey never throws on the gateway path, and a missing
		// license is reported by the gateway instead. The provider name is joined after exactly
		// one slash, even if gatewayUrl ends with one.
		return new ProviderClient(new HttpClient(new GatewayHandler(handler)) { Timeout = TimeSpan.FromMinutes(16) },
			_ => Licensing.LicenseClient.Token() ?? "no-license",
			p => gatewayUrl.TrimEnd('/') + "/" + p);
	}

	/// <summary>Sends a request making only safe transport retries. Caller cancellation is never a transport
	/// failure; once retries are exhausted, a transport failure surfaces as a ProviderLimitException so it is
	/// reported and recorded like any other provider failure.
	/// <para>A failure that came back quickly cannot have finished reading a body, so nothing billed is in flight
	/// and one immediate second attempt is safe. A failure that took long has already spent real billed latency,
	/// and the whole operation is already several minutes of waiting the user may walk away from, so the call
	/// ends instead of repeating it.</para></summary>
	private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, string provider,
		HttpCompletionOption option, CancellationToken ct)
	{
		// make() builds a new request each pass because a sent HttpRequestMessage cannot be sent
		// again.
		for (int attempt = 0; ; attempt++)
		{
			// Timed per attempt, so the first attempt's duration alone decides the retry.
			Stopwatch started = Stopwatch.StartNew();
			using HttpRequestMessage req = make();
			try
			{
				// The response is returned undisposed, and the caller owns it.
				return await _http.SendAsync(req, option, ct);
			}
			catch (Exception ex) when (!ct.IsCancellationRequested && TransportFailure(ex))
			{
				// Only the first attempt may be repeated, and only if it failed in under
				// FastFailure. For example, a drop after 2 s waits RetryDelay and tries again,
				// while a drop after 6 s, or any second drop, becomes
				// ProviderLimitException.Connection.
				if (attempt == 0 && started.Elapsed < FastFailure)
				{
					// Cancellation during the wait throws OperationCanceledException rather than a
					// connection failure.
					await Task.Delay(RetryDelay, ct);
					continue;
				}
				throw ProviderLimitException.Connection(provider, ex);
			}
		}
	}

	/// <summary>Transport failures a second attempt can actually fix: a dropped connection without an HTTP status,
	/// an I/O failure or a socket failure anywhere in the chain. Cancellation, exhausted credit, a busy rave and
	/// a provider limit are never transport failures, even when wrapped.</summary>
	private static bool TransportFailure(Exception ex) =>
		ex is not (OperationCanceledException or CreditExhaustedException or RaveBusyException or ProviderLimitException)
		&& Inner<CreditExhaustedException>(ex) is null && Inner<RaveBusyException>(ex) is null
		&& (Inner<HttpRequestException>(ex) is { StatusCode: null }
			|| Inner<IOException>(ex) is not null
			|| Inner<SocketException>(ex) is not null);

	/// <summary>
	/// The walk starts at ex itself and follows only InnerException.
	/// </summary>
	private static T? Inner<T>(Exception ex) where T : Exception
	{
		for (Exception? e = ex; e is not null; e = e.InnerException)
		{
			if (e is T hit)
			{
				return hit;
			}
		}
		return null;
	}

	/// <summary>Reads a streamed Responses answer up to its final response object. A failure reported inside the
	/// stream is raised and never rendered as success; a stream that ends early is an IOException.</summary>
	private static async Task<string> FinalResponseAsync(HttpResponseMessage res, CancellationToken ct,
		LiveAnswer? live = null)
	{
		using Stream stream = await res.Content.ReadAsStreamAsync(ct);
		using StreamReader reader = new(stream, Encoding.UTF8);
		int streamedLength = 0;
		while (await reader.ReadLineAsync(ct) is string entry)
		{
			// Event names, comments and blank separators are skipped. Only data lines carry
			// payloads.
			if (!entry.StartsWith("data:", StringComparison.Ordinal)) continue;
			// Drops the five-character "data:" prefix.
			string data = entry[5..].Trim();
			if (data.Length == 0 || data == "[DONE]") continue;
			JsonNode? chunk;
			// An unreadable chunk is skipped, not fatal.
			try { chunk = JsonNode.Parse(data); }
			catch { continue; }
			string? type = S(chunk, "type");
			if (live is not null)
			{
				string? delta = S(chunk, "delta");
				if (!string.IsNullOrEmpty(delta))
				{
					if (type == "response.reasoning_summary_text.delta") live.Thinking?.Invoke(delta);
					else if (type is "response.output_text.delta" or "response.function_call_arguments.delta")
						live.Writing?.Invoke(streamedLength += delta.Length);
				}
			}
			// An incomplete response is returned like a completed one, so the caller decides what
			// the missing part means.
			if (type == "response.completed" || type == "response.incomplete")
			{
				JsonNode? response = chunk?["response"];
				if (response is not null) return response.ToJsonString();
			}
			if (type == "response.failed" || type == "error")
			{
				// The error is looked for in the response, then at the top level, then the whole
				// chunk is used.
				JsonNode? error = chunk?["response"]?["error"] ?? chunk?["error"] ?? chunk;
				string failure = error?.ToJsonString() ?? "";
				// Text saying "overloaded" is classified as if HTTP 529; otherwise status 0 leaves
				// the decision to the text alone.
				string? kind = ProviderLimitException.KindOf(failure.Contains("overloaded") ? 529 : 0, failure);
				if (kind is not null)
				{
					throw new ProviderLimitException("openai", kind, $"openai API: {kind}.");
				}
				throw new InvalidOperationException("openai API: the answer failed while it was being written. " + "Retry later.");
			}
		}
		// Reached only when the stream closed with neither a final response nor a failure.
		throw new IOException("the answer stream ended before it was complete");
	}

	/// <summary>One provider API key validated per call, so a rave on a user's own keys fails up front
	/// if any model it would run on has no key, and nothing bills until every provider can be paid.</summary>
	public void RequireModels(IEnumerable<string> models)
	{
		// Blank names are ignored and each provider is checked once. The first provider without a
		// key throws before anything is sent.
		foreach (string provider in models.Where(m => !string.IsNullOrWhiteSpace(m)).Select(Models.ProviderOf).Distinct())
			RequireKey(provider);
	}

	private string RequireKey(string provider)
	{
		string? key = _key(provider);
		if (string.IsNullOrEmpty(key)) throw new InvalidOperationException($"No {provider} API key configured. Open Settings and add that provider's key.");
		return key;
	}

	/// <summary>The same envelope, with the answer coming back as it is written. The request shape and the
	/// reply shape are unchanged - the stream is only a second way of reading them - so everything downstream
	/// of a completed answer is the code that already ran in production, and a stream that cannot be read
	/// turns into the same ProviderLimitException the rest of the agent already renders and records.
	/// <para>HttpCompletionOption.ResponseHeadersRead is what makes this worth having: without it HttpClient
	/// waits for the whole body and the loop of chunk readers below is a loop over data that was already here.</para></summary>
	private async Task<Message> AnthropicStreamedAsync(JsonObject source, ModelInfo model, string key, LiveAnswer live, CancellationToken ct)
	{
		// Cloned so the caller's body is never modified.
		JsonObject native = (JsonObject)source.DeepClone();
		native["model"] = model.ApiId;
		native["stream"] = true;
		// Serialized once and reused by every send, since each send needs a fresh request message.
		string payload = native.ToJsonString();
		string url = (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL")?.TrimEnd('/') ?? "https://api.anthropic.com") + "/v1/messages";
		int attempt = 0;
		HttpResponseMessage res;
		while (true)
		{
			res = await SendAsync(() =>
			{
				HttpRequestMessage r = new(HttpMethod.Post, url);
				r.Headers.Add("x-api-key", key);
				r.Headers.Add("anthropic-version", "2023-06-01");
				r.Content = new StringContent(payload, Encoding.UTF8, "application/json");
				return r;
			}, "anthropic", HttpCompletionOption.ResponseHeadersRead, ct);
			if (res.IsSuccessStatusCode) { break; }
			int status = (int)res.StatusCode;
			string body = await res.Content.ReadAsStringAsync(ct);
			// The failed response is released before retrying or throwing.
			res.Dispose();
			// Up to two extra sends for 408, 409, 429 or any 5xx, waiting RetryDelay times 1 and
			// then times 2. That makes at most three sends, and SendAsync may repeat each one once
			// more after a fast transport failure.
			if (!(attempt < 2 && (status is 408 or 409 or 429 || status >= 500)))
			{
				if (ProviderLimitException.KindOf(status, body) is { } kind)
				{
					throw new ProviderLimitException("anthropic", kind, $"anthropic API returned HTTP {status} ({kind}).");
				}
				string guidance = status is 401 or 403
					? "Check this provider's API key and model access."
					: status is 400 or 404 or 413
						? "Check the model ID, model capabilities and attachment size."
						: "The provider request failed; retry later.";
				throw new InvalidOperationException($"anthropic API returned HTTP {status}. {guidance}");
			}
			await Task.Delay(RetryDelay * (attempt + 1), ct);
			attempt++;
		}
		using HttpResponseMessage reply = res;
		// Any read failure that counts as a transport failure, including the IOException for an
		// unfinished stream, leaves as ProviderLimitException.Connection. A ProviderLimitException
		// or InvalidOperationException raised from an error event passes through unchanged,
		// because TransportFailure excludes the first and never matches the second.
		try
		{
			// A proxy that ignores "stream" returns the whole answer as JSON, read as is.
			if (reply.Content.Headers.ContentType?.MediaType != "text/event-stream")
			{
				// A proxy that ignores "stream" still answers with the SDK's own JSON shape, so it is read as
				// a whole answer rather than failing that proxy.
				string whole = await reply.Content.ReadAsStringAsync(ct);
				return JsonSerializer.Deserialize<Message>(JsonNode.Parse(whole))!;
			}
			// Sorted by index, so the final content keeps the provider's block order whatever
			// order the events arrive in.
			SortedDictionary<int, JsonObject> blocks = [];
			Dictionary<int, StringBuilder> parts = [];
			JsonNode? message = null;
			JsonObject usage = [];
			// Used when no message_delta carries a stop reason.
			string stop = "end_turn";
			bool finished = false;
			int streamedLength = 0;
			using Stream stream = await reply.Content.ReadAsStreamAsync(ct);
			using StreamReader reader = new(stream, Encoding.UTF8);
			// Events are "event: name" then "data: json", separated by a blank line. Reading per line and keeping only
			// the data lines is all the envelope needs; every payload repeats its own "type", so the event name carries
			// nothing this method would not read again.
			while (await reader.ReadLineAsync(ct) is { } line)
			{
				if (!line.StartsWith("data:", StringComparison.Ordinal)) { continue; }
				string json = line[5..].Trim();
				if (json.Length == 0) { continue; }
				JsonNode? e;
				try { e = JsonNode.Parse(json); }
				catch { continue; }
				switch (S(e, "type"))
				{
					case "error":
						string detail = S(e!["error"], "type") + " " + S(e["error"], "message");
						string? limit = ProviderLimitException.KindOf(detail.Contains("overloaded") ? 529 : 0, detail);
						if (limit is not null) { throw new ProviderLimitException("anthropic", limit, $"anthropic API: {limit}."); }
						throw new InvalidOperationException("The anthropic API ended the answer with an error.");
					case "message_start":
						message = e!["message"];
						// A JsonNode can have only one parent, so usage and blocks are cloned
						// before being placed in the new message object.
						if (message?["usage"] is JsonObject u) { usage = (JsonObject)u.DeepClone(); }
						break;
					case "content_block_start":
						if (e!["content_block"] is not JsonObject block) { break; }
						// A repeated index replaces the block and restarts its text.
						blocks[(int)N(e, "index")] = (JsonObject)block.DeepClone();
						parts[(int)N(e, "index")] = new StringBuilder();
						break;
					case "content_block_delta":
						int at = (int)N(e, "index");
						// Deltas for an index that never started are dropped.
						if (!blocks.TryGetValue(at, out JsonObject? open))
						{
							break; // A block that never arrived has nothing of its own to add to.
						}
						JsonNode? delta = e!["delta"];
						switch (S(delta, "type"))
						{
							case "text_delta": parts[at].Append(S(delta, "text"));
								// Writing receives the running total of text and argument
								// characters, not the fragment. Thinking is not counted.
								live.Writing?.Invoke(streamedLength += S(delta, "text")?.Length ?? 0); break;
							case "input_json_delta": parts[at].Append(S(delta, "partial_json"));
								live.Writing?.Invoke(streamedLength += S(delta, "partial_json")?.Length ?? 0); break;
							case "thinking_delta": parts[at].Append(S(delta, "thinking"));
								if (S(delta, "thinking") is { Length: > 0 } side) live.Thinking?.Invoke(side); break;
							// The signature arrives whole, so it replaces rather than appends.
							case "signature_delta": open["signature"] = S(delta, "signature"); break;
						}
						break;
					case "content_block_stop":
						int done = (int)N(e, "index");
						if (!blocks.TryGetValue(done, out JsonObject? finish))
						{
							break;
						}
						string gathered = parts[done].ToString();
						switch (S(finish, "type"))
						{
							// Text, thinking and a call's arguments arrive as fragments of one longer string, so
							// a block becomes its own whole only once it has stopped growing.
							case "text": finish["text"] = S(finish, "text") + gathered; break;
							case "thinking": finish["thinking"] = S(finish, "thinking") + gathered; break;
							case "tool_use" or "server_tool_use":
								// Empty arguments become "{}" and unparsable ones become an empty
								// object, so every call carries an input object.
								try { finish["input"] = JsonNode.Parse(gathered.Length > 0 ? gathered : "{}"); }
								catch (JsonException) { finish["input"] = new JsonObject(); }
								break;
						}
						break;
					case "message_delta":
						if (S(e!["delta"], "stop_reason") is { } why) { stop = why; }
						// The cumulative counts replace the ones from the opening frame.
						if (e["usage"] is JsonObject cut)
						{
							foreach (KeyValuePair<string, JsonNode?> field in cut)
							{
								// Null fields are skipped so earlier values stay. For example,
								// message_start input_tokens 100 and output_tokens 1, then
								// message_delta output_tokens 250, gives usage of 100 in and 250
								// out.
								if (field.Value is not null) { usage[field.Key] = field.Value.DeepClone(); }
							}
						}
						break;
					case "message_stop":
						finished = true;
						break;
				}
			}
			// Both message_start and message_stop must have arrived. Otherwise the answer is
			// partial, and the IOException is turned into a connection failure below.
			if (!finished || message is null) { throw new IOException("the answer stream ended before it was complete"); }
			return JsonSerializer.Deserialize<Message>(new JsonObject
			{
				["id"] = S(message, "id") ?? Guid.NewGuid().ToString("N"),
				["type"] = "message",
				["role"] = "assistant",
				["model"] = S(message, "model") ?? model.ApiId,
				["content"] = new JsonArray([.. blocks.Values.Select<JsonObject, JsonNode?>(b => b)]),
				["stop_reason"] = stop,
				["stop_sequence"] = null,
				["usage"] = usage,
			})!;
		}
		catch (Exception ex) when (!ct.IsCancellationRequested && TransportFailure(ex)) { throw ProviderLimitException.Connection("anthropic", ex); }
	}

	/// <summary>Streams the answer's text to <paramref name="onText"/> as it is written and returns it as one text
	/// message. An answer that ends before the provider finished it is marked max_tokens rather than complete.</summary>
	/// <param name="onThinking">
	/// Thinking is the model's own notes, drawn in a dimmer shade than what it writes. They are not repeated into
	/// <paramref name="onText"/>, and they never reach the final <see cref="Message"/>, which carries only the
	/// written text.
	/// </param>
	public async Task<Message> StreamTextAsync(MessageCreateParams request, Action<string> onText, CancellationToken ct,
		string effort = "medium", Action<string>? onThinking = null)
	{
		JsonObject source = JsonSerializer.SerializeToNode(request.RawBodyData)!.AsObject();
		ModelInfo model = Models.Get(source["model"]!.GetValue<string>());
		string key = RequireKey(model.Provider);
		// The gateway and other providers take the whole-answer path. Each text block goes to
		// onText only after the full answer exists, and onThinking is never called there.
		if (_baseUrl is not null || model.Provider is not ("anthropic" or "openai"))
		{
			Message rendered = await CreateAsync(request, ct, effort);
			foreach (ContentBlock block in rendered.Content) if (block.TryPickText(out TextBlock? text) && text.Text.Length > 0) onText(text.Text);
			return rendered;
		}

		JsonObject native = model.Provider == "anthropic"
			? (JsonObject)source.DeepClone() : OpenAiRequest(source, model, new(), effort);
		// OpenAiRequest already sets the API model id.
		if (model.Provider == "anthropic") native["model"] = model.ApiId;
		native["stream"] = true;
		string payload = native.ToJsonString();

		HttpResponseMessage res = await SendAsync(() =>
		{
			string url = model.Provider == "anthropic"
				? (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL")?.TrimEnd('/') ?? "https://api.anthropic.com") + "/v1/messages"
				: "https://api.openai.com/v1/responses";
			HttpRequestMessage r = new(HttpMethod.Post, url);
			if (model.Provider == "anthropic")
			{
				r.Headers.Add("x-api-key", key);
				r.Headers.Add("anthropic-version", "2023-06-01");
			}
			else
			{
				r.Headers.Authorization = new("Bearer", key);
			}
			r.Content = new StringContent(payload, Encoding.UTF8, "application/json");
			return r;
		}, model.Provider, HttpCompletionOption.ResponseHeadersRead, ct);
		using (res)
		{
			// A non-success status here is not retried.
			if (!res.IsSuccessStatusCode)
			{
				int status = (int)res.StatusCode;
				string detail = await res.Content.ReadAsStringAsync(ct);
				if (ProviderLimitException.KindOf(status, detail) is { } kind)
				{
					throw new ProviderLimitException(model.Provider, kind, $"{model.Provider} API returned HTTP {status} ({kind}).");
				}
				throw new InvalidOperationException($"{model.Provider} API returned HTTP {status}.");
			}
			StringBuilder text = new();
			// Input excludes cache reads; written is the cache-creation count, filled only for
			// Anthropic.
			long input = 0, output = 0, cached = 0, written = 0;
			string stop = "end_turn";
			bool finished = false;
			using Stream stream = await res.Content.ReadAsStreamAsync(ct);
			using StreamReader reader = new(stream, Encoding.UTF8);
			while (await reader.ReadLineAsync(ct) is { } entry)
			{
				if (!entry.StartsWith("data:", StringComparison.Ordinal))
				{
					continue;
				}
				string data = entry[5..].Trim();
				if (data.Length == 0 || data == "[DONE]") continue;
				JsonNode? chunk;
				try { chunk = JsonNode.Parse(data); }
				catch { continue; }
				string? type = S(chunk, "type");
				if (model.Provider == "anthropic")
				{
					switch (type)
					{
						case "message_start":
							if (chunk?["message"]?["usage"] is { } started)
							{
								input = N(started, "input_tokens");
								cached = N(started, "cache_read_input_tokens");
								written = N(started, "cache_creation_input_tokens");
							}
							break;
						// Text and notes are different blocks, so the content type picks the callback rather
						// than guessing from which arrived first.
						case "content_block_delta":
							if (S(chunk?["delta"], "type") == "text_delta" && S(chunk!["delta"], "text") is { Length: > 0 } next)
							{
								text.Append(next);
								onText(next);
							}
							else if (S(chunk?["delta"], "type") == "thinking_delta" && S(chunk!["delta"], "thinking") is { Length: > 0 } notes)
							{
								onThinking?.Invoke(notes);
							}
							break;
						case "message_delta":
							if (chunk?["usage"] is { } delta)
							{
								output = N(delta, "output_tokens");
							}
							if (S(chunk?["delta"], "stop_reason") is { } why)
							{
								stop = why;
							}
							break;
						case "message_stop": finished = true; break;
						case "error":
							string failure = S(chunk!["error"], "type") + " " + S(chunk["error"], "message");
							string? limit = ProviderLimitException.KindOf(failure.Contains("overloaded") ? 529 : 0, failure);
							if (limit is not null)
								throw new ProviderLimitException("anthropic", limit, $"anthropic API: {limit}.");
							throw new InvalidOperationException("The anthropic API ended the answer with an error.");
					}
				}
				else if (type == "response.output_text.delta" && S(chunk, "delta") is { Length: > 0 } next)
				{
					text.Append(next);
					onText(next);
				}
				else if (type is "response.completed" or "response.incomplete")
				{
					JsonNode? billed = chunk?["response"]?["usage"];
					cached = N(billed?["input_tokens_details"], "cached_tokens");
					// OpenAI's input_tokens already includes the cached tokens, so they are taken
					// out to match the Anthropic meaning. For example, 1000 input with 800 cached
					// gives input 200 and cached 800. Math.Max keeps a bad count from going
					// negative.
					input = Math.Max(0, N(billed, "input_tokens") - cached);
					output = N(billed, "output_tokens");
					if (type == "response.incomplete") stop = "max_tokens";
					finished = true;
				}
				else if (type is "response.failed" or "error")
				{
					string failure = chunk!.ToJsonString();
					string? limit = ProviderLimitException.KindOf(0, failure);
					if (limit is not null) throw new ProviderLimitException("openai", limit, $"openai API: {limit}.");
					throw new InvalidOperationException("The openai API ended the answer with an error.");
				}
			}
			// A stream that sent text but never completed is still returned, marked max_tokens.
			// Only a stream with neither completion nor text is an error.
			if (!finished && text.Length == 0) throw new InvalidOperationException($"{model.Provider} sent no answer.");
			JsonObject normalized = [];
			normalized["id"] = Guid.NewGuid().ToString("N"); normalized["type"] = "message"; normalized["role"] = "assistant";
			// The whole text becomes one text block under the catalog model id, so tool calls are
			// not returned from this path.
			normalized["model"] = model.Id; normalized["content"] = new JsonArray(Text(text.ToString()));
			normalized["stop_reason"] = finished ? stop : "max_tokens"; normalized["stop_sequence"] = null;
			normalized["usage"] = UsageJson(input, output, cached, written);
			return JsonSerializer.Deserialize<Message>(normalized)!;
		}
	}

	private static JsonObject UsageJson(long input, long output, long cached, long written) => new()
	{
		["input_tokens"] = input, ["output_tokens"] = output,
		["cache_read_input_tokens"] = cached, ["cache_creation_input_tokens"] = written,
	};

	private static JsonObject OpenAiRequest(JsonObject source, ModelInfo model, NativeHistory history, string effort)
	{
		JsonArray input = [];
		JsonArray source_messages = source["messages"]!.AsArray();
		for (int i = 0; i < source_messages.Count; i++)
		{
			JsonNode message = source_messages[i]!;
			JsonArray blocks = Blocks(message["content"]);
			// A stored native turn is reused only for an assistant message at the same index whose
			// fingerprint still matches. An edited or moved turn is rebuilt from the blocks.
			if (S(message, "role") == "assistant" && history.Turns.TryGetValue(i, out (string Fingerprint, JsonArray Items) native) && native.Fingerprint == Fingerprint(blocks))
			{
				foreach (JsonNode item in native.Items) input.Add(item!.DeepClone());
				continue;
			}
			JsonArray content = [];
			foreach (JsonNode? block in blocks)
			{
				string type = S(block, "type")!;
				if (type == "tool_result")
				{
					JsonArray parts = Blocks(block!["content"]);
					// Non-text results cannot go into a function_call_output, so they follow as
					// labelled user content.
					input.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = S(block, "tool_use_id"), ["output"] = ResultText(block, parts) });
					foreach (JsonNode? part in parts.Where(b => S(b, "type") != "text"))
					{
						content.Add(new JsonObject { ["type"] = "input_text", ["text"] = "Attachment from tool result " + S(block, "tool_use_id") });
						content.Add(OpenAiPart(part));
					}
				}
				else if (type == "tool_use")
					input.Add(new JsonObject { ["type"] = "function_call", ["call_id"] = S(block, "id"), ["name"] = S(block, "name"),
						["arguments"] = block!["input"]!.ToJsonString() });
				else content.Add(OpenAiPart(block, S(message, "role") == "assistant"));
			}
			// A message made only of tool calls and results adds no role message.
			if (content.Count > 0) input.Add(new JsonObject { ["role"] = S(message, "role"), ["content"] = content });
		}
		JsonArray tools = [];
		foreach (JsonNode? tool in source["tools"]?.AsArray() ?? [])
			tools.Add(new JsonObject { ["type"] = "function", ["name"] = S(tool, "name"), ["description"] = S(tool, "description"),
				["parameters"] = tool!["input_schema"]!.DeepClone(), ["strict"] = false });
		JsonObject request = new()
		{
			["model"] = model.ApiId,
			["input"] = input,
			["instructions"] = SystemText(source),
			["store"] = false,
			["max_output_tokens"] = source["max_tokens"]!.DeepClone(),
			["include"] = new JsonArray("reasoning.encrypted_content"),
		};
		// Reasoning effort is set only for ids starting "gpt-5" to "gpt-9", or "o" and a digit.
		// low, medium, high and minimal pass through, and anything else becomes high.
		if (Regex.IsMatch(model.ApiId, "^(gpt-[5-9]|o\\d)"))
			request["reasoning"] = new JsonObject { ["effort"] = effort == "low" || effort == "medium" || effort == "high"
				? effort : effort == "minimal" ? "minimal" : "high" };
		if (tools.Count > 0) request["tools"] = tools;
		return request;
	}

	private static JsonObject GeminiRequest(JsonObject source, ModelInfo model, NativeHistory history, string effort)
	{
		JsonArray contents = [];
		// Gemini function responses need name + id; both are read back from the native history of the call.
		Dictionary<string, (string Name, string? Id)> calls = [];
		JsonArray source_messages = source["messages"]!.AsArray();
		for (int i = 0; i < source_messages.Count; i++)
		{
			JsonNode message = source_messages[i]!;
			JsonArray blocks = Blocks(message["content"]);
			if (S(message, "role") == "assistant" && history.Turns.TryGetValue(i, out (string Fingerprint, JsonArray Items) native) && native.Fingerprint == Fingerprint(blocks))
			{
				// Calls are paired by position: the i-th tool_use block in our message maps to the
				// i-th functionCall part of the first native item. Only that first item is
				// searched.
				JsonNode?[] gemini = [.. native.Items[0]!["parts"]!.AsArray()
					.Where(p => p?["functionCall"] is not null).Select(p => p!["functionCall"])];
				JsonNode?[] ours = [.. blocks.Where(b => S(b, "type") == "tool_use")];
				for (int index = 0; index < ours.Length; index++)
					calls[S(ours[index], "id")!] = (S(gemini[index], "name")!, S(gemini[index], "id"));
				foreach (JsonNode item in native.Items) contents.Add(item!.DeepClone());
				continue;
			}
			JsonArray parts = [];
			foreach (JsonNode? block in blocks)
			{
				if (S(block, "type") == "tool_result")
				{
					// A tool_result needs the name and id recorded from the native history of its
					// call, so without it no functionResponse can be formed.
					if (!calls.TryGetValue(S(block, "tool_use_id")!, out var call))
						throw new InvalidOperationException("Missing Gemini tool call history. Start a new chat.");
					JsonArray content = Blocks(block!["content"]);
					JsonObject response = new() { ["name"] = call.Name, ["response"] = new JsonObject { ["result"] = ResultText(block, content) } };
					if (call.Id is not null) response["id"] = call.Id;
					parts.Add(new JsonObject { ["functionResponse"] = response });
					foreach (JsonNode? part in content.Where(b => S(b, "type") != "text"))
					{
						parts.Add(new JsonObject { ["text"] = "Attachment from tool result " + call.Name });
						parts.Add(GeminiPart(part));
					}
				}
				else if (S(block, "type") == "tool_use")
					throw new InvalidOperationException("Missing Gemini thought signature history. Start a new chat.");
				else parts.Add(GeminiPart(block));
			}
			if (parts.Count > 0) contents.Add(new JsonObject { ["role"] = S(message, "role") == "assistant" ? "model" : "user", ["parts"] = parts });
		}
		JsonArray declarations = [];
		foreach (JsonNode? tool in source["tools"]?.AsArray() ?? [])
			declarations.Add(new JsonObject { ["name"] = S(tool, "name"), ["description"] = S(tool, "description"),
				["parametersJsonSchema"] = tool!["input_schema"]!.DeepClone() });
		JsonObject generation = new() { ["maxOutputTokens"] = source["max_tokens"]!.DeepClone() };
		// gemini-3 only: low gives LOW, medium on a flash model gives MEDIUM, and everything else
		// gives HIGH, including medium on a non-flash model.
		if (model.ApiId.StartsWith("gemini-3")) generation["thinkingConfig"] = new JsonObject { ["thinkingLevel"] = effort == "low" ? "LOW"
			: effort == "medium" && model.ApiId.Contains("flash") ? "MEDIUM" : "HIGH" };
		JsonObject request = new() { ["contents"] = contents, ["generationConfig"] = generation };
		string instructions = SystemText(source);
		// An empty system text sends no systemInstruction.
		if (instructions.Length > 0) request["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = instructions }) };
		if (declarations.Count > 0) request["tools"] = new JsonArray(new JsonObject { ["functionDeclarations"] = declarations });
		return request;
	}

	private static JsonObject OpenAiPart(JsonNode? block, bool assistant = false) => S(block, "type") switch
	{
		"text" => new() { ["type"] = assistant ? "output_text" : "input_text", ["text"] = S(block, "text") },
		"image" => new() { ["type"] = "input_image", ["image_url"] = DataUrl(block), ["detail"] = "auto" },
		"document" => new() { ["type"] = "input_file", ["filename"] = "drawing.pdf", ["file_data"] = DataUrl(block) },
		var t => throw new InvalidOperationException("Unsupported OpenAI message content type: " + t),
	};

	private static JsonObject GeminiPart(JsonNode? block) => S(block, "type") switch
	{
		"text" => new() { ["text"] = S(block, "text") },
		"image" or "document" => new() { ["inlineData"] = new JsonObject { ["mimeType"] = S(block!["source"], "media_type"), ["data"] = S(block!["source"], "data") } },
		var t => throw new InvalidOperationException("Unsupported Gemini message content type: " + t),
	};

	/// <summary>
	/// Only inline base64 sources can become data URLs.
	/// </summary>
	private static string DataUrl(JsonNode? b) => S(b!["source"], "type") != "base64"
		? throw new InvalidOperationException("Only inline base64 attachments are supported.")
		: "data:" + S(b["source"], "media_type") + ";base64," + S(b["source"], "data");
	/// <summary>
	/// Error results are prefixed, and only text parts are joined, by newlines.
	/// </summary>
	private static string ResultText(JsonNode? block, JsonArray parts) => (block?["is_error"]?.GetValue<bool>() == true ? "TOOL ERROR: " : "")
		+ string.Join("\n", parts.Where(p => S(p, "type") == "text").Select(p => S(p, "text")!));
	/// <summary>
	/// A plain string becomes one text block; any other content gives none.
	/// </summary>
	private static JsonArray Blocks(JsonNode? content) => content is JsonArray blocks ? blocks : content is JsonValue value
		? [Text(value.GetValue<string>())] : [];
	private static string SystemText(JsonObject source) => string.Join("\n", Blocks(source["system"]).Select(b => S(b, "text")));
	/// <summary>
	/// Covers tool ids and texts, not tool inputs.
	/// </summary>
	private static string Fingerprint(JsonArray blocks) => string.Join("\n", blocks.Select(b => S(b, "type") == "tool_use" ? "tool:" + S(b, "id") : "text:" + S(b, "text")));
	private static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };
	private static JsonObject Tool(string id, string name, JsonNode? args)
	{
		// The id and name must be non-blank and the arguments a JSON object.
		if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || args is not JsonObject)
		{
			throw new InvalidOperationException("Provider returned a malformed function call.");
		}
		return new() { ["type"] = "tool_use", ["id"] = id, ["name"] = name, ["input"] = args };
	}
	/// <summary>
	/// A missing key gives null; a non-string value throws.
	/// </summary>
	private static string? S(JsonNode? n, string key) => n?[key]?.GetValue<string>();
	/// <summary>
	/// A missing key gives 0.
	/// </summary>
	private static long N(JsonNode? n, string key) => n?[key]?.GetValue<long>() ?? 0;
	private sealed class NativeHistory
	{
		public string Model = "";
		/// <summary>
		/// Keyed by the message's index in the request.
		/// </summary>
		public Dictionary<int, (string Fingerprint, JsonArray Items)> Turns = [];
	}
}
