/*
 * Checks the updater's path, policy and state-file rules directly against the library types, with
 * no host or window involved. ArcUpdatePaths resolves and normalizes relative paths,
 * ArcUpdatePolicy maps glob rules to modes and freeze prefixes, and ArcUpdateStateStore writes a
 * state file and reads it back. Each refusal is asserted through the Code carried by
 * ArcUpdateException, not through its message.
 */
using Evvovel.Arc.Updater;

namespace Security.Tests.Updater;

public sealed class ArcUpdateRulesTests
{
    /// <summary>
    /// Each path must fail with the given code. Resolving against the temp folder means the refusal
    /// comes from the path text alone. The reserved-path case gets its own code, separate from the
    /// invalid-path ones.
    /// </summary>
    [Theory]
    [InlineData("../evil.txt", "ARC_ERR_INVALID_PATH")]
    [InlineData("/etc/passwd", "ARC_ERR_INVALID_PATH")]
    [InlineData("data/con.txt", "ARC_ERR_INVALID_PATH")]
    [InlineData("name.", "ARC_ERR_INVALID_PATH")]
    [InlineData(".ARC-BACKUP/x", "ARC_ERR_RESERVED_PATH")]
    public void UnsafeRelativePathsAreRefused(string path, string code)
        => Assert.Equal(code, Assert.Throws<ArcUpdateException>(() => ArcUpdatePaths.Resolve(Path.GetTempPath(), path)).Code);

    /// <summary>
    /// Backslashes become forward slashes, so bin\game.dll and bin/game.dll name the same entry.
    /// </summary>
    [Theory]
    [InlineData(@"bin\game.dll", "bin/game.dll")]
    public void SafePathsAreNormalized(string path, string expected)
        => Assert.Equal(expected, ArcUpdatePaths.NormalizeRelative(path));

    [Theory]
    [InlineData("data/*.txt", "data/sub/a.txt", false)]
    [InlineData("data/**", "data/sub/a.txt", true)]
    [InlineData("?.cfg", "a.cfg", true)]
    public void GlobRulesPickThePolicy(string pattern, string path, bool matches)
    {
        var policy = new ArcUpdatePolicy(ArcUpdatePolicyMode.ReplaceIfUnmodified, [new ArcUpdateRule(pattern, ArcUpdatePolicyMode.Preserve, Managed: false)]);
        Assert.Equal(matches ? ArcUpdatePolicyMode.Preserve : ArcUpdatePolicyMode.ReplaceIfUnmodified, policy.ModeFor(path));
        Assert.Equal(!matches, policy.IsManaged(path));
    }

    [Fact]
    public void TheFirstMatchingRuleWinsAndBadPatternsAreRefused()
    {
        var policy = new ArcUpdatePolicy(ArcUpdatePolicyMode.ReplaceIfUnmodified,
            [new ArcUpdateRule("saves/keep.dat", ArcUpdatePolicyMode.AlwaysReplaceWithBackup), new ArcUpdateRule("saves/**", ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification)]);
        Assert.Equal(ArcUpdatePolicyMode.AlwaysReplaceWithBackup, policy.ModeFor("saves/keep.dat"));
        Assert.Equal(ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification, policy.ModeFor("saves/slot1.dat"));
        Assert.Equal(["saves/"], policy.FreezePrefixes());

        // Building the policy does not throw; the refusal comes only when FreezePrefixes reads the
        // rule. The three patterns climb out of the root, are absolute, or put a wildcard before
        // the **, which leaves no fixed folder prefix.
        foreach (var pattern in new[] { "../x", "/abs/**", "saves/*/**" })
        {
            var bad = new ArcUpdatePolicy(ArcUpdatePolicyMode.Preserve, [new ArcUpdateRule(pattern, ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification)]);
            Assert.Equal("ARC_ERR_UPDATE_POLICY_INVALID", Assert.Throws<ArcUpdateException>(() => bad.FreezePrefixes()).Code);
        }
    }

    [Fact]
    public void StateFileIsWrittenAndReadBack()
    {
        var directory = Directory.CreateTempSubdirectory("arc-state-").FullName;
        try
        {
            var path = Path.Combine(directory, ".arc-state.json");
            // A missing file loads as an empty state with build 0 instead of throwing.
            Assert.Equal(("empty", 0), (ArcUpdateStateStore.Load(path).Status, ArcUpdateStateStore.Load(path).Build));

            // Schema is not set here, yet the loaded state carries the state schema, so the store
            // supplies it.
            ArcUpdateStateStore.SaveAtomic(path, new ArcUpdateState
            {
                Product = "demo", Channel = "stable", Platform = "linux-x64", Slot = "main", Version = "1.4", Build = 4, SecurityFloor = 2,
                EntryPoint = "game.bin", Status = "ready", HasWorkingDirectory = false,
                BaselineSha256 = new() { ["Data/A.txt"] = new string('a', 64) }
            });
            var loaded = ArcUpdateStateStore.Load(path);
            Assert.Equal(("evvovel.arc.update-state/2", "demo", "1.4", 4, 2, "ready", false),
                (loaded.Schema, loaded.Product, loaded.Version, loaded.Build, loaded.SecurityFloor, loaded.Status, loaded.HasWorkingDirectory));
            // Baseline keys are looked up without regard to case.
            Assert.Equal(new string('a', 64), loaded.BaselineSha256["data/a.txt"]);
            // A single file left in the folder shows the atomic save leaves no temporary file
            // behind.
            Assert.Single(Directory.GetFiles(directory));

            // Unparseable content fails with the state-invalid code as an ArcUpdateException, not
            // as a raw JSON exception.
            File.WriteAllText(path, "{ not json");
            Assert.Equal("ARC_ERR_STATE_INVALID", Assert.Throws<ArcUpdateException>(() => ArcUpdateStateStore.Load(path)).Code);
        }
        finally { Directory.Delete(directory, true); }
    }
}
