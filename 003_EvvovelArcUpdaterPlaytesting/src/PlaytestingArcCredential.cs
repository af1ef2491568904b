/*
 * Bundles an ARC license and machine binding with a product and channel.
 */
using Evvovel.Arc;

namespace Evvovel.Arc.Updater.Playtesting;

public sealed record PlaytestingArcCredential(
    string Product,
    string Channel,
    ArcLicenseContainer License,
    ArcMachineBinding Machine);
