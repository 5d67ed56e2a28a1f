namespace SwAssistant.Host.Agent;

/// <summary>A picture the engineer attached to her message.</summary>
public sealed record UserImage(string MediaType, string Base64Data, string? Label = null);
