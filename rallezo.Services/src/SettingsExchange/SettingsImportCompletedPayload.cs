namespace rallezo.Services.SettingsExchange;

/// <summary>
/// Lets the application refresh services and already resolved view models after an
/// import transaction has committed.
/// </summary>
public sealed record SettingsImportCompletedPayload;
