using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Agent;

/// <summary>
/// What the gateway reported about this request, summed over every reply the request took.
/// </summary>
public sealed class GatewayReceipt
{
    /// <summary>What was charged, summed over every reply the request got.</summary>
    public decimal? Billed;
    /// <summary>What the account has left after the latest one, in <see cref="Currency"/>.</summary>
    public decimal? Available;
    /// <summary>The latest reply flagged the balance as low.</summary>
    public bool LowBalance;
    /// <summary>The unit <see cref="Billed"/> and <see cref="Available"/> are counted in.</summary>
    public string? Currency;
}

/// <summary>
/// The one place that answers "which request is this" for the gateway's records.
/// <para>The caller opens a scope where a turn begins, and <see cref="GatewayHandler"/> stamps every
/// outbound request with that scope's role and adds what the gateway charged to the scope's receipt.</para>
/// </summary>
public static class GatewayContext
{
    private static readonly AsyncLocal<(string Role, GatewayReceipt Receipt)?> Current = new();

    /// <summary>Open a scope for one request: its role stamps the request, and its receipt totals what
    /// the gateway charged it. The scope flows to everything the task then awaits.</summary>
    public static GatewayReceipt Begin(string role)
    {
        // Each scope gets a fresh receipt, so totals never carry over from an earlier turn.
        var receipt = new GatewayReceipt();
        // An AsyncLocal set here reaches code later in this flow and tasks it starts, but not a
        // caller that awaited the method that set it.
        Current.Value = (role, receipt);
        return receipt;
    }

    public static (string Role, GatewayReceipt Receipt)? Get() => Current.Value;
}

/// <summary>
/// The client sends with its own Anthropic key, which the gateway must never see. So the host's
/// delegating handler replaces whatever the client attached - including an empty value - with its
/// own bearer token just before each request goes out. Retries once on 401 after refreshing the
/// license, covering a just-expired bearer token mid-request.
/// </summary>
public sealed class GatewayHandler : DelegatingHandler
{
    public GatewayHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var id = "rave-" + Guid.NewGuid().ToString("N");
        var ctx = GatewayContext.Get();
        // The content can be read only once, so it is buffered here and a fresh copy is attached
        // to each attempt.
        var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(ct);
        var mediaType = request.Content?.Headers.ContentType;
        HttpResponseMessage? res = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // A request message cannot be sent twice, so each attempt builds its own from the
            // original.
            using var req = new HttpRequestMessage(request.Method, request.RequestUri);
            // The client's own provider keys are dropped here so they never reach the gateway. All
            // other headers are copied as they are.
            foreach (var h in request.Headers.Where(h =>
                h.Key is not ("Authorization" or "x-api-key" or "x-goog-api-key")))
                req.Headers.TryAddWithoutValidation(h.Key, h.Value);
            // With no token, an empty bearer value is still sent in place of the client's key.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", LicenseClient.Token() ?? "");
            // Both attempts carry the same id, so the gateway records a retry as the same request.
            // Removing first keeps a single value if the client already set one.
            req.Headers.Remove("X-RAVE-Request-Id");
            req.Headers.Add("X-RAVE-Request-Id", id);
            req.Headers.Add("X-RAVE-Role", ctx?.Role ?? "unknown");
            if (body is not null)
            {
                req.Content = new ByteArrayContent(body);
                if (mediaType is not null) req.Content.Headers.ContentType = mediaType;
            }
            // The 401 reply from the first attempt is released before the retry replaces it.
            res?.Dispose();
            res = await base.SendAsync(req, ct);
            // There are at most two sends, and only a 401 on the first one leads to a retry.
            if (res.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt == 1) break;
            await LicenseClient.RefreshAsync();
        }
        var status = (int)res!.StatusCode;
        // Only JSON error bodies are read. A 401 or 403 with another error type, or with a
        // non-JSON body, is returned to the caller unchanged.
        if (status is 401 or 402 or 403 or 426 &&
            res.Content.Headers.ContentType?.MediaType == "application/json")
        {
            var body2 = await res.Content.ReadAsStringAsync(ct);
            var err = GatewayHttp.ErrorType(body2);
            // 402 and 426 always throw, even when the body names no error type.
            if (status is 402 or 426 || err is "rave_revoked" or "rave_plan_inactive" or "rave_model_not_allowed")
                throw new CreditExhaustedException(err ?? "rave_plan_inactive",
                    GatewayHttp.ErrorMessage(body2, "SydaVik's AI service refused the request."));
        }
        if (status == 429)
        {
            var body3 = await res.Content.ReadAsStringAsync(ct);
            throw new RaveBusyException(GatewayHttp.ErrorMessage(body3, "SydaVik is busy - try again in a minute."));
        }
        // Each successful reply carries what it was charged and what is left: the charge is summed
        // over the scope, and the balance of the latest reply is the one kept.
        if (res.IsSuccessStatusCode && ctx is { } scope)
        {
            // A reply without a charge header adds zero. For example, charges of 0.12 and 0.05
            // across two replies total 0.17.
            scope.Receipt.Billed = (scope.Receipt.Billed ?? 0) + (Number("X-RAVE-Billed") ?? 0);
            // This is overwritten on every successful reply. If the latest reply has no balance
            // header, it becomes null.
            scope.Receipt.Available = Number("X-RAVE-Balance");
            scope.Receipt.LowBalance = Header("X-RAVE-Low-Balance") == "1";
            scope.Receipt.Currency = Header("X-RAVE-Currency");
            // The shared balance is updated only when a balance was actually reported.
            if (scope.Receipt.Available is { } left) GatewayConfig.UpdateAvailable(left, scope.Receipt.LowBalance);
        }
        return res;

        // These read the final response, after any retry.
        string? Header(string name) =>
            res!.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

        decimal? Number(string name) =>
            decimal.TryParse(Header(name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}

public static class GatewayHttp
{
    /// <summary>A plain client without the gateway handler, with a 30-second timeout.</summary>
    public static readonly HttpClient Plain = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Malformed JSON or a missing error.type gives null rather than an exception.
    /// </summary>
    public static string? ErrorType(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetProperty("type").GetString();
        }
        catch { return null; }
    }
    public static string ErrorMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var errObj) &&
                errObj.ValueKind == JsonValueKind.Object &&
                errObj.TryGetProperty("message", out var msg))
                return msg.GetString() ?? fallback;
            // This also accepts an error given as a bare string instead of an object.
            if (doc.RootElement.TryGetProperty("error", out var errStr) &&
                errStr.ValueKind == JsonValueKind.String)
                return errStr.GetString() ?? fallback;
        }
        catch { }
        return fallback;
    }
}

#if LEFT_OUT_OF_BUILD // another version of ProviderAccess; the built one is ProviderAccess.cs
/// <summary>
/// Which providers this installation can reach - through the gateway or with the shop's own keys.
/// </summary>
public static class ProviderAccess
{
    /// <summary>Whether this key reaches the given provider. On a gateway key, when no provider list
    /// has arrived yet, every provider is let through.</summary>
    public static bool HasKey(string provider) =>
        !Entitlement.Current.Metered ? SettingsStore.HasSavedKey(provider)
        : GatewayConfig.Last?.Providers.Contains(provider) ?? true;
}
#endif

/// <summary>
/// The model's thinking, from the moment it starts.
/// <para>Thinking deltas arrive on the same stream as the answer, so this forwards each piece as it
/// lands, batched so a chatty model does not flood the UI with one message per token.</para>
/// <para>While tool arguments are being written, the status line reports how far the writing has got.</para>
/// </summary>
public sealed class LiveThinking
{
    private readonly IAgentUi _ui;
    private readonly string _role;
    private readonly string _model;
    private readonly string _what;
    private readonly string _id;
    private readonly StringBuilder _thought = new();
    private readonly StringBuilder _unsent = new();
    private readonly System.Diagnostics.Stopwatch _sent = System.Diagnostics.Stopwatch.StartNew();
    private readonly System.Diagnostics.Stopwatch _said = System.Diagnostics.Stopwatch.StartNew();
    private readonly object _gate = new();
    private bool _closed, _writing;
    public LiveAnswer Answer { get; }
    public bool Shown { get; private set; }

    public LiveThinking(IAgentUi ui, string role, string model, string what)
    {
        // One id links every delta to the final segment, so the UI can join them.
        _id = "think_" + Guid.NewGuid().ToString("N")[..8];
        _ui = ui;
        _role = role;
        _model = model;
        _what = what;
        // The answer stream reports through these two callbacks, both guarded by the same lock.
        Answer = new LiveAnswer { Thinking = Thinking, Writing = Writing };
    }

    private void Thinking(string piece)
    {
        lock (_gate)
        {
            if (_closed) return;
            _thought.Append(piece);
            _unsent.Append(piece);
            // Hold a short burst back so many small deltas go out as one message. The cap keeps a
            // very fast model live rather than one update per many seconds.
            if (_sent.Elapsed > TimeSpan.FromMilliseconds(400) || _unsent.Length > 400) Flush();
        }
    }

    private void Writing(int characters)
    {
        lock (_gate)
        {
            if (_closed) return;
            // An update every second and a half is enough to keep the count legible.
            if (_writing && _said.Elapsed < TimeSpan.FromSeconds(1.5)) return;
            _writing = true;
            _said.Restart();
            // The thought written before the tool call goes out first, ahead of the line that
            // says the reply is being written.
            Flush();
            _ui.Emit(new
            {
                type = "activity",
                text = $"{_model} is writing {_what} ({characters:N0} characters so far)"
            });
        }
    }

    private void Flush()
    {
        // With nothing pending nothing is emitted, so Shown stays false for a turn with no
        // thinking.
        if (_unsent.Length == 0) return;
        Shown = true;
        _ui.Emit(new { type = "thinking_delta", id = _id, role = _role, text = _unsent.ToString() });
        _unsent.Clear();
        _sent.Restart();
    }

    /// <summary>Send whatever remains and record the whole thought as one segment.
    /// Call in a finally block.</summary>
    public void Close()
    {
        lock (_gate)
        {
            // Close can run more than once. After it has run, further deltas and progress are
            // ignored.
            if (_closed) return;
            Flush();
            _closed = true;
            // The whole thought is recorded only if some of it was already shown live.
            if (Shown) _ui.Emit(new { type = "thinking", role = _role, text = _thought.ToString(), id = _id });
        }
    }
}
