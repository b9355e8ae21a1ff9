using System;

namespace IxvoLor.App.Services;

/// <summary>
/// Provides one source of truth for attributing sensitive period-close actions.
/// Only the signed-in session user is accepted; without one the action is refused.
/// </summary>
public static class PeriodCloseIdentityService
{
 /// <summary>
 /// Returns the trimmed session username; throws UnauthorizedAccessException when no user is signed
 /// in or the username is blank.
 /// </summary>
 public static string ActorUsername(string operation)
 {
 SessionUser? user = SessionService.Current;
 if (user is null || string.IsNullOrWhiteSpace(user.Username))
 throw new UnauthorizedAccessException($"Sign in to IxvoLor before {operation}.");
 return user.Username.Trim();
 }
}
