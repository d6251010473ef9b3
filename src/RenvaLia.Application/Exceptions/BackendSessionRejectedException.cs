namespace RenvaLia.Application.Exceptions;

/// <summary>
/// Указывает, что сохранённое состояние авторизации больше невалидно для операции backend.
/// </summary>
public sealed class BackendSessionRejectedException(
    string action,
    string userMessage) : UnauthorizedAccessException(userMessage)
{
    /// <summary>
    /// The base exception Message carries the same text as UserMessage.
    /// </summary>
    public string Action { get; } = action;

    public string UserMessage { get; } = userMessage;
}
