/*
 * Checks one licensed feature; the ValueTask result should be awaited only once.
 */
namespace TorroLix.Application.Licensing;

public interface ILicensingPolicy
{
    ValueTask<LicensingDecision> CheckFeatureAsync(LicensedFeatureId featureId, CancellationToken cancellationToken);
}
