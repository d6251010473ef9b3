/*
 * Checks a launcher configuration for the fields split tunneling needs, then returns either
 * success or a failure that carries every problem found. The checks are independent, so one call
 * can report several issues at once, each with a stable code and an English message.
 */
using RenvaLia.Application.Interfaces;
using RenvaLia.Core.Models;
using RenvaLia.Core.Validation;

namespace RenvaLia.Application.Services;

/// <summary>
/// Убеждается, что выбранная конфигурация WireGuard является
/// консистентной и применимой на уровне split tunneling.
/// </summary>
public sealed class TunnelSafetyValidator : ITunnelSafetyValidator
{
    public TunnelSafetyValidationResult Validate(LauncherConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Issues are collected rather than thrown, so a single call reports all missing pieces.
        // For example, a configuration with no destinations and a blank endpoint yields two
        // issues.
        var issues = new List<TunnelSafetyIssue>();

        if (configuration.AllowedApplications.Count == 0)
        {
            issues.Add(new TunnelSafetyIssue(
                "allowed_applications_empty",
                "At least one allowed application is required for split tunneling."));
        }

        if (configuration.AllowedDestinations.Count == 0)
        {
            issues.Add(new TunnelSafetyIssue(
                "allowed_destinations_empty",
                "At least one allowed destination CIDR is required for split tunneling."));
        }

        // A whitespace-only key, endpoint or address counts as missing, the same as null or empty.
        // Only presence is checked here, not format.
        if (string.IsNullOrWhiteSpace(configuration.WireGuard.PrivateKey))
        {
            issues.Add(new TunnelSafetyIssue(
                "wireguard_private_key_missing",
                "WireGuard private key is missing."));
        }

        if (string.IsNullOrWhiteSpace(configuration.WireGuard.PublicKey))
        {
            issues.Add(new TunnelSafetyIssue(
                "wireguard_public_key_missing",
                "WireGuard public key is missing."));
        }

        if (string.IsNullOrWhiteSpace(configuration.WireGuard.Endpoint))
        {
            issues.Add(new TunnelSafetyIssue(
                "wireguard_endpoint_missing",
                "WireGuard endpoint is missing."));
        }

        if (string.IsNullOrWhiteSpace(configuration.WireGuard.Address))
        {
            issues.Add(new TunnelSafetyIssue(
                "wireguard_address_missing",
                "WireGuard tunnel address is missing."));
        }

        // The result is a success only when none of the six checks added an issue.
        if (issues.Count != 0)
        {
            return TunnelSafetyValidationResult.Failure(issues);
        }

        return TunnelSafetyValidationResult.Success();
    }
}
