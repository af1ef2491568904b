namespace Evvovel.Arc.Activation;

/// <summary>
/// Per-user storage of one product's activation, beside the install id that ArcMachine keeps, so
/// the machine binding, licence and content keys of a product live in one folder.
/// </summary>
public static class ArcActivationStoragePaths
{
    public static string InstallIdPath(string product) => ArcMachine.DefaultInstallIdPath(product);

    public static string LicenseDirectory(string product) => Path.Combine(ProductDirectory(product), "licenses");

    public static string ContentKeyDirectory(string product) => Path.Combine(ProductDirectory(product), "content-keys");

    // DefaultInstallIdPath already makes the product a safe path segment; its folder is reused.
    private static string ProductDirectory(string product) =>
        Path.GetDirectoryName(InstallIdPath(product)) ?? throw new InvalidOperationException("ARC_ERR_ACTIVATION_STORAGE_UNAVAILABLE");
}

/// <summary>
/// Keeps activation artifacts in two directories: the current licence through ArcLicenseStore and
/// the content-key bundles through ArcContentKeyStore.
/// </summary>
public sealed class ArcActivationDirectoryArtifactStore
{
    public ArcActivationDirectoryArtifactStore(string licenseDirectory, string contentKeyDirectory)
    {
        LicenseDirectory = Path.GetFullPath(licenseDirectory);
        ContentKeyDirectory = Path.GetFullPath(contentKeyDirectory);
    }

    public string LicenseDirectory { get; }
    public string ContentKeyDirectory { get; }

    /// <summary>
    /// Unreadable licence files are skipped by ArcLicenseStore; the flow still checks every
    /// returned licence before it trusts one.
    /// </summary>
    public Task<IReadOnlyList<ArcLicenseContainer>> LoadLicensesAsync(CancellationToken cancellationToken = default) =>
        ArcLicenseStore.LoadDirectoryAsync(LicenseDirectory, cancellationToken);

    /// <summary>
    /// The content keys are written first, so a stored licence never points at keys that are not
    /// there yet.
    /// </summary>
    public async Task<ArcActivationStoredArtifacts> SaveAsync(ArcLicensedResponse response, CancellationToken cancellationToken = default)
    {
        var keyPaths = response.ContentKeys.Count == 0
            ? []
            : await ArcContentKeyStore.SaveBundlesToDirectoryAsync(ContentKeyDirectory, response.ContentKeys, cancellationToken);
        var licensePath = await ArcLicenseStore.SaveToDirectoryAsync(LicenseDirectory, response.License, cancellationToken);
        return new ArcActivationStoredArtifacts(response.License, licensePath, keyPaths);
    }
}
