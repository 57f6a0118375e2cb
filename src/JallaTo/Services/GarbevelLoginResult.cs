/*
 * Carries a login outcome: a success flag, a message, a session id and the user's name and email.
 */
namespace JallaTo.Services;

public sealed class GarbevelLoginResult
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public string? SessionId { get; set; }

    public string? UserName { get; set; }

    public string? UserEmail { get; set; }
}
