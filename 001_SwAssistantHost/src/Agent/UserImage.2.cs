namespace SwAssistant.Host.Agent;

/// Image attached to a user chat message.
public sealed record UserImage(string MediaType, string Base64Data);
