namespace MelreNo.Core.Models;

/// <summary>
/// The outcome of a notification connection test; Message gives the reason on failure.
/// </summary>
public record NotificationTestResult(bool Success, string Message);
