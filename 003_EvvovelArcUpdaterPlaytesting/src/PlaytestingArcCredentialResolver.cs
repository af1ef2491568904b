using System.Text;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// Finds the ARC licence this machine holds for a product and channel: the one the activation
/// window stored in LicenseDirectory. A stored licence counts only when ArcLicenseContext accepts
/// it (signature, product, channel, this machine's binding, version and identifiers).
/// </summary>
public sealed class PlaytestingArcCredentialResolver(PlaytestingUpdaterConfiguration configuration)
{
    public async Task<PlaytestingArcCredential?> FindAsync(
        string product,
        string channel,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(channel))
        {
            return null;
        }
        var profile = configuration.ArcProfiles.FirstOrDefault(candidate =>
            candidate.Product == product && candidate.Channel == channel);
        var licenses = await ArcLicenseStore.LoadDirectoryAsync(LicenseDirectory(product), cancellationToken);
        if (licenses.Count == 0)
        {
            return null;
        }
        var machine = Machine(product);
        foreach (var license in licenses)
        {
            var context = ArcLicenseContext.FromLicense(
                license,
                product,
                channel,
                machine,
                requireMachineBinding: true,
                profile?.ProductVersion,
                profile?.RequiredAnyIdentifiers);
            if (context is { Success: true, Value: not null })
            {
                context.Value.Dispose();
                return new PlaytestingArcCredential(product, channel, license, machine);
            }
        }
        return null;
    }

    /// <summary>
    /// The binding ARC activates against and FindAsync checks: this machine's id, and an install id
    /// kept with the product's licences in the updater's state.
    /// </summary>
    public ArcMachineBinding Machine(PlaytestingArcProfile profile) => Machine(profile.Product);

    public string LicenseDirectory(PlaytestingArcProfile profile) => LicenseDirectory(profile.Product);

    public string ContentKeyDirectory(PlaytestingArcProfile profile) =>
        Path.Combine(ProductDirectory(profile.Product), "content-keys");

    private ArcMachineBinding Machine(string product) =>
        ArcMachine.CurrentBinding(product, Path.Combine(ProductDirectory(product), "install.id"));

    private string LicenseDirectory(string product) => Path.Combine(ProductDirectory(product), "licenses");

    /// <summary>One folder per product under the updater's state, the product name kept to one safe segment.</summary>
    private string ProductDirectory(string product)
    {
        var segment = new StringBuilder();
        foreach (var character in product.Trim().ToLowerInvariant())
        {
            segment.Append(char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' ? character : '-');
        }
        return Path.Combine(configuration.StateDirectory, "arc",
            segment.Length == 0 || segment.ToString().Trim('.').Length == 0 ? "default" : segment.ToString());
    }
}
