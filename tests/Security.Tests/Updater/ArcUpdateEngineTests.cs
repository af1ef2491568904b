/*
 * ArcUpdateFixture drives the plan-then-apply path over a temp folder. Build writes a build's
 * files to src{build} and returns a manifest of their sizes and hashes, Plan compares that
 * manifest with the install's state file, and Apply runs ArcUpdateEngine with that build's folder
 * as the source. Deploy chains Plan and Apply, and Listing returns installed files without the
 * .arc files. The tests cover install and update, repair, per-path policies, frozen subtrees,
 * downgrade and floor refusals, hash mismatches, case-only renames, rollback and escaping paths.
 */
using System.Security.Cryptography;
using System.Text;
using Evvovel.Arc.Updater;

namespace Security.Tests.Updater;

/// <summary>
/// Builds behind the signature check: no signed manifest verifies here (the pinned keys are
/// all-zero), so tests hand ArcUpdatePlanner an ArcUpdateManifest built from a build folder.
/// </summary>
public sealed class ArcUpdateFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("arc-update-").FullName;
    public string Install => Path.Combine(Root, "install");
    public string StatePath => Path.Combine(Install, ".arc-state.json");
    public ArcInstallationSlot Slot => new("main", "Main", Install);

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>Writes the build's files to src{build}/ and lists them; game.bin is the entry point.</summary>
    public ArcUpdateManifest Build(int build, ArcUpdatePolicy? policy = null, int floor = 0, bool rollbackAllowed = false, params (string Path, string Text)[] files)
    {
        var source = Path.Combine(Root, "src" + build);
        var listed = new List<ArcUpdateFile>();
        // game.bin is always prepended with the text "game {build}", so every manifest has an
        // entry point whose content changes with each build.
        foreach (var (path, text) in files.Prepend(("game.bin", "game " + build)))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var full = Path.Combine(source, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
            // Size and hash come from the written bytes, so the manifest matches the source folder
            // unless a test edits the file afterwards.
            listed.Add(new ArcUpdateFile(path, bytes.Length, Sha256(bytes), "", path == "game.bin"));
        }
        // Without a policy every path falls under ReplaceIfUnmodified.
        var launcher = new ArcLauncherMetadata("main", "main", "game.bin", ".", policy ?? new ArcUpdatePolicy(ArcUpdatePolicyMode.ReplaceIfUnmodified));
        // The build number also forms the version: build 2 becomes 1.2, which the first test reads
        // back from the state.
        return new ArcUpdateManifest("demo", "stable", "linux-x64", "1." + build, build, floor, rollbackAllowed, 0, launcher, listed);
    }

    /// <summary>
    /// Planning loads the state file on each call, so a plan reflects whatever the last Apply
    /// saved.
    /// </summary>
    public ArcUpdatePlan Plan(ArcUpdateManifest manifest, bool restore = false)
        => new ArcUpdatePlanner().Create(manifest, ArcUpdateStateStore.Load(StatePath), Slot, new ArcUpdatePlanOptions(restore));

    /// <summary>
    /// The source is the folder Build wrote for the plan's build number, so plans must come from
    /// manifests made by Build.
    /// </summary>
    public Task<ArcUpdateResult> Apply(ArcUpdatePlan plan, IArcUpdateObserver? observer = null)
        => new ArcUpdateEngine().ApplyAsync(plan, new ArcDirectoryUpdateSource(Path.Combine(Root, "src" + plan.Manifest.Build)), observer);

    public async Task<ArcUpdateResult> Deploy(ArcUpdateManifest manifest, bool restore = false) => await Apply(Plan(manifest, restore));

    public string Read(string path) => File.ReadAllText(Path.Combine(Install, path));
    public void Write(string path, string text) => File.WriteAllText(Path.Combine(Install, path), text);

    /// <summary>Every installed file, relative and as spelled on disk, without the updater's own files.</summary>
    public string[] Listing() => Directory.EnumerateFiles(Install, "*", SearchOption.AllDirectories)
        .Select(path => Path.GetRelativePath(Install, path).Replace('\\', '/'))
        .Where(path => !path.StartsWith(".arc", StringComparison.Ordinal))
        .Order(StringComparer.Ordinal).ToArray();

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}

public sealed class ArcUpdateEngineTests : IDisposable
{
    private readonly ArcUpdateFixture slot = new();
    public void Dispose() => slot.Dispose();

    /// <summary>
    /// Rule keeps ReplaceIfUnmodified as the default and gives only paths matching the pattern the
    /// mode under test.
    /// </summary>
    private static ArcUpdatePolicy Rule(string pattern, ArcUpdatePolicyMode mode)
        => new(ArcUpdatePolicyMode.ReplaceIfUnmodified, [new ArcUpdateRule(pattern, mode)]);

    [Fact]
    public async Task InstallsIntoEmptyFolderThenUpdatesToNewerBuild()
    {
        var first = await slot.Deploy(slot.Build(1, files: [("data/a.txt", "a"), ("old.txt", "old")]));
        // Installed is 3 for game.bin, data/a.txt and old.txt.
        Assert.Equal((3, "ready", true), (first.Installed, first.Status, first.LaunchReady));
        Assert.Equal(["data/a.txt", "game.bin", "old.txt"], slot.Listing());

        var plan = slot.Plan(slot.Build(2, files: [("data/a.txt", "a"), ("new.txt", "new")]));
        // Items come in path order: data/a.txt is unchanged and kept, game.bin changes from game 1
        // to game 2, new.txt is new and old.txt is no longer listed.
        Assert.Equal(
            [("data/a.txt", ArcUpdateAction.Keep), ("game.bin", ArcUpdateAction.Update), ("new.txt", ArcUpdateAction.Install), ("old.txt", ArcUpdateAction.Delete)],
            plan.Items.Select(item => (item.Path, item.Action)));
        var second = await slot.Apply(plan);

        // A kept file is in no count, so each count is one and the build is 2.
        Assert.Equal((1, 1, 1, 2), (second.Installed, second.Updated, second.Deleted, second.Build));
        Assert.Equal(["data/a.txt", "game.bin", "new.txt"], slot.Listing());
        Assert.Equal("game 2", slot.Read("game.bin"));
        var state = ArcUpdateStateStore.Load(slot.StatePath);
        Assert.Equal(("1.2", 2, "main", "ready"), (state.Version, state.Build, state.Slot, state.Status));
        // The baseline holds one hash per file of build 2: data/a.txt, game.bin and new.txt.
        Assert.Equal(3, state.BaselineSha256.Count);
    }

    [Theory]
    [InlineData(ArcUpdatePolicyMode.ReplaceIfUnmodified, ArcUpdateAction.Install, "missing", true)]
    // A preserved file the user deleted stays deleted.
    [InlineData(ArcUpdatePolicyMode.Preserve, ArcUpdateAction.Preserve, "preserve_missing", false)]
    public async Task RepairsADeletedFileUnlessItIsPreserved(ArcUpdatePolicyMode mode, ArcUpdateAction action, string reason, bool restored)
    {
        var manifest = slot.Build(1, Rule("data/**", mode), files: [("data/a.txt", "a")]);
        await slot.Deploy(manifest);
        File.Delete(Path.Combine(slot.Install, "data/a.txt"));

        var plan = slot.Plan(manifest);
        Assert.Equal((action, reason), plan.Items.Where(item => item.Path == "data/a.txt").Select(item => (item.Action, item.Reason)).Single());
        await slot.Apply(plan);
        Assert.Equal(restored, File.Exists(Path.Combine(slot.Install, "data/a.txt")));
    }

    [Theory]
    [InlineData(ArcUpdatePolicyMode.Preserve, ArcUpdateAction.Preserve, "mine", "ready")]
    [InlineData(ArcUpdatePolicyMode.ReplaceIfUnmodified, ArcUpdateAction.PreserveModified, "mine", "needs_attention")]
    [InlineData(ArcUpdatePolicyMode.AlwaysReplaceWithBackup, ArcUpdateAction.Update, "cfg 2", "ready")]
    [InlineData(ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification, ArcUpdateAction.FreezeSubtree, "mine", "needs_attention")]
    public async Task ModifiedFileFollowsItsPolicyOnUpdate(ArcUpdatePolicyMode mode, ArcUpdateAction expected, string content, string status)
    {
        // The user edits the config after build 1, so under build 2 the file differs from its
        // baseline and its policy decides.
        await slot.Deploy(slot.Build(1, Rule("config/**", mode), files: [("config/user.cfg", "cfg 1")]));
        slot.Write("config/user.cfg", "mine");

        var plan = slot.Plan(slot.Build(2, Rule("config/**", mode), files: [("config/user.cfg", "cfg 2")]));
        Assert.Equal(expected, plan.Items.Single(item => item.Path == "config/user.cfg").Action);
        var result = await slot.Apply(plan);

        // game.bin is updated in every row; only the config's content and the status vary, with
        // needs_attention where a user edit holds back a listed change.
        Assert.Equal((content, "game 2", status), (slot.Read("config/user.cfg"), slot.Read("game.bin"), result.Status));
    }

    [Fact]
    public async Task RestoresCustomizationsOfAFrozenSubtree()
    {
        var policy = Rule("mods/**", ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification);
        var manifest = slot.Build(1, policy, files: [("mods/base.txt", "base")]);
        await slot.Deploy(manifest);
        slot.Write("mods/base.txt", "edited");
        // extra.txt is not in the manifest, so it is reported as Added rather than Modified.
        slot.Write("mods/extra.txt", "added");

        var kept = slot.Plan(manifest);
        Assert.Equal(
            [("mods/base.txt", ArcUpdateCustomizationKind.Modified), ("mods/extra.txt", ArcUpdateCustomizationKind.Added)],
            kept.Customizations.Select(item => (item.Path, item.Kind)));
        Assert.Equal(ArcUpdateAction.FreezeSubtree, kept.Items.Single(item => item.Path == "mods/base.txt").Action);

        // With restore set, the subtree goes back to the manifest: the edit is reverted and the
        // added file removed.
        await slot.Apply(slot.Plan(manifest, restore: true));
        Assert.Equal(["game.bin", "mods/base.txt"], slot.Listing());
        Assert.Equal("base", slot.Read("mods/base.txt"));
        // After the restore nothing is left to preserve, so a fresh plan reports no preserved
        // customizations.
        Assert.False(slot.Plan(manifest).HasPreservedCustomizations);
    }

    [Fact]
    public async Task KeepsAFrozenSubtreeDeletedAsAWholeFolderDeleted()
    {
        var manifest = slot.Build(1, Rule("mods/**", ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification), files: [("mods/a.txt", "a"), ("mods/b.txt", "b")]);
        await slot.Deploy(manifest);
        // Removing the whole mods folder counts as a change to the frozen subtree, so its files
        // are not reinstalled.
        Directory.Delete(Path.Combine(slot.Install, "mods"), true);

        var plan = slot.Plan(manifest);
        Assert.All(plan.Items.Where(item => item.Path != "game.bin"), item => Assert.Equal(ArcUpdateAction.FreezeSubtree, item.Action));
        await slot.Apply(plan);
        Assert.Equal(["game.bin"], slot.Listing());
    }

    [Theory]
    [InlineData(4, 0, false, "ARC_ERR_ROLLBACK_NOT_ALLOWED")]
    [InlineData(2, 0, true, "ARC_ERR_SECURITY_FLOOR")]
    [InlineData(6, 7, false, "ARC_ERR_SECURITY_FLOOR")]
    public async Task RefusesDowngradesAndBuildsBelowTheSecurityFloor(int build, int floor, bool rollbackAllowed, string code)
    {
        // Build 5 installs with floor 3; afterwards build 4 with rollback allowed passes, since 4
        // is still at least 3.
        await slot.Deploy(slot.Build(5, floor: 3));
        // Rows: build 4 without rollback permission; build 2, permitted but below floor 3; build
        // 6, an upgrade whose own floor 7 is above it.
        var error = Assert.Throws<ArcUpdateException>(() => slot.Plan(slot.Build(build, floor: floor, rollbackAllowed: rollbackAllowed)));
        Assert.Equal(code, error.Code);
        // A permitted downgrade that stays above the installed floor goes through.
        Assert.Equal(4, (await slot.Deploy(slot.Build(4, rollbackAllowed: true))).Build);
    }

    [Fact]
    public async Task RefusesAStagedFileWhoseHashIsWrongAndLeavesTheInstallAlone()
    {
        await slot.Deploy(slot.Build(1, files: [("data/a.txt", "a")]));
        var manifest = slot.Build(2, files: [("data/a.txt", "b")]);
        // The source file is overwritten after its hash was recorded, so staging reads content
        // that no longer matches the manifest.
        File.WriteAllText(Path.Combine(slot.Root, "src2", "data/a.txt"), "x");

        var error = await Assert.ThrowsAsync<ArcUpdateException>(() => slot.Apply(slot.Plan(manifest)));
        Assert.Equal("ARC_ERR_FILE_HASH_MISMATCH", error.Code);
        Assert.Equal(("game 1", "a", 1), (slot.Read("game.bin"), slot.Read("data/a.txt"), ArcUpdateStateStore.Load(slot.StatePath).Build));
        Assert.False(Directory.EnumerateFileSystemEntries(Path.Combine(slot.Install, ".arc-staging")).Any());
    }

    [Fact]
    public async Task RenamesAFolderAndFileThatDifferOnlyInCase()
    {
        await slot.Deploy(slot.Build(1, files: [("Data/Level.txt", "level"), ("Data/Other.txt", "other")]));
        // Only letter case changes: the Data folder and Level.txt get new spellings, while
        // Other.txt keeps its own.
        var manifest = slot.Build(2, files: [("data/level.txt", "level"), ("data/Other.txt", "other")]);

        var plan = slot.Plan(manifest);
        // The folder rename, marked true, comes first, and the file rename is spelled under the
        // new folder name.
        Assert.Equal(
            [new ArcUpdatePathRename("Data", "data", true), new ArcUpdatePathRename("data/Level.txt", "data/level.txt", false)],
            plan.PathRenames);
        Assert.All(plan.Items.Where(item => item.Path != "game.bin"), item => Assert.Equal(ArcUpdateAction.Keep, item.Action));
        await slot.Apply(plan);

        // Ordinal order puts data/Other.txt before data/level.txt, since uppercase O sorts before
        // lowercase l.
        Assert.Equal(["data/Other.txt", "data/level.txt", "game.bin"], slot.Listing());
        // A second plan finds nothing to rename, so the new spellings are on disk.
        Assert.Empty(slot.Plan(manifest).PathRenames);
    }

    [Fact]
    public async Task RollsBackWrittenFilesAndRenamesWhenApplyFails()
    {
        await slot.Deploy(slot.Build(1, files: [("Data/Level.txt", "level 1")]));
        var plan = slot.Plan(slot.Build(2, files: [("data/level.txt", "level 2"), ("data/new.txt", "new")]));

        // FailingObserver throws in BeforeApplyAsync at index 3, after earlier steps have already
        // run, so the engine has to undo them.
        var error = await Assert.ThrowsAsync<ArcUpdateException>(() => slot.Apply(plan, new FailingObserver(failAt: 3)));

        Assert.Equal("ARC_ERR_UPDATE_APPLY_FAILED", error.Code);
        // The old Data spelling, the old contents and build 1 in the state show that both the
        // renames and the written files were rolled back.
        Assert.Equal(["Data/Level.txt", "game.bin"], slot.Listing());
        Assert.Equal(("level 1", "game 1"), (slot.Read("Data/Level.txt"), slot.Read("game.bin")));
        Assert.Equal(1, ArcUpdateStateStore.Load(slot.StatePath).Build);
    }

    [Fact]
    public void RefusesAManifestPathThatLeavesTheSlot()
    {
        var manifest = slot.Build(1);
        // The with expression copies the manifest with one extra file whose path climbs out of the
        // install folder; planning alone must refuse it.
        manifest = manifest with { Files = [.. manifest.Files, new ArcUpdateFile("../escape.txt", 1, new string('0', 64), "", false)] };
        Assert.Equal("ARC_ERR_INVALID_PATH", Assert.Throws<ArcUpdateException>(() => slot.Plan(manifest)).Code);
    }

    /// <summary>Fails the apply phase before the given mutation, after earlier ones were written.</summary>
    private sealed class FailingObserver(int failAt) : IArcUpdateObserver
    {
        public ValueTask StagingAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
        /// <summary>
        /// Staging never fails here, so the fault strikes only the apply phase.
        /// </summary>
        public ValueTask BeforeApplyAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default)
            => index == failAt ? throw new IOException("disk full") : ValueTask.CompletedTask;
    }
}
