/*
 * Immutable records that describe activation for display: the entered code, a full presentation
 * with derived keys and action checks, and a timestamped transition snapshot that carries the same
 * state, codes, support ID and connectivity flags.
 */
namespace Evvovel.Arc.Activation;

public sealed record ArcActivationCodeInput(
    string Normalized,
    string Display,
    bool IsComplete,
    bool IsValid,
    string SemanticCode)
{
    /// <summary>
    /// Shared instance for no input, with empty strings, both flags false and its own semantic
    /// code.
    /// </summary>
    public static ArcActivationCodeInput Empty { get; } = new("", "", false, false, "activation.code_empty");
}

public sealed record ArcActivationPresentation(
    ArcActivationState State,
    string SemanticCode,
    string? InputSemanticCode,
    string? DisplayCode,
    string? MaskedCode,
    string? ErrorCode,
    string? SupportId,
    ArcActivationActions Actions,
    ArcActivationFocusTarget FocusTarget,
    bool IsBusy,
    bool IsOnline,
    bool HasVerifiedLocalLicense,
    bool SupportIdIsServerCorrelated,
    ArcActivationPresentationKind PresentationKind)
{
    public const string ContractSchema = "evvovel.arc.activation-presentation/1";

    /// <summary>
    /// Resource keys add a suffix to the semantic code, so "a.b" gives "a.b.title" and
    /// "a.b.message".
    /// </summary>
    public string TitleKey => SemanticCode + ".title";
    public string MessageKey => SemanticCode + ".message";
    /// <summary>
    /// True for any kind other than the enum's zero value.
    /// </summary>
    public bool RequiresUserInteraction => PresentationKind != default;
    public bool IsReady => State is ArcActivationState.LicenseReady or ArcActivationState.Refreshing;
    /// <summary>
    /// Each Can property is true only when all of its flag's bits are set in Actions.
    /// </summary>
    public bool CanActivate => Actions.HasFlag(ArcActivationActions.Activate);
    public bool CanRetry => Actions.HasFlag(ArcActivationActions.Retry);
    public bool CanUseDifferentCode => Actions.HasFlag(ArcActivationActions.DifferentCode);
    public bool CanCancel => Actions.HasFlag(ArcActivationActions.Cancel);
    public bool CanContinue => Actions.HasFlag(ArcActivationActions.Continue);
    public bool CanCopySupportId => Actions.HasFlag(ArcActivationActions.CopySupportId);
    public bool CanCheckStatus => Actions.HasFlag(ArcActivationActions.CheckStatus);
}

public sealed record ArcActivationTransition(
    DateTimeOffset OccurredAt,
    ArcActivationState State,
    string SemanticCode,
    string? ErrorCode,
    string? SupportId,
    bool SupportIdIsServerCorrelated,
    bool IsOnline,
    bool HasVerifiedLocalLicense);
