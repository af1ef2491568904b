/*
 * Implements the activation transport by forwarding each call, with its arguments and cancellation
 * token, to the wrapped ArcClient: activation goes to its content-returning activate call, and
 * status checks go to its silent status check.
 */
namespace Evvovel.Arc.Activation;

/// <summary>
/// Adapts the existing normal ArcClient activation/status paths without
/// changing their request behavior.
/// </summary>
public sealed class ArcClientActivationTransport : IArcActivationTransport
{
    private readonly ArcClient client;

    public ArcClientActivationTransport(ArcClient client)
    {
        this.client = client;
    }

    public Task<ArcResult<ArcLicensedResponse>> ActivateAsync(
        ArcActivationRequest request,
        CancellationToken cancellationToken)
    {
        // The client's task is returned without awaiting, so its result, faults and cancellation
        // reach the caller as the client produced them.
        return client.ActivateWithContentAsync(request, cancellationToken);
    }

    public Task<ArcResult<ArcLicenseStatus>> CheckStatusAsync(
        ArcLicenseContext context,
        string platform,
        string clientVersion,
        ArcMachineBinding machineBinding,
        string productVersion,
        CancellationToken cancellationToken)
    {
        return client.SilentStatusCheckAsync(
            context,
            platform,
            clientVersion,
            machineBinding,
            productVersion,
            cancellationToken);
    }
}
