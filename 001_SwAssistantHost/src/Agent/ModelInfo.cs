namespace SwAssistant.Host.Agent;

/// <summary>
/// A model's id plus what the host needs to know about it. The prices are USD per
/// million tokens.
/// </summary>
/// <param name="Id">The selector string the editors hold.</param>
/// <param name="Label">Shown in the picker.</param>
/// <param name="AdaptiveThinking"><c>thinking: {type:"adaptive"}</c>.</param>
/// <param name="Effort"><c>output_config.effort</c>.</param>
public sealed record ModelInfo(
    string Id,
    string Label,
    bool AdaptiveThinking,
    bool Effort,
    decimal InputPerMTok,
    decimal OutputPerMTok)
{
    /// <summary>The provider the id belongs to, or null.</summary>
    public string? Provider => Models.ProviderOf(Id);

    /// <summary>The id as this provider wants it, or null for the API default.</summary>
    public string? ApiId => Models.ApiId(Id);

    /// <summary>True when a price is on the card.</summary>
    public bool PriceKnown => InputPerMTok > 0 && OutputPerMTok > 0;

    /// <summary>The rate every cached input token is charged at.</summary>
    public decimal CacheReadPerMTok =>
        SwAssistant.Shared.ModelPricing.CacheReadPerMTok(ApiId, InputPerMTok);

    /// <summary>The dollars to charge for a call's tokens, or null when the price is
    /// not on the card.</summary>
    /// <param name="input">Uncached input tokens.</param>
    /// <param name="cacheRead">Cached input tokens.</param>
    /// <param name="cacheWrite">All cache-write tokens.</param>
    /// <param name="cacheWrite1h">The part of <paramref name="cacheWrite"/> at the 1-hour rate.</param>
    public decimal? Cost(long input, long output, long cacheRead, long cacheWrite, long cacheWrite1h = 0)
    {
        // Both rates must be above zero, so a card with only one price set counts as unpriced and
        // gets no partial cost.
        if (!PriceKnown)
        {
            // Null rather than zero, so callers can tell an unknown price from a call that cost
            // nothing.
            return null;
        }

        // Provider and ApiId can be null here; they are passed on as they stand, and cacheWrite1h
        // stays a part of cacheWrite, not an addition.
        return SwAssistant.Shared.ModelPricing.Cost(Provider, ApiId, InputPerMTok, OutputPerMTok,
            input, output, cacheRead, cacheWrite, cacheWrite1h);
    }
}
