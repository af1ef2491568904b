/*
 * Positional records for plan options, update rules and customizations, with value equality and
 * init-only properties.
 */
namespace Evvovel.Arc.Updater;

public sealed record ArcUpdatePlanOptions(bool RestoreCustomizations = false);
public sealed record ArcUpdateRule(string Pattern, ArcUpdatePolicyMode Mode, bool Managed = true);
public sealed record ArcUpdateCustomization(string Path, ArcUpdateCustomizationKind Kind, ArcUpdatePolicyMode Policy);
