namespace Evvovel.Arc.Activation;

/// <summary>
/// The actions a presentation offers; the window shows one button per flag.
/// </summary>
[Flags]
public enum ArcActivationActions
{
    None = 0,
    Activate = 1,
    Retry = 2,
    DifferentCode = 4,
    Cancel = 8,
    Continue = 16,
    CopySupportId = 32,
    CheckStatus = 64
}

/// <summary>
/// The control that takes keyboard focus after a presentation change; None leaves focus alone.
/// </summary>
public enum ArcActivationFocusTarget
{
    None,
    ProductKey,
    Activate,
    Retry,
    Continue
}

/// <summary>
/// Silent is zero on purpose: ArcActivationPresentation.RequiresUserInteraction tests the kind
/// against its default, and a silent presentation keeps the activation surface hidden.
/// </summary>
public enum ArcActivationPresentationKind
{
    Silent,
    CodeEntry,
    Progress,
    Error,
    Success
}
