/*
 * A result is valid exactly when it has no issues. Because the setter is private, issues arrive
 * only through Failure.
 */
namespace RenvaLia.Core.Validation;

public sealed record TunnelSafetyValidationResult
{
    public IReadOnlyList<TunnelSafetyIssue> Issues { get; private init; } = [];

    /// <summary>
    /// Failure given an empty list still reports valid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;

    public static TunnelSafetyValidationResult Success() => new();

    public static TunnelSafetyValidationResult Failure(IReadOnlyList<TunnelSafetyIssue> issues) => new() { Issues = issues };
}
