namespace Evvovel.Arc;

/// <summary>Multiple locally valid ARC licenses for one product/channel/machine.</summary>
public sealed class ArcLicenseSet : IDisposable
{
    /// <summary>
    /// Only contexts accepted by ArcLicenseContext.FromLicense are stored; the set owns them and
    /// disposes them in Dispose.
    /// </summary>
    private readonly List<ArcLicenseContext> contexts = [];

    /// <summary>Loads all local licenses for a product directory and ignores invalid files.</summary>
    public static async Task<ArcLicenseSet> LoadDirectoryAsync(
        string directory,
        string expectedProduct,
        string expectedChannel,
        ArcMachineBinding? machineBinding,
        bool requireMachineBinding,
        string productVersion,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? requiredAnyIdentifiers = null)
    {
        var set = new ArcLicenseSet();
        // Unreadable files are already dropped by the store; containers failing validation are
        // dropped by TryAdd, so a set may be empty.
        var containers = await ArcLicenseStore.LoadDirectoryAsync(directory, cancellationToken).ConfigureAwait(false);
        foreach (var container in containers)
        {
            set.TryAdd(container, expectedProduct, expectedChannel, machineBinding, requireMachineBinding, productVersion, requiredAnyIdentifiers);
        }
        return set;
    }

    /// <summary>Adds a validated license context for effective feature/right queries.</summary>
    public bool TryAdd(
        ArcLicenseContainer license,
        string expectedProduct,
        string expectedChannel,
        ArcMachineBinding? machineBinding,
        bool requireMachineBinding,
        string productVersion,
        IReadOnlyCollection<string>? requiredAnyIdentifiers = null)
    {
        var result = ArcLicenseContext.FromLicense(
            license,
            expectedProduct,
            expectedChannel,
            machineBinding,
            requireMachineBinding,
            productVersion,
            requiredAnyIdentifiers);
        // A failed validation is reported only as false; the reason is discarded.
        if (!result.Success || result.Value is null) return false;
        contexts.Add(result.Value);
        return true;
    }

    /// <summary>All accepted contexts.</summary>
    public IReadOnlyList<ArcLicenseContext> Contexts => contexts;

    /// <summary>True when any locally installed license is temporally valid.</summary>
    public bool HasAnyLicense => contexts.Count > 0;

    /// <summary>Best non-expired context by epoch, features and rights.</summary>
    public ArcLicenseContext? BestContext(string? feature = null, string? contentRight = null, DateTimeOffset? now = null)
        => contexts
            .Where(context => context.RuntimeError(now) is null)
            .Where(context => string.IsNullOrWhiteSpace(feature) || context.HasFeature(feature))
            .Where(context => string.IsNullOrWhiteSpace(contentRight) || context.RequireContentRight(contentRight))
            .OrderByDescending(ContextScore)
            .FirstOrDefault();

    /// <summary>Full version: any valid context.</summary>
    public bool IsFullVersion(DateTimeOffset? now = null) => BestContext(now: now) is not null;

    /// <summary>Feature union across all valid contexts.</summary>
    public bool HasFeature(string feature, DateTimeOffset? now = null) => BestContext(feature: feature, now: now) is not null;

    /// <summary>Content-right union across all valid contexts.</summary>
    public bool RequireContentRight(string right, DateTimeOffset? now = null) => BestContext(contentRight: right, now: now) is not null;

    /// <summary>True when any valid contained license satisfies one of the manifest alternatives.</summary>
    public bool HasAnyIdentifier(IEnumerable<string> requiredAnyIdentifiers, DateTimeOffset? now = null)
        => contexts.Any(context => context.RuntimeError(now) is null && context.SatisfiesAnyIdentifier(requiredAnyIdentifiers));

    /// <summary>Effective feature union across non-expired local licenses.</summary>
    public IReadOnlySet<string> EffectiveFeatures(DateTimeOffset? now = null)
        => contexts.Where(context => context.RuntimeError(now) is null).SelectMany(context => context.Features).ToHashSet(StringComparer.Ordinal);

    /// <summary>Effective content-right union across non-expired local licenses.</summary>
    public IReadOnlySet<string> EffectiveContentRights(DateTimeOffset? now = null)
        => contexts.Where(context => context.RuntimeError(now) is null).SelectMany(context => context.ContentRights).ToHashSet(StringComparer.Ordinal);

    /// <summary>Effective identifier union across non-expired local licenses.</summary>
    public IReadOnlySet<string> EffectiveIdentifiers(DateTimeOffset? now = null)
        => contexts.Where(context => context.RuntimeError(now) is null).SelectMany(context => context.Identifiers).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Disposes every held context and empties the list, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var context in contexts) context.Dispose();
        contexts.Clear();
    }

    /// <summary>
    /// Epoch dominates while feature counts stay below 100 and right counts below 100: epoch 2 with
    /// 3 features and 5 rights scores 20305, above any epoch 1 context with fewer than 100
    /// features. Large epochs can overflow int.
    /// </summary>
    private static int ContextScore(ArcLicenseContext context)
        => (context.LicenseEpoch * 10000) + (context.Features.Count * 100) + context.ContentRights.Count;
}
