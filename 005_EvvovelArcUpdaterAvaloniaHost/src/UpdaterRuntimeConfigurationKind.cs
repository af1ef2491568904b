/*
 * Enumerates two updater runtime configuration kinds, numbered implicitly from zero.
 */
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost;

public enum UpdaterRuntimeConfigurationKind
{
    /// <summary>
    /// As value 0, this is what an unassigned field of this type holds.
    /// </summary>
    LocalFixture,
    Playtesting
}
