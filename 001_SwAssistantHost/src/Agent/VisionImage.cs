using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Visualises a design goal as an image.
///
/// Vision/reasoning models cannot draw pictures - only the image models can.
/// So the picture comes from OpenAI or Google with its key saved in Settings;
/// when neither key is set we say so instead of asking a model that cannot draw.
///
/// A failed draw gives a null result and a reason in <see cref="LastFailure"/> rather than throwing;
/// only a stopped task is passed on.
/// </summary>
public static class VisionImage
{
    /// <summary>Why the last picture did not happen - one plain sentence, "" once one does.</summary>
    public static string LastFailure { get; private set; } = "";

    /// <summary>
    /// One shared client with a three-minute timeout serves every call; an image draw can take
    /// minutes, and a timeout surfaces as a cancellation that is not from the caller's token, so it
    /// is reported as an ordinary failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    // model picked per provider for this session, so the model list is only fetched once
    private static readonly Dictionary<string, string> ChosenModel = new();

    public sealed record Result(UserImage Image, string Model, long Milliseconds);

    public static string Prompt(string goal, int screenshots, int attachments) =>
        "You are visualising an engineering design goal for a mechanical engineer working in SOLIDWORKS.\n" +
        "GOAL: " + goal + "\n" +
        (screenshots > 0 ? $"The first {screenshots} image(s) are SOLIDWORKS screenshots of the CURRENT parts/assembly (grey CAD shading). " : "") +
        (attachments > 0 ? $"The last {attachments} image(s) are references from the engineer. " : "") +
        "Draw ONE image of the FINISHED design once the goal is achieved: a clean SOLIDWORKS-style shaded 3D CAD render, " +
        "isometric view, neutral light-grey background, the same parts with their existing shapes, proportions and " +
        "features kept recognisable, the changes the goal asks for clearly visible (new features, parts in their " +
        "final positions, how they fit together). Manufacturable geometry, realistic wall thicknesses and fits. " +
        "No text, labels, dimensions, people or hands.";

    /// <summary>
    /// Redraw the design with the engineer's change notes applied, starting from the previous render.
    ///
    /// The previous render goes in first and the notes are framed as "change exactly this, keep everything else".
    /// </summary>
    public static string RefinePrompt(string goal, IReadOnlyList<string> feedback, int screenshots, int attachments) =>
        "You are refining the visualisation of an engineering design for a mechanical engineer working in SOLIDWORKS.\n" +
        "GOAL: " + goal + "\n" +
        "The FIRST image is your previous render of the finished design. " +
        (screenshots > 0 ? $"The next {screenshots} image(s) are SOLIDWORKS screenshots of the current parts. " : "") +
        (attachments > 0 ? $"The last {attachments} image(s) are references from the engineer. " : "") +
        "The engineer reviewed the render and wants these changes (the latest is the most important):\n" +
        string.Join("\n", feedback.Select((f, i) => $"{i + 1}. {f}")) + "\n" +
        "Redraw the design with exactly these changes applied and EVERYTHING ELSE kept as in the previous render - " +
        "same parts, proportions, view, style and background. " +
        "Clean SOLIDWORKS-style shaded 3D CAD render, isometric view, neutral light-grey background, manufacturable " +
        "geometry. No text, labels, dimensions, people or hands.";

    /// <summary>
    /// The prompt for a masked edit: only the area the engineer marked may change, and inside it
    /// every feature the change does not replace is kept.
    /// </summary>
    public static string RegionPrompt(string goal, string change) =>
        "You are editing the visualisation of an engineering design for a mechanical engineer working in SOLIDWORKS.\n" +
        "GOAL of the design: " + goal + "\n" +
        "The image is your previous render; the engineer marked ONE AREA of it (the transparent area of the mask). Change ONLY that area:\n" +
        change + "\n" +
        "INSIDE the marked area keep every existing feature the change does not replace - holes, cut-outs, " +
        "connectors, bosses, mounting ears, ribs, snaps - exactly where it is (checked live: without this the model " +
        "wiped the area clean). " +
        "Everything outside the marked area must stay exactly the same design - same parts, proportions, view, style " +
        "and background. " +
        "Blend the change in so it reads as one clean SOLIDWORKS-style shaded CAD render. " +
        "No text, labels, dimensions, people or hands.";

    /// <summary>
    /// Same request, for image models that do not take a transparency mask: the engineer's mark
    /// travels inside the image as a red outline.
    /// </summary>
    public static string MarkedPrompt(string goal, string change) =>
        "You are editing the visualisation of an engineering design for a mechanical engineer working in SOLIDWORKS.\n" +
        "GOAL of the design: " + goal + "\n" +
        "The FIRST image is your previous render with a RED OUTLINE the engineer drew around ONE AREA. Change ONLY what is inside the outline:\n" +
        change + "\n" +
        "Inside the outline keep every existing feature the change does not replace (holes, cut-outs, connectors, bosses, " +
        "mounting ears, snaps). Redraw the whole image WITHOUT the red outline. Everything outside the outlined area must " +
        "stay exactly the same design - same parts, proportions, view, style and background. Clean SOLIDWORKS-style shaded CAD render. " +
        "No text, labels, dimensions, people or hands.";

    /// <summary>
    /// One region edit. With <paramref name="useMask"/> and a saved OpenAI key the masked edit is tried first:
    /// with a transparency mask the pixels outside it are kept from the previous render. Otherwise, or when
    /// that call fails, the marked picture goes through the ordinary draw path.
    /// </summary>
    public static async Task<Result?> RefineRegionAsync(string goal, UserImage previous, string change, UserImage mask,
        UserImage marked, string preferred, CancellationToken ct, bool useMask = false)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (useMask)
        {
            var openai = SettingsStore.GetApiKey("openai");
            if (openai is { Length: > 0 })
                try
                {
                    // The masked edit sends only the previous render; the marked copy is kept for
                    // the fallback, since the mask and the red outline describe the same area two
                    // ways.
                    var model = preferred.StartsWith("gpt-image", StringComparison.OrdinalIgnoreCase)
                        ? preferred : await LatestOpenAiAsync(openai, ct);
                    var drawn = await OpenAiAsync(openai, model, RegionPrompt(goal, change),
                        new() { previous }, ct, mask);
                    if (drawn is not null)
                        return new(drawn, "OpenAI " + model, sw.ElapsedMilliseconds);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { /* fall through to the plain marked edit below */ }
        }

        // The fallback goes through DrawAsync, so it may reach Google as well and sets
        // LastFailure; the masked attempt above never sets it.
        return await DrawAsync(MarkedPrompt(goal, change), new() { marked }, preferred, ct);
    }

    /// <summary>One framing of the SAME design, so the engineer can see it from a second angle.</summary>
    public static string AnglePrompt(string goal, string view) =>
        "The image is the APPROVED design of an engineering part/assembly (SOLIDWORKS-style CAD render).\n" +
        "GOAL it fulfils: " + goal + "\n" +
        "Draw the SAME design - identical in every part, feature, proportion and colour, nothing added or " +
        "removed - viewed " + view + ". Features on the sides not visible in the reference must be plausible, " +
        "simple and consistent with it. Same clean shaded CAD style, neutral light-grey background. " +
        "No text, labels, dimensions, people or hands.";

    public static Task<Result?> RefineAsync(string goal, UserImage previous, IReadOnlyList<string> feedback,
        IReadOnlyList<UserImage> screenshots, IReadOnlyList<UserImage> attachments,
        string preferred, CancellationToken ct)
    {
        // Screenshots are capped at 3 and attachments at 4 after non-image entries are dropped, so
        // with the previous render first at most 8 images are sent, the same total GenerateAsync
        // allows.
        var ss = screenshots.Where(i => i.MediaType.StartsWith("image/"))
            .Take(3).ToList();
        var att = attachments.Where(i => i.MediaType.StartsWith("image/"))
            .Take(4).ToList();
        // The previous render must stay first: RefinePrompt tells the model "the FIRST image is
        // your previous render", and the screenshot and attachment counts in the prompt are the
        // filtered counts so they match the images actually sent.
        return DrawAsync(RefinePrompt(goal, feedback, ss.Count, att.Count),
            new[] { previous }.Concat(ss).Concat(att).ToList(), preferred, ct);
    }

    /// <summary>
    /// Other framings of the approved design, with the approved picture given as the reference.
    /// Best effort and per view - a drawing that fails drops this one view, not all of them.
    /// </summary>
    public static async Task<List<(string View, UserImage Image)>> AnglesAsync(string goal, UserImage approved,
        string preferred, CancellationToken ct)
    {
        // All views are drawn at once; each goes through DrawAsync, which writes the shared
        // LastFailure, so after this call it holds whichever view finished last.
        var tasks = Angles.Select(async a =>
        {
            var drawn = await DrawAsync(AnglePrompt(goal, a.Prompt), new() { approved }, preferred, ct);
            return (a.View, drawn);
        }).ToList();
        // Views with no picture are dropped, so the list can be shorter than Angles or empty;
        // cancellation still propagates through WhenAll.
        return (await Task.WhenAll(tasks)).Where(r => r.drawn is not null)
            .Select(r => (r.View, r.drawn!.Image)).ToList();
    }

    /// <summary>
    /// First picture of a task, drawn from the current model state and the engineer's references.
    /// </summary>
    public static Task<Result?> GenerateAsync(string goal, IReadOnlyList<UserImage> screenshots,
        IReadOnlyList<UserImage> attachments, string preferred, CancellationToken ct)
    {
        // the cap is taken across both groups
        var all = screenshots.Concat(attachments).Where(i => i.MediaType.StartsWith("image/"))
            .Take(8).ToList();
        // The screenshot count passed to the prompt is unfiltered and taken before the shared cap
        // of 8, so with non-image screenshots or more than 8 inputs the prompt can name more
        // images than are sent.
        return DrawAsync(Prompt(goal, screenshots.Count,
            attachments.Count(a => a.MediaType.StartsWith("image/"))), all, preferred, ct);
    }

    // both draw paths (approved draft and user refinement) must surface the model name to the report,
    // otherwise exactly one image in the session carries no model in the report and neither path can be compared
    private static async Task<Result?> DrawAsync(string prompt, List<UserImage> inputs, string preferred, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // why the order does what it does - "" only when a picture came back
        var why = new List<string>();
        var openai = SettingsStore.GetApiKey("openai");
        // OpenAI is always tried before Google when both keys are saved; Google is reached only
        // when OpenAI is missing, fails or returns no picture, and each failure adds one reason to
        // the list.
        if (openai is { Length: > 0 })
        {
            try
            {
                // A preferred model is used only when its prefix matches this provider; otherwise
                // the newest listed model is looked up, so a Gemini preference never reaches the
                // OpenAI call.
                var model = preferred.StartsWith("gpt-image", StringComparison.OrdinalIgnoreCase)
                    ? preferred : await LatestOpenAiAsync(openai, ct);
                var img = await OpenAiAsync(openai, model, prompt, inputs, ct);
                // LastFailure is cleared only on success, and every non-cancellation failure ends
                // in the assignment after both providers, so it never keeps a stale reason from an
                // earlier draw.
                if (img is not null) { LastFailure = ""; return new(img, "OpenAI " + model, sw.ElapsedMilliseconds); }
                why.Add("OpenAI answered without a picture");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { LastFailure = "it took too long or was stopped"; throw; }
            catch (Exception ex) { why.Add("OpenAI: " + Reason(ex)); }
        }
        // No Anthropic fallback, and no Gemini one either until its key is saved: a reasoning
        // model cannot draw, and handing a picture request to one turns it into a paragraph
        // nobody asked for. No image, and we say so.
        var gemini = SettingsStore.GetApiKey("gemini");
        if (gemini is { Length: > 0 })
        {
            try
            {
                var model = preferred.StartsWith("gemini", StringComparison.OrdinalIgnoreCase)
                    ? preferred : await LatestGeminiAsync(gemini, ct);
                var img = await GeminiAsync(gemini, model, prompt, inputs, ct);
                if (img is not null) { LastFailure = ""; return new(img, "Google " + model, sw.ElapsedMilliseconds); }
                why.Add("Google answered without a picture");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { LastFailure = "it took too long or was stopped"; throw; }
            catch (Exception ex) { why.Add("Google: " + Reason(ex)); }
        }
        // Reasons are joined with "; ", e.g. "OpenAI: HTTP 429 - quota exceeded; Google answered
        // without a picture".
        LastFailure = why.Count > 0 ? string.Join("; ", why)
            : "the picture is drawn by an OpenAI or Google image model and neither key is saved in Settings " +
              "(an Anthropic key alone cannot draw)";
        return null;
    }

    /// <summary>
    /// A one-line version of a picture service's complaint, so the report can say WHY no image was drawn
    /// instead of leaving the engineer staring at an empty space. Anything that looks like an API key is
    /// replaced before it can reach the screen.
    /// </summary>
    internal static string Reason(Exception ex)
    {
        var raw = ex.Message;
        // The status is only found when the message carries "image NNN", which matches the "OpenAI
        // image 429: ..." and "Gemini image 429: ..." texts thrown by the draw calls; exceptions
        // from elsewhere give an empty status and no "HTTP" prefix.
        var status = Regex.Match(raw, @"\bimage (\d{3})\b").Groups[1].Value;
        // only the human part of the body - the full text is mostly the request echoed back
        var text = Regex.Match(raw, "\"message\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.){1,200})")
            .Groups[1].Value.Replace("\\\"", "'").Replace("\\n", " ");
        // With no "message" field in the body, network-level failures read "no connection" and
        // anything else falls back to the first 120 characters of the raw message.
        if (text.Length == 0) text = ex is HttpRequestException or IOException ? "no connection"
            : raw.Length > 120 ? raw[..120] : raw;
        // never put a key on screen, where someone is about to share it
        text = Regex.Replace(text, @"\b(sk-|AIza)[A-Za-z0-9_\-]{6,}", "(key)");
        // HTTP + plain language: "HTTP 429 - quota exceeded" reads better than a bare number, and it is what
        // the engineer can usefully relay when they ask for help.
        return (status.Length > 0 ? "HTTP " + status + " - " : "") + text.TrimEnd('.', ' ');
    }

    /// <summary>
    /// Picks the newest model id with the given prefix from a provider's model list: dated snapshots are
    /// skipped, mini/nano/lite/preview/exp variants come last, and the highest version number wins.
    /// </summary>
    public static string PickLatest(IEnumerable<string> ids, string prefix) => ids
        .Where(id =>
            id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
            // dated snapshots are left out
            !Regex.IsMatch(id, @"\d{4}-\d{2}-\d{2}"))
        .OrderBy(id => Regex.IsMatch(id, @"(?:^|-)(mini|nano|lite|preview|exp)(?:-|$)",
            RegexOptions.IgnoreCase) ? 1 : 0)
        .ThenByDescending(id => VersionNumbers(id).FirstOrDefault())
        .ThenBy(id => id.Contains("sunburst", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
        // the shortest id wins a remaining tie
        .ThenBy(id => id.Length).FirstOrDefault() ?? "";

    // compared as numbers, so 10.2 beats 9.1 and 4.0 beats 3.5
    internal static double[] VersionNumbers(string id) => Regex.Matches(id, @"\d+(\.\d+)?")
        .Select(m => double.Parse(m.Value, System.Globalization.CultureInfo
            .InvariantCulture)).ToArray();

    private static async Task<string> LatestOpenAiAsync(string key, CancellationToken ct)
    {
        // The session cache is checked under the lock, but the list fetch is not, so two
        // concurrent first calls can both fetch; the later write simply overwrites with the same
        // kind of pick.
        lock (ChosenModel) if (ChosenModel.TryGetValue("openai", out var m)) return m;
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var res = await Http.SendAsync(req, ct);
        // A failed or malformed model list gives an empty id list rather than an exception, which
        // falls through to the fixed default below instead of failing the draw.
        var ids = res.IsSuccessStatusCode
            ? ((await res.Content.ReadAsStringAsync(ct)) is { } s
                ? JsonNode.Parse(s)?["data"] as JsonArray is { } d
                    ? d.Select(x => x?["id"]?.GetValue<string>() ?? "").ToList() : new() : new())
            : new();
        // "gpt-image-1" when the list has no image model
        var model = PickLatest(ids, "gpt-image") is { Length: > 0 } p ? p : "gpt-image-1";
        lock (ChosenModel) ChosenModel["openai"] = model;
        return model;
    }

    private static async Task<string> LatestGeminiAsync(string key, CancellationToken ct)
    {
        // Same per-session cache as the OpenAI path, keyed "gemini".
        lock (ChosenModel) if (ChosenModel.TryGetValue("gemini", out var m)) return m;
        using var req = new HttpRequestMessage(HttpMethod.Get,
            "https://generativelanguage.googleapis.com/v1beta/models?pageSize=200");
        req.Headers.Add("x-goog-api-key", key);
        using var res = await Http.SendAsync(req, ct);
        var names = res.IsSuccessStatusCode
            ? ((await res.Content.ReadAsStringAsync(ct)) is { } s
                ? JsonNode.Parse(s)?["models"] as JsonArray is { } d
                    ? d.Select(x => (x?["name"]?.GetValue<string>() ?? "").Replace("models/", "")).ToList()
                    : new List<string>() : new List<string>())
            : new List<string>();
        // only Gemini models that produce images; Imagen models are left out.
        // Without an image-capable model there is no drawn edit: saying that beats
        // sending a picture request to a chat model.
        var model = PickLatest(names.Where(i => i.Contains("image", StringComparison.OrdinalIgnoreCase) &&
            !i.StartsWith("imagen")), "gemini");
        // Unlike the OpenAI path there is no fixed default: the exception is caught in DrawAsync
        // and reported through Reason as the Google failure.
        if (model.Length == 0) throw new InvalidOperationException("No Gemini image model available.");
        // Only a successful pick is cached, so a session with no image model asks for the list
        // again on every draw.
        lock (ChosenModel) ChosenModel["gemini"] = model;
        return model;
    }

    private static async Task<UserImage?> OpenAiAsync(string key, string model, string prompt, List<UserImage> inputs, CancellationToken ct, UserImage? mask = null)
    {
        HttpRequestMessage req;
        // Any input image switches to the edits endpoint as multipart form data; with none, the
        // request goes to the generations endpoint as JSON, which also carries n = 1.
        if (inputs.Count > 0)
        {
            var mp = new MultipartFormDataContent
            {
                { new StringContent(model), "model" },
                { new StringContent(prompt), "prompt" },
                { new StringContent("1536x1024"), "size" },
                { new StringContent("medium"), "quality" },
                { new StringContent("jpeg"), "output_format" },
                { new StringContent("85"), "output_compression" },
            };
            if (mask is not null)
            {
                // the mask marks where the edit may happen; everything else is kept from the image being edited
                var mc = new ByteArrayContent(Convert.FromBase64String(mask.Base64Data));
                mc.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                mp.Add(mc, "mask", "mask.png");
            }
            var n = 0;
            foreach (var i in inputs)
            {
                var ic = new ByteArrayContent(Convert.FromBase64String(i.Base64Data));
                ic.Headers.ContentType = new MediaTypeHeaderValue(i.MediaType);
                // Each image gets a numbered file name with an extension matching its media type,
                // e.g. input1.jpg, input2.png; the mask is sent separately as "mask".
                mp.Add(ic, "image[]", "input" + ++n + "." + (i.MediaType.EndsWith("jpeg") ? "jpg" : "png"));
            }
            req = new(HttpMethod.Post, "https://api.openai.com/v1/images/edits") { Content = mp };
        }
        else
        {
            var body = JsonSerializer.Serialize(new { model, prompt, size = "1536x1024",
                quality = "medium", n = 1, output_format = "jpeg", output_compression = 85 });
            req = new(HttpMethod.Post, "https://api.openai.com/v1/images/generations")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
        }
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // The request is built on two branches, so it is disposed here once rather than with a
        // using on each declaration.
        using var _r = req;
        using var res = await Http.SendAsync(req, ct);
        var json = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException($"OpenAI image {(int)res.StatusCode}: {json[..Math.Min(300, json.Length)]}");
        var b64 = JsonNode.Parse(json)?["data"]?[0]?["b64_json"]?.GetValue<string>();
        // The jpeg/png choice rests on the base64 prefix: "/9j/" is how base64 of a JPEG
        // start-of-image marker begins, so any other payload is labelled image/png even if the
        // service sent another format.
        return b64 is null ? null : new(b64.StartsWith("/9j/") ? "image/jpeg" : "image/png", b64);
    }

    private static async Task<UserImage?> GeminiAsync(string key, string model, string prompt, List<UserImage> inputs, CancellationToken ct)
    {
        var parts = new JsonArray { new JsonObject { ["text"] = prompt } };
        foreach (var i in inputs)
            parts.Add(new JsonObject { ["inline_data"] = new JsonObject { ["mime_type"] = i.MediaType, ["data"] = i.Base64Data } });
        var body = new JsonObject
        {
            ["contents"] = new JsonArray { new JsonObject { ["role"] = "user", ["parts"] = parts } },
            ["generationConfig"] = new JsonObject { ["responseModalities"] = new JsonArray("IMAGE", "TEXT") },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post,
            "https://generativelanguage.googleapis.com/v1beta/models/" + model + ":generateContent")
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        req.Headers.Add("x-goog-api-key", key);
        using var res = await Http.SendAsync(req, ct);
        var json = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException($"Gemini image {(int)res.StatusCode}: {json[..Math.Min(300, json.Length)]}");
        var partsArr = JsonNode.Parse(json)?["candidates"]?[0]?["content"]?["parts"] as JsonArray;
        // Both camelCase and snake_case spellings of the inline data are accepted, and the first
        // part carrying data wins; text-only parts are skipped.
        var d = partsArr?.Select(p => p?["inlineData"] ?? p?["inline_data"]).FirstOrDefault(p => p?["data"] is not null);
        return d is null ? null : new(d["mimeType"]?.GetValue<string>() ?? d["mime_type"]?.GetValue<string>() ?? "image/png",
            d["data"]!.GetValue<string>());
    }

    // the extra views drawn of an approved design: the name shown and the framing asked for
    public static readonly (string View, string Prompt)[] Angles =
    {
        ("front", "straight from the front: a flat orthographic front elevation " +
            "(the long side facing the viewer), no perspective"),
        ("top", "from directly above: a flat orthographic top view, no perspective"),
        ("right side",
            "straight from the right-hand side: a flat orthographic side elevation " +
            "(the short side facing the viewer), no perspective, showing the features on that side"),
    };
}
