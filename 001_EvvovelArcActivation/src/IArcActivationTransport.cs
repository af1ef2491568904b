namespace Evvovel.Arc.Activation;

/// <summary>
/// The two server calls the activation flow makes. ArcClientActivationTransport passes them to
/// ArcClient; the flow depends only on this interface.
/// </summary>
public interface IArcActivationTransport
{
    Task<ArcResult<ArcLicensedResponse>> ActivateAsync(
        ArcActivationRequest request,
        CancellationToken cancellationToken);

    Task<ArcResult<ArcLicenseStatus>> CheckStatusAsync(
        ArcLicenseContext context,
        string platform,
        string clientVersion,
        ArcMachineBinding machineBinding,
        string productVersion,
        CancellationToken cancellationToken);
}
