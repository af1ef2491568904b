/*
 * Enumerations for update policy modes, update actions and kinds of local customization: modified,
 * missing, added or preserved.
 */
using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater;

public enum ArcUpdatePolicyMode { ReplaceIfUnmodified, AlwaysReplaceWithBackup, Preserve, FreezeSubtreeOnAnyModification, PreserveIfModified }
public enum ArcUpdateAction { Install, Update, Delete, Keep, Preserve, PreserveModified, FreezeSubtree, Ignore }
public enum ArcUpdateCustomizationKind { Modified, Missing, Added, Preserved }
