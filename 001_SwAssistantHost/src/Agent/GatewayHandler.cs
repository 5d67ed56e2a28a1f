using System.Net;
using System.Net.Http.Headers;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Routes every AI provider call through the license gateway once CAD Rave has an account. The four
/// providers keep building their own URL and auth header - pointing BaseAddress at the gateway is
/// the whole integration, so there is one switch instead of four edits.
///
/// On a 401 the gateway may just have rotated our token - refresh the license once and retry, so a
/// run survives a rotation that landed mid-flight.
/// </summary>
public sealed class GatewayHandler : DelegatingHandler
{
    public GatewayHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Same attempt id on every retry, so the gateway counts one call, not two - the 401 retry
        // below would otherwise look like a re-bill of the same call.
        var id = "rave-" + Guid.NewGuid().ToString("N");
        var ctx = GatewayContext.Get();
        // The content can only be read once, so it is buffered here and both attempts send these
        // same bytes.
        var body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(ct);
        var mediaType = request.Content?.Headers.ContentType;

        HttpResponseMessage res = null!;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var req = new HttpRequestMessage(request.Method, request.RequestUri);
            // The provider's own key headers are dropped because the license token below takes
            // their place.
            foreach (var h in request.Headers.Where(h => h.Key is not ("Authorization" or "x-api-key" or "x-goog-api-key")))
                req.Headers.TryAddWithoutValidation(h.Key, h.Value);          // anthropic-version etc
            // Rebuilt from scratch each try rather than reusing the original message: a request whose
            // content was already sent can't be sent again.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", LicenseClient.Token() ?? "");
            // Add appends rather than replaces, so a copied caller value is removed first to leave
            // a single id.
            req.Headers.Remove("X-RAVE-Request-Id");
            req.Headers.Add("X-RAVE-Request-Id", id);
            // The caller's role, so usage can be broken down per agent; a caller without a role is
            // filed as "unknown".
            req.Headers.Add("X-RAVE-Role", ctx?.Item1 ?? "unknown");
            if (body != null)
            {
                req.Content = new ByteArrayContent(body);
                // A fresh ByteArrayContent has no content type, so the caller's type is copied
                // across.
                if (mediaType != null) req.Content.Headers.ContentType = mediaType;
            }
            // This disposes the 401 response before it is replaced; it is null on the first
            // attempt.
            res?.Dispose();
            res = await base.SendAsync(req, ct);
            // Anything but a first 401 ends the loop; a 401 gets one license refresh and a retry.
            if (res.StatusCode != HttpStatusCode.Unauthorized || attempt > 0) break;
            // There is only one refresh. A second 401 falls through to the status mapping below.
            await LicenseClient.RefreshAsync();
        }

        var status = (int)res.StatusCode;
        // Only JSON bodies can throw here. Any 402 or 426 throws, but a 401 or 403 throws only for
        // the three types listed, and every other response is returned unchanged.
        if (status is 401 or 403 or 402 or 426)
        {
            // Only our own endpoints carry a type we can act on. A provider-forwarded error has no
            // body we would recognise.
            if (res.Content.Headers.ContentType?.MediaType == "application/json")
            {
                var body2 = await res.Content.ReadAsStringAsync(ct);
                var type = GatewayHttp.ErrorType(body2);
                // A 402 or 426 without a readable type is reported as rave_plan_inactive.
                if (status == 402 || status == 426
                    || type is "rave_revoked" or "rave_plan_inactive" or "rave_model_not_allowed")
                    throw new CreditExhaustedException(type ?? "rave_plan_inactive",
                        GatewayHttp.ErrorMessage(body2, "SydaVik's AI service refused the request."));
            }
        }
        if (status == 429)
        {
            // Thrown with enough detail for the host to tell a busy gateway from a stopped run.
            var body2 = await res.Content.ReadAsStringAsync(ct);
            throw new RaveBusyException(GatewayHttp.ErrorMessage(body2,
                "SydaVik is busy - try again in a minute."));
        }

        // Cost was computed on the server and handed back: there is no table in this DLL to go out of
        // date, and nothing per-provider to reconcile.
        if (res.IsSuccessStatusCode && ctx != null)
        {
            var (role, r) = ctx.Value;
            // Billed accumulates across calls in the same run, and a missing or unparsable header
            // adds 0. Available is overwritten, so the latest balance wins, or null when absent.
            r.Billed = (r.Billed ?? 0m) + (BillHeader("X-RAVE-Billed", ref res) ?? 0m);
            r.Available = BillHeader("X-RAVE-Balance", ref res);
            // Only the exact text "1" counts as a low balance.
            r.LowBalance = Str("X-RAVE-Low-Balance", ref res) == "1";
            r.Currency = Str("X-RAVE-Currency", ref res);
            if (r.Available is { } av) GatewayConfig.UpdateAvailable(av, r.LowBalance);
        }
        return res;

        static string? Str(string name, ref HttpResponseMessage r)
        {
            var h = r.Headers;
            return h.TryGetValues(name, out var v) ? v.FirstOrDefault() : null;
        }
        // Invariant culture with NumberStyles.Number parses "1,234.50" as 1234.50m on any machine
        // locale. Exponents are rejected and give null.
        static decimal? BillHeader(string name, ref HttpResponseMessage r) =>
            decimal.TryParse(Str(name, ref r), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}
