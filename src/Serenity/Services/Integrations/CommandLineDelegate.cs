namespace Serenity.Services.Integrations;

/// <summary>
/// Handles the arguments a later launch passes to the running instance; the returned text, if
/// any, is printed by that launch.
/// </summary>
public delegate Task<string?> CommandLineDelegate(string[] args);
