/*
 * Checks a configuration and returns every problem found, not just the first.
 */
using RenvaLia.Core.Models;
using RenvaLia.Core.Validation;

namespace RenvaLia.Application.Interfaces;

public interface ITunnelSafetyValidator
{
    TunnelSafetyValidationResult Validate(LauncherConfiguration configuration);
}
