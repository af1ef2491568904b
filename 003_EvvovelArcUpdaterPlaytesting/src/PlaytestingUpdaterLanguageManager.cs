/*
 * Chooses the updater's display language from a fixed list of codes and keeps the user's choice in
 * a small JSON file. The constructor reads that file and resolves a code in this order: the stored
 * choice, then the configured language unless it is "auto", then the system UI culture, and
 * finally "en". SetAsync checks the new code, writes it to a temporary file, moves that file over
 * the target, and only then updates CurrentCode and raises Changed. A missing, oversized,
 * unreadable or wrong-schema file counts as no stored choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovel.Arc.Updater.Playtesting {
public sealed class PlaytestingUpdaterLanguageManager {
  private const string SchemaName = "evvovel.playtesting.language/1";
  private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
  private readonly string path;
  public static IReadOnlyList<PlaytestingUpdaterLanguageOption> Options { get; } = new[] {
    new PlaytestingUpdaterLanguageOption("de","Deutsch"), new PlaytestingUpdaterLanguageOption("en","English"),
    new PlaytestingUpdaterLanguageOption("fr","Français"), new PlaytestingUpdaterLanguageOption("es","Español"),
    new PlaytestingUpdaterLanguageOption("it","Italiano"), new PlaytestingUpdaterLanguageOption("pt","Português"),
    new PlaytestingUpdaterLanguageOption("nl","Nederlands"), new PlaytestingUpdaterLanguageOption("pl","Polski"),
    new PlaytestingUpdaterLanguageOption("tr","Türkçe"), new PlaytestingUpdaterLanguageOption("da","Dansk"),
    new PlaytestingUpdaterLanguageOption("fi","Suomi")
  };
  public PlaytestingUpdaterLanguageManager(
    PlaytestingUpdaterConfiguration configuration, string? systemLanguage = null
  ) {
    // The path is made absolute once, so the directory and temporary file name derived in SetAsync
    // refer to the same location.
    path = Path.GetFullPath(configuration.LanguagePreferencePath);
    string? stored = LoadStoredLanguage(path);
    CurrentCode = Resolve(stored, configuration.Language, systemLanguage
      ?? CultureInfo.CurrentUICulture.Name);
  }
  public string CurrentCode { get; private set; }
  public event EventHandler? Changed;
  public async Task SetAsync(
    string code, CancellationToken cancellationToken = default
  ) {
    // Only exact codes pass here, so "de-AT" is rejected even though Resolve would turn it into
    // "de".
    string resolved = ExactSupported(code) ?? throw new PlaytestingLauncherException(
      "launcher_language_invalid",
      "The selected language is not supported.", 0, "", null, 0);
    // An unchanged choice causes no write and no Changed event.
    if (string.Equals(CurrentCode, resolved, StringComparison.Ordinal))
      return;
    string directory = Path.GetDirectoryName(path)
      ?? throw new PlaytestingLauncherException(
        "launcher_storage_unavailable", "The local updater storage is unavailable.", 0,
        "", null, 0);
    Directory.CreateDirectory(directory);
    // The leading dot and random GUID keep concurrent saves from sharing a temporary file, and
    // using the same directory keeps the move a rename.
    string temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." +
      Guid.NewGuid().ToString("N") + ".tmp");
    try {
      var stored = new StoredLanguage { Language = resolved };
      await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(
        stored, JsonOptions) + Environment.NewLine,
        new System.Text.UTF8Encoding(false), cancellationToken);
      SetPrivatePermissions(temporary);
      // CurrentCode changes and Changed fires only after the move succeeds, so a failed save
      // leaves the previous language in effect.
      File.Move(temporary, path, overwrite: true);
      SetPrivatePermissions(path);
      CurrentCode = resolved;
      Changed?.Invoke(this, EventArgs.Empty);
    } catch (Exception exception) when (exception is IOException or
      UnauthorizedAccessException) {
      throw new PlaytestingLauncherException(
        "launcher_language_store_failed", "The language setting could not be saved.", 0,
        "", exception, 0);
    } finally {
      // After a successful move the temporary file is gone, so this removes it only when the
      // write, permission change or move failed or was cancelled.
      if (File.Exists(temporary))
        File.Delete(temporary);
    }
  }
  /// <summary>
  /// Example: with no stored value, configured "auto" and system "pt_BR", the value normalizes to
  /// "pt-br", has no exact match, and falls back to "pt". A stored value must match exactly and
  /// gets no prefix fallback.
  /// </summary>
  public static string Resolve(
    string? storedLanguage, string configuredLanguage, string systemLanguage
  ) => ExactSupported(storedLanguage) ?? (!string.Equals(configuredLanguage, "auto",
    StringComparison.OrdinalIgnoreCase) ? BestSupported(configuredLanguage)
    : null) ?? BestSupported(systemLanguage) ?? "en";
  public static bool IsSupported(string? code) => ExactSupported(code) is not null;
  /// <summary>
  /// Reads "language.json" from the given directory and ignores any configured language by passing
  /// "auto".
  /// </summary>
  public static string ResolveForStateDirectory(
    string stateDirectory, string? systemLanguage = null
  ) => Resolve(LoadStoredLanguage(Path.Combine(Path.GetFullPath(stateDirectory),
    "language.json")), "auto", systemLanguage ?? CultureInfo.CurrentUICulture.Name);
  private static string? BestSupported(string? code) {
    string normalized = Normalize(code);
    if (normalized.Length == 0)
      return null;
    string? exact = ExactSupported(normalized);
    if (exact is not null)
      return exact;
    // A separator at index 0 means there is no primary part, so the result is null.
    int separator = normalized.IndexOf('-');
    return separator > 0 ? ExactSupported(normalized[..separator]) : null;
  }
  private static string? ExactSupported(string? code) {
    string normalized = Normalize(code);
    return Options.Any(option => string.Equals(option.Code, normalized,
      StringComparison.Ordinal)) ? normalized : null;
  }
  private static string Normalize(string? code)
    => (code ?? "").Trim().Replace('_', '-').ToLowerInvariant();
  private static string? LoadStoredLanguage(string target) {
    try {
      // Files over 16,384 bytes are never parsed.
      if (!File.Exists(target) || new FileInfo(target).Length > 16_384)
        return null;
      StoredLanguage? stored = JsonSerializer.Deserialize<StoredLanguage>(
        File.ReadAllBytes(target), JsonOptions);
      // Language is returned unchecked here; Resolve validates it through ExactSupported.
      return stored?.Schema == SchemaName ? stored.Language : null;
    } catch (Exception exception) when (exception is IOException or
      UnauthorizedAccessException or JsonException) {
      return null;
    }
  }
  private static void SetPrivatePermissions(string target) {
    if (!OperatingSystem.IsWindows())
      File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite);
  }
  /// <summary>
  /// The defaults make every serialized record carry the current schema name, which
  /// LoadStoredLanguage requires.
  /// </summary>
  private sealed class StoredLanguage {
    [JsonPropertyName("schema")]
    public string Schema { get; init; } = SchemaName;
    [JsonPropertyName("language")]
    public string Language { get; init; } = "en";
  }
}
}
