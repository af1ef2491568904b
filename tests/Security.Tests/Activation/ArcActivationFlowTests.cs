/*
 * Unit tests of ArcActivationFlow's rules, with a scripted transport in place of the server and a
 * directory artifact store under a temporary root. ReadyFlowAsync initializes the flow and then
 * enters a code, in that order. Each test then calls ActivateAsync or InitializeAsync and reads
 * the resulting Presentation and the folders on disk. Transport counts calls and hands the test's
 * function only the cancellation token.
 */
using System.Text;
using Evvovel.Arc;
using Evvovel.Arc.Activation;

namespace Security.Tests.Activation;

/// <summary>
/// The flow's rules behind the activation window, through a transport that answers as the test
/// says. No licence verifies here (the pinned key is all zero), so every licence below is refused.
/// </summary>
public sealed class ArcActivationFlowTests : IDisposable
{
    private const string Product = "evvovel-sample";
    private const string ServerId = "ARQ-0123456789ABCDEFGHIJKL";
    /// <summary>
    /// The 24 characters plus the check digit computed for Product make a complete 25-character
    /// key, grouped by FormatPartial. The tests expect it to reach the transport.
    /// </summary>
    private static readonly string ValidCode = ArcActivationCode.FormatPartial(
        "ABCDEFHKLMNPRSTUVWXYZ345" + ArcActivationCode.CheckDigit(Product, "ABCDEFHKLMNPRSTUVWXYZ345"));

    // Shaped like a real licence, signed by nobody.
    private static readonly ArcLicenseContainer UnsignedLicense = new("evvovel.arc.license/1", "Ed25519", "arc-lic-2026-01",
        System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes($$"""{"v":1,"product":"{{Product}}","channel":"stable"}""")),
        System.Buffers.Text.Base64Url.EncodeToString(new byte[64]));

    /// <summary>
    /// One temporary folder per test instance, deleted by Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("arc-activation-flow-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each row gives the error the transport returns, its reason, the HTTP status (0 for no answer
    /// at all), the server's request id, and the expected state and semantic code. In the
    /// ARC_ERR_HTTP_RESPONSE_INVALID row a 502 came back without an id, so the flow counts as
    /// online but its support id is local.
    /// </summary>
    [Theory]
    [InlineData("ARC_ERR_NETWORK", "", 0, "", ArcActivationState.Offline, "activation.offline")]
    [InlineData("ARC_ERR_ACTIVATION_DENIED", "activation_refused", 403, ServerId, ArcActivationState.Denied, "activation.denied")]
    [InlineData("ARC_ERR_ACTIVATION_LIMIT", "activation_limit_reached", 403, ServerId, ArcActivationState.Conflict, "activation.conflict")]
    [InlineData("ARC_ERR_ACTIVATION_CODE_UNKNOWN", "", 404, ServerId, ArcActivationState.Invalid, "activation.code_rejected")]
    [InlineData("ARC_ERR_LICENSE_REVOKED", "license_revoked", 403, ServerId, ArcActivationState.Revoked, "activation.revoked")]
    [InlineData("ARC_ERR_HTTP_RESPONSE_INVALID", "http_error_body_invalid", 502, "", ArcActivationState.ServiceUnavailable, "activation.service_unavailable")]
    [InlineData("ARC_ERR_PLATFORM_UNSUPPORTED", "", 0, "", ArcActivationState.Failed, "activation.failed")]
    public async Task RefusalMapsToStateCodesAndSupportIdAndStoresNothing(
        string code, string reason, int status, string requestId, ArcActivationState state, string semanticCode)
    {
        // A status of 0 becomes a null HTTP status on the error.
        var error = new ArcError(code, "refused", reason, false, true, requestId, status == 0 ? null : status);
        var transport = new Transport(_ => Task.FromResult(new ArcResult<ArcLicensedResponse>(null, error, requestId, error.HttpStatus)));
        using var flow = await ReadyFlowAsync(transport);

        await flow.ActivateAsync();

        var presentation = flow.Presentation;
        Assert.Equal((state, semanticCode, code), (presentation.State, presentation.SemanticCode, presentation.ErrorCode));
        // The server's request id is the support id; without one the flow makes a local one.
        Assert.Equal(requestId.Length > 0, presentation.SupportIdIsServerCorrelated);
        // With ServerId the support id starts with it; with "" it must start with LOCAL-.
        Assert.StartsWith(requestId.Length > 0 ? requestId : "LOCAL-", presentation.SupportId);
        Assert.True(presentation.CanCopySupportId && presentation.CanCancel && presentation.RequiresUserInteraction);
        // Online means some HTTP status came back, so it is false only in the rows with 0.
        Assert.Equal(status > 0, presentation.IsOnline);
        // A refusal must not create the licence folder or the key folder.
        Assert.False(Directory.Exists(Path.Combine(root, "licenses")) || Directory.Exists(Path.Combine(root, "keys")));
        // Every presentation the flow makes has its text in both languages.
        var catalog = new ArcActivationTextCatalog(true);
        // A key whose English and German texts are equal fails here.
        Assert.NotEqual(catalog.Resolve(presentation.TitleKey, "en-US"), catalog.Resolve(presentation.TitleKey, "de-DE"));
        Assert.NotEqual(catalog.Resolve(presentation.MessageKey, "en-US"), catalog.Resolve(presentation.MessageKey, "de-DE"));
    }

    [Fact]
    public async Task ReturnedLicenceThatFailsVerificationIsNotStored()
    {
        // A 200 carrying the unsigned licence: the request succeeds, so the refusal must come from
        // local verification.
        var transport = new Transport(_ => Task.FromResult(new ArcResult<ArcLicensedResponse>(
            new ArcLicensedResponse(UnsignedLicense, [], ServerId), null, ServerId, 200)));
        using var flow = await ReadyFlowAsync(transport);

        await flow.ActivateAsync();

        Assert.Equal(ArcActivationState.Invalid, flow.Presentation.State);
        Assert.Equal("activation.license_invalid", flow.Presentation.SemanticCode);
        Assert.StartsWith("ARC_ERR_LICENSE_", flow.Presentation.ErrorCode);
        // The support id still comes from the server's request id.
        Assert.Equal(ServerId, flow.Presentation.SupportId);
        Assert.False(flow.Presentation.HasVerifiedLocalLicense);
        Assert.Null(flow.StoredArtifacts);
        Assert.False(Directory.Exists(Path.Combine(root, "licenses")));
    }

    [Fact]
    public async Task StoredLicenceThatFailsVerificationIsIgnored()
    {
        // Written straight into the store's licence folder before the flow starts.
        await ArcLicenseStore.SaveToDirectoryAsync(Path.Combine(root, "licenses"), UnsignedLicense);
        // The transport throws if called, so initializing must not contact the server.
        using var flow = Flow(new Transport(_ => throw new InvalidOperationException("no request expected")));

        await flow.InitializeAsync();

        // The stored licence is ignored: the flow waits for a key and focuses its field.
        Assert.Equal(ArcActivationState.CodeEntry, flow.Presentation.State);
        Assert.False(flow.Presentation.HasVerifiedLocalLicense);
        Assert.Equal(ArcActivationFocusTarget.ProductKey, flow.Presentation.FocusTarget);
    }

    /// <summary>
    /// One row per rejection: nothing typed, 8 of 25 characters, and a full-length key ending in 0,
    /// a character no key contains.
    /// </summary>
    [Theory]
    [InlineData("", "activation.code_empty")]
    [InlineData("ABCDE-FHK", "activation.code_incomplete")]
    [InlineData("ABCDE-FHKLM-NPRST-UVWXY-Z3450", "activation.code_character_invalid")]
    public async Task UnusableCodeNeverReachesTheServer(string code, string inputCode)
    {
        var transport = new Transport(_ => throw new InvalidOperationException("no request expected"));
        // An empty code stays "", because only null makes ReadyFlowAsync use ValidCode.
        using var flow = await ReadyFlowAsync(transport, code);

        await flow.ActivateAsync();

        Assert.Equal(0, transport.Calls);
        Assert.Equal((ArcActivationState.CodeEntry, inputCode), (flow.Presentation.State, flow.Presentation.InputSemanticCode));
    }

    [Fact]
    public async Task TimeoutIsRetryableButCancelIsNotATimeout()
    {
        // Never answers on its own: only cancelling the token ends the delay, by throwing.
        var hanging = new Transport(async token =>
        {
            await Task.Delay(Timeout.Infinite, token);
            throw new InvalidOperationException();
        });

        // The flow's 1-second timeout cancels the hanging request and is reported as a retryable
        // timeout.
        using (var timedOut = await ReadyFlowAsync(hanging, timeout: TimeSpan.FromSeconds(1)))
        {
            await timedOut.ActivateAsync();
            Assert.Equal(ArcActivationState.TimedOut, timedOut.Presentation.State);
            Assert.Equal("ARC_ERR_ACTIVATION_TIMEOUT", timedOut.Presentation.ErrorCode);
            Assert.True(timedOut.Presentation.CanRetry);
        }

        using (var callerCancelled = await ReadyFlowAsync(hanging))
        {
            // The caller's token fires after 100 ms: ActivateAsync rethrows the cancellation and
            // the flow returns to code entry, not TimedOut.
            using var caller = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => callerCancelled.ActivateAsync(caller.Token));
            Assert.Equal(ArcActivationState.CodeEntry, callerCancelled.Presentation.State);
        }

        using var userCancelled = await ReadyFlowAsync(hanging);
        // Not awaited yet: the request is still hanging, so the flow is busy when Cancel is
        // called.
        var activation = userCancelled.ActivateAsync();
        Assert.True(userCancelled.Presentation.IsBusy);
        userCancelled.Cancel();
        // A user cancel completes the task without throwing and leaves no error code.
        await activation;
        Assert.Equal(ArcActivationState.Cancelled, userCancelled.Presentation.State);
        Assert.Null(userCancelled.Presentation.ErrorCode);
    }

    private async Task<ArcActivationFlow> ReadyFlowAsync(Transport transport, string? code = null, TimeSpan? timeout = null)
    {
        var flow = Flow(transport, timeout);
        await flow.InitializeAsync();
        // Called only after InitializeAsync; a null code means ValidCode.
        flow.UpdateCodeInput(code ?? ValidCode);
        return flow;
    }

    /// <summary>
    /// The licences and keys folders are the paths the tests check for on disk.
    /// </summary>
    private ArcActivationFlow Flow(Transport transport, TimeSpan? timeout = null) => new(
        new ArcActivationFlowOptions(Product, "stable", "1.0.0", "", "0.2.0", new ArcMachineBinding("machine", "install"), [], true, timeout),
        transport,
        new ArcActivationDirectoryArtifactStore(Path.Combine(root, "licenses"), Path.Combine(root, "keys")));

    /// <summary>
    /// Calls counts every ActivateAsync. The request itself is ignored, and only the token reaches
    /// the test's function.
    /// </summary>
    private sealed class Transport(Func<CancellationToken, Task<ArcResult<ArcLicensedResponse>>> activate) : IArcActivationTransport
    {
        public int Calls { get; private set; }

        public Task<ArcResult<ArcLicensedResponse>> ActivateAsync(ArcActivationRequest request, CancellationToken cancellationToken)
        {
            Calls++;
            return activate(cancellationToken);
        }

        // Only a verified local licence is ever checked, and none verifies here.
        public Task<ArcResult<ArcLicenseStatus>> CheckStatusAsync(ArcLicenseContext context, string platform, string clientVersion,
            ArcMachineBinding machineBinding, string productVersion, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("no licence verifies here");
    }
}
