using System.Security.Cryptography;

namespace Evvovel.Arc.Activation;

/// <summary>
/// The state machine behind ArcActivationPresentation: it finds a stored licence, takes the typed
/// code, activates through the transport, verifies and stores what comes back, and turns every
/// outcome into a presentation the window renders. It never trusts a licence that
/// ArcLicenseContext.FromLicense does not accept.
/// </summary>
public sealed class ArcActivationFlow : IDisposable
{
    private const ArcActivationActions FailureActions =
        ArcActivationActions.Retry | ArcActivationActions.DifferentCode | ArcActivationActions.CopySupportId | ArcActivationActions.Cancel;

    private readonly ArcActivationFlowOptions options;
    private readonly IArcActivationTransport transport;
    private readonly ArcActivationDirectoryArtifactStore store;
    private readonly CancellationTokenSource operation = new();
    private readonly List<ArcActivationTransition> transitions = [];
    private ArcActivationCodeInput input = ArcActivationCodeInput.Empty;
    private ArcLicenseContext? localLicense;
    private bool online;
    private bool disposed;

    public ArcActivationFlow(
        ArcActivationFlowOptions options,
        IArcActivationTransport transport,
        ArcActivationDirectoryArtifactStore store)
    {
        // Bad options fail here, before a window shows anything, with their ARC_ERR code.
        options.Validate();
        this.options = options;
        this.transport = transport;
        this.store = store;
        Presentation = Build(ArcActivationState.Initializing, "activation.initializing", ArcActivationPresentationKind.Silent,
            ArcActivationActions.None, ArcActivationFocusTarget.None, true, null, LocalSupportId(), false);
    }

    public event EventHandler? PresentationChanged;

    public ArcActivationPresentation Presentation { get; private set; }
    public IReadOnlyList<ArcActivationTransition> Transitions => transitions;
    public ArcActivationEntitlementState Entitlement { get; private set; } =
        new(ArcActivationEntitlementDisposition.Unknown, null);
    public ArcActivationStoredArtifacts? StoredArtifacts { get; private set; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        foreach (var license in await store.LoadLicensesAsync(cancellationToken))
        {
            var accepted = Verify(license);
            if (accepted is { Success: true, Value: { } context })
            {
                // The first licence that passes is kept; later ones are released at once.
                if (localLicense is null) localLicense = context;
                else context.Dispose();
            }
        }
        if (localLicense is not null)
        {
            Show(ArcActivationState.ExistingLicenseDetected, "activation.existing_license", ArcActivationPresentationKind.Silent,
                ArcActivationActions.CheckStatus | ArcActivationActions.Cancel, ArcActivationFocusTarget.None);
            return;
        }
        ShowCodeEntry();
    }

    /// <summary>
    /// Typing or pasting is taken only while the flow waits for a code; editing after a failure
    /// returns to plain code entry.
    /// </summary>
    public void UpdateCodeInput(string value)
    {
        // The window writes the formatted code back into its box and may hear that write again;
        // the echo is no new input and must not replace the status of what was typed (an invalid
        // character, say, which formatting drops).
        if (!AcceptsCode || string.Equals(value, input.Display, StringComparison.Ordinal)) return;
        input = ArcActivationCode.ParseInput(options.Product, value);
        ShowCodeEntry();
    }

    public async Task ActivateAsync(CancellationToken cancellationToken = default)
    {
        if (!AcceptsCode) return;
        // An unusable code never reaches the server; the input message already says why.
        if (!input.IsValid)
        {
            ShowCodeEntry();
            return;
        }
        Show(ArcActivationState.Submitting, "activation.submitting", ArcActivationPresentationKind.Progress,
            ArcActivationActions.Cancel, ArcActivationFocusTarget.None, busy: true);
        var request = new ArcActivationRequest(options.Product, input.Normalized, "", options.Platform, options.ClientVersion,
            options.ProductVersion, Channel: options.Channel).BindTo(options.MachineBinding);
        var result = await WithTimeoutAsync(token => transport.ActivateAsync(request, token), cancellationToken);
        if (result is null) return;
        online = result.HttpStatus is not null;
        if (!result.Success || result.Value is null)
        {
            ShowFailure(result.Error ?? new ArcError("ARC_ERR_LICENSE_RESPONSE_INVALID", "No licence was returned."), result.RequestId);
            return;
        }

        Show(ArcActivationState.Verifying, "activation.verifying", ArcActivationPresentationKind.Progress,
            ArcActivationActions.None, ArcActivationFocusTarget.None, busy: true);
        var requestId = result.Value.RequestId.Length > 0 ? result.Value.RequestId : result.RequestId;
        // A returned licence is checked exactly like a stored one before anything is written.
        var verified = Verify(result.Value.License);
        if (verified is not { Success: true, Value: { } context })
        {
            Show(ArcActivationState.Invalid, "activation.license_invalid", ArcActivationPresentationKind.Error, FailureActions,
                ArcActivationFocusTarget.Retry, errorCode: verified.Error?.Code ?? "ARC_ERR_LICENSE_PAYLOAD_INVALID", requestId: requestId);
            return;
        }
        StoredArtifacts = await store.SaveAsync(result.Value, cancellationToken);
        localLicense?.Dispose();
        localLicense = context;
        Entitlement = new(ArcActivationEntitlementDisposition.Active, result.Value.License, "", requestId, DateTimeOffset.UtcNow);
        Show(ArcActivationState.Succeeded, "activation.succeeded", ArcActivationPresentationKind.Success,
            ArcActivationActions.Continue, ArcActivationFocusTarget.Continue, requestId: requestId);
    }

    /// <summary>
    /// Asks the server whether the verified local licence is still active. The first check after
    /// start stays silent, so a ready licence never shows the activation surface.
    /// </summary>
    public async Task CheckStatusAsync(CancellationToken cancellationToken = default)
    {
        if (Presentation.IsBusy || Presentation.State == ArcActivationState.Cancelled) return;
        if (localLicense is not { } license)
        {
            ShowCodeEntry();
            return;
        }
        var kind = Presentation.RequiresUserInteraction ? ArcActivationPresentationKind.Progress : ArcActivationPresentationKind.Silent;
        Show(ArcActivationState.ConflictChecking, "activation.checking_status", kind, ArcActivationActions.Cancel,
            ArcActivationFocusTarget.None, busy: true);
        var answer = await WithTimeoutAsync(token => transport.CheckStatusAsync(license, options.Platform, options.ClientVersion,
            options.MachineBinding, options.ProductVersion, token), cancellationToken, statusCheck: true);
        if (answer is null) return;
        if (!answer.Success || answer.Value is null)
        {
            online = answer.HttpStatus is not null;
            ShowFailure(answer.Error ?? new ArcError("ARC_ERR_STATUS_RESPONSE_INVALID", "No status was returned."), answer.RequestId, statusCheck: true);
            return;
        }
        online = answer.Value.Online;
        if (answer.Value.Active)
        {
            Entitlement = new(ArcActivationEntitlementDisposition.Active, license.License, answer.Value.Reason, answer.Value.RequestId, DateTimeOffset.UtcNow);
            Show(ArcActivationState.LicenseReady, "activation.license_ready", ArcActivationPresentationKind.Silent,
                ArcActivationActions.Continue, ArcActivationFocusTarget.None, requestId: answer.Value.RequestId);
            return;
        }
        Revoke(answer.Value.Reason, answer.Value.RequestId, null);
    }

    public void UseDifferentCode()
    {
        if (Presentation.IsBusy || Presentation.State is ArcActivationState.Cancelled or ArcActivationState.Succeeded) return;
        input = ArcActivationCodeInput.Empty;
        ShowCodeEntry();
    }

    /// <summary>
    /// Final: it stops any request in flight, and the flow takes no further action.
    /// </summary>
    public void Cancel()
    {
        if (Presentation.State == ArcActivationState.Cancelled) return;
        if (!disposed) operation.Cancel();
        Show(ArcActivationState.Cancelled, "activation.cancelled", ArcActivationPresentationKind.Silent,
            ArcActivationActions.None, ArcActivationFocusTarget.None);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        operation.Cancel();
        operation.Dispose();
        localLicense?.Dispose();
        localLicense = null;
    }

    private bool AcceptsCode => !Presentation.IsBusy && localLicense is null && Presentation.State is
        ArcActivationState.CodeEntry or ArcActivationState.Invalid or ArcActivationState.Denied or ArcActivationState.Conflict or
        ArcActivationState.Revoked or ArcActivationState.Offline or ArcActivationState.TimedOut or ArcActivationState.ServiceUnavailable;

    /// <summary>
    /// Runs one server call under the options' timeout. A timeout becomes a TimedOut (or failed
    /// status) presentation and null; Cancel gives null with the Cancelled presentation; the
    /// caller's own token restores code entry and rethrows, because that cancel is not the flow's.
    /// </summary>
    private async Task<ArcResult<T>?> WithTimeoutAsync<T>(
        Func<CancellationToken, Task<ArcResult<T>>> call,
        CancellationToken cancellationToken,
        bool statusCheck = false)
    {
        using var timeout = new CancellationTokenSource(options.EffectiveRequestTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, operation.Token, timeout.Token);
        try
        {
            return await call(linked.Token);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            return null;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            online = false;
            var error = new ArcError("ARC_ERR_ACTIVATION_TIMEOUT", "The ARC server did not answer in time.", "timeout", true);
            if (statusCheck) ShowFailure(error, "", statusCheck: true);
            else Show(ArcActivationState.TimedOut, "activation.timed_out", ArcActivationPresentationKind.Error, FailureActions,
                ArcActivationFocusTarget.Retry, errorCode: error.Code);
            return null;
        }
        catch (OperationCanceledException)
        {
            if (statusCheck) Show(ArcActivationState.ExistingLicenseDetected, "activation.existing_license", ArcActivationPresentationKind.Silent,
                ArcActivationActions.CheckStatus | ArcActivationActions.Cancel, ArcActivationFocusTarget.None);
            else ShowCodeEntry();
            throw;
        }
    }

    /// <summary>The one check a stored or a returned licence passes before it is trusted.</summary>
    private ArcResult<ArcLicenseContext> Verify(ArcLicenseContainer license) =>
        ArcLicenseContext.FromLicense(license, options.Product, options.Channel, options.MachineBinding,
            options.RequireMachineBinding, options.ProductVersion, options.RequiredAnyIdentifiers);

    private void ShowCodeEntry() =>
        Show(ArcActivationState.CodeEntry, "activation.code_required", ArcActivationPresentationKind.CodeEntry,
            ArcActivationActions.Activate | ArcActivationActions.Cancel, ArcActivationFocusTarget.ProductKey);

    private void ShowFailure(ArcError error, string requestId, bool statusCheck = false)
    {
        var (state, semanticCode) = Classify(error);
        var supportId = error.RequestId.Length > 0 ? error.RequestId : requestId;
        if (state == ArcActivationState.Revoked)
        {
            Revoke(error.ReasonCode, supportId, error.Code);
            return;
        }
        if (statusCheck)
        {
            // The local licence is still verified, so the user may go on without the server.
            Show(ArcActivationState.StatusCheckFailed, "activation.status_check_failed", ArcActivationPresentationKind.Error,
                ArcActivationActions.Retry | ArcActivationActions.Continue | ArcActivationActions.CopySupportId | ArcActivationActions.Cancel,
                ArcActivationFocusTarget.Retry, errorCode: error.Code, requestId: supportId);
            return;
        }
        if (state == ArcActivationState.Denied)
        {
            Entitlement = new(ArcActivationEntitlementDisposition.Denied, null, error.ReasonCode, supportId, DateTimeOffset.UtcNow);
        }
        var actions = state == ArcActivationState.Failed ? ArcActivationActions.CopySupportId | ArcActivationActions.Cancel : FailureActions;
        Show(state, semanticCode, ArcActivationPresentationKind.Error, actions,
            state == ArcActivationState.Failed ? ArcActivationFocusTarget.None : ArcActivationFocusTarget.Retry,
            errorCode: error.Code, requestId: supportId);
    }

    private void Revoke(string reason, string requestId, string? errorCode)
    {
        // A revoked licence is no longer trusted locally; a new code is the way forward.
        localLicense?.Dispose();
        localLicense = null;
        Entitlement = new(ArcActivationEntitlementDisposition.Revoked, null, reason, requestId, DateTimeOffset.UtcNow);
        Show(ArcActivationState.Revoked, "activation.revoked", ArcActivationPresentationKind.Error,
            ArcActivationActions.DifferentCode | ArcActivationActions.CopySupportId | ArcActivationActions.Cancel,
            ArcActivationFocusTarget.ProductKey, errorCode: errorCode ?? "ARC_ERR_LICENSE_REVOKED", requestId: requestId);
    }

    /// <summary>
    /// ArcClient's own codes for transport and local faults come first; server refusals are
    /// told apart by their reason code and HTTP status.
    /// </summary>
    private static (ArcActivationState State, string SemanticCode) Classify(ArcError error) => error switch
    {
        { Code: "ARC_ERR_NETWORK" or "ARC_ERR_NETWORK_RECEIVE" } => (ArcActivationState.Offline, "activation.offline"),
        { Code: "ARC_ERR_CLIENT_CONFIGURATION_INVALID" or "ARC_ERR_PRODUCT_VERSION_INVALID" or "ARC_ERR_PLATFORM_INVALID"
            or "ARC_ERR_PLATFORM_UNSUPPORTED" or "ARC_ERR_CLIENT_ENDPOINT_INVALID" } => (ArcActivationState.Failed, "activation.failed"),
        { ReasonCode: "license_revoked" or "activation_revoked" } => (ArcActivationState.Revoked, "activation.revoked"),
        { HttpStatus: 409 } or { ReasonCode: "activation_limit_reached" or "machine_conflict" } => (ArcActivationState.Conflict, "activation.conflict"),
        { HttpStatus: 400 or 404 or 422 } or { ReasonCode: "code_invalid" or "code_unknown" } => (ArcActivationState.Invalid, "activation.code_rejected"),
        { HttpStatus: 401 or 403 } => (ArcActivationState.Denied, "activation.denied"),
        _ => (ArcActivationState.ServiceUnavailable, "activation.service_unavailable"),
    };

    private void Show(
        ArcActivationState state,
        string semanticCode,
        ArcActivationPresentationKind kind,
        ArcActivationActions actions,
        ArcActivationFocusTarget focus,
        bool busy = false,
        string? errorCode = null,
        string? requestId = null)
    {
        // A presentation without a server reference carries a fresh local one, so support always
        // has an id to ask for.
        var correlated = !string.IsNullOrEmpty(requestId);
        Presentation = Build(state, semanticCode, kind, actions, focus, busy, errorCode, correlated ? requestId! : LocalSupportId(), correlated);
        transitions.Add(new ArcActivationTransition(DateTimeOffset.UtcNow, state, semanticCode, errorCode, Presentation.SupportId,
            correlated, online, localLicense is not null));
        PresentationChanged?.Invoke(this, EventArgs.Empty);
    }

    private ArcActivationPresentation Build(
        ArcActivationState state,
        string semanticCode,
        ArcActivationPresentationKind kind,
        ArcActivationActions actions,
        ArcActivationFocusTarget focus,
        bool busy,
        string? errorCode,
        string supportId,
        bool correlated) =>
        new(state, semanticCode,
            kind is ArcActivationPresentationKind.CodeEntry or ArcActivationPresentationKind.Error ? input.SemanticCode : null,
            input.Display, ArcActivationCode.MaskedSuffix(input.Normalized), errorCode, supportId, actions, focus, busy, online,
            localLicense is not null, correlated, kind);

    private static string LocalSupportId() => "LOCAL-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(10));
}
