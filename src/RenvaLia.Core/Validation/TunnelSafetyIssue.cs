/*
 * One validation problem: a code such as allowed_applications_empty and a readable message.
 */
namespace RenvaLia.Core.Validation;

public sealed record TunnelSafetyIssue(string Code, string Message);
