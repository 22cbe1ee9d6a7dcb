/*
 * Runs RecordingService end to end on a temp folder and a fake registry. Covers recording an
 * install, filtering, searching, paging and deleting its changes, and checking residue afterwards.
 * Also covers refusing a second start, a cancelled start and a failed stop.
 */
using InstallGuardian.Core;

namespace InstallGuardian.Tests;

public sealed class RecordingTests : IDisposable
{
    private readonly Workspace _w = new();

    public void Dispose() => _w.Dispose();

    [Fact]
    public async Task StartThenStopStoresEveryChangeAndEndsReady()
    {
        var id = await _w.RecordInstallAsync();

        // Root becomes ~ and rows are sorted, so the expected list depends on neither the temp
        // path nor storage order.
        var changes = _w.Repository.EnumerateChanges(id)
            .Select(c => (c.Item, c.Kind, Path: c.Path.Replace(_w.Root, "~"), c.ValueName))
            .OrderBy(c => c.Item).ThenBy(c => c.Kind).ThenBy(c => c.Path, StringComparer.Ordinal);
        var sep = Path.DirectorySeparatorChar;
        // keep.txt and the sub folder stay unchanged and give no row; the registry gives the new
        // key, the changed value and the removed value.
        Assert.Equal(
        [
            (ItemKind.File, ChangeKind.Created, $"~{sep}100%.txt", null),
            (ItemKind.File, ChangeKind.Created, $"~{sep}a_b.txt", null),
            (ItemKind.File, ChangeKind.Created, $"~{sep}axb.txt", null),
            (ItemKind.File, ChangeKind.Created, $"~{sep}sub{sep}inner.txt", null),
            (ItemKind.File, ChangeKind.Modified, $"~{sep}mod.txt", null),
            (ItemKind.File, ChangeKind.Deleted, $"~{sep}del.txt", null),
            (ItemKind.RegistryKey, ChangeKind.Created, Workspace.Key + @"\New", null),
            (ItemKind.RegistryValue, ChangeKind.Modified, Workspace.Key, "v"),
            (ItemKind.RegistryValue, ChangeKind.Deleted, Workspace.Key, "gone"),
        ], changes.ToArray());

        var session = _w.Repository.GetSession(id)!;
        Assert.Equal(SessionStatus.Ready, session.Status);
        Assert.NotNull(session.StoppedUtc);
        // Six file rows and three registry rows; the baseline rows are gone once the session is
        // Ready.
        Assert.Equal((6, 3), (session.FileChangeCount, session.RegistryChangeCount));
        Assert.Empty(_w.Repository.ReadBaselineFiles(id));
        Assert.Empty(_w.Repository.ReadBaselineRegistry(id));
    }

    [Fact]
    public async Task ChangesAreFilteredSearchedPagedAndDeletedWithTheSession()
    {
        var id = await _w.RecordInstallAsync();
        var repo = _w.Repository;
        int Count(ChangeGroup group, ChangeKind? kind = null, string? search = null) =>
            repo.CountChanges(id, new ChangeFilter(group, kind, search));

        // Nine is six file changes plus three registry changes; of the created ones, four are
        // files and one is the New key.
        Assert.Equal((9, 6, 3), (Count(ChangeGroup.All), Count(ChangeGroup.Files), Count(ChangeGroup.Registry)));
        Assert.Equal((4, 1), (Count(ChangeGroup.Files, ChangeKind.Created), Count(ChangeGroup.Registry, ChangeKind.Created)));
        // LIKE wildcards in the search are literal; the search ignores case and also matches value names.
        Assert.Equal((1, 1, 1, 1), (Count(ChangeGroup.All, null, "a_b"), Count(ChangeGroup.All, null, "%.txt"),
            Count(ChangeGroup.Files, null, "MOD.TXT"), Count(ChangeGroup.Registry, null, "gon")));

        var all = new ChangeFilter(ChangeGroup.All, null, null);
        // Three pages of four at offsets 0, 4 and 8 give 4, 4 and 1 rows, in path then value-name
        // order with none repeated or lost.
        var pages = Enumerable.Range(0, 3).SelectMany(p => repo.GetChanges(id, all, p * 4, 4)).ToList();
        Assert.Equal(
            pages.OrderBy(c => c.Path, StringComparer.Ordinal).ThenBy(c => c.ValueName, StringComparer.Ordinal).Select(c => (c.Path, c.ValueName)),
            pages.Select(c => (c.Path, c.ValueName)));
        Assert.Equal(9, pages.DistinctBy(c => (c.Path, c.ValueName)).Count());

        // Deleting the session also removes its changes.
        repo.DeleteSession(id);
        Assert.Empty(repo.ListSessions());
        Assert.Equal(0, Count(ChangeGroup.All));
    }

    [Fact]
    public async Task ResidueCheckTellsWhatIsStillThere()
    {
        var id = await _w.RecordInstallAsync();
        // After the install, a created file is removed, a modified file is changed again, and the
        // key is denied.
        File.Delete(_w.PathOf("a_b.txt"));
        _w.Write("mod.txt", "changed again");
        _w.Registry.Denied.Add(Workspace.Key);

        var verifier = new ResidueVerifier(_w.Files, _w.Registry);
        var status = verifier.Verify(_w.Repository.EnumerateChanges(id), CancellationToken.None)
            .ToDictionary(r => (r.Change.Path, r.Change.ValueName), r => r.Status);

        // axb.txt is still there and del.txt is still gone, so both remain residue.
        Assert.Equal(ResidueStatus.Residue, status[(_w.PathOf("axb.txt"), null)]);
        Assert.Equal(ResidueStatus.Residue, status[(_w.PathOf("del.txt"), null)]);
        // The removed a_b.txt is Clean; mod.txt, changed again, is ChangedSince.
        Assert.Equal(ResidueStatus.Clean, status[(_w.PathOf("a_b.txt"), null)]);
        Assert.Equal(ResidueStatus.ChangedSince, status[(_w.PathOf("mod.txt"), null)]);
        // The value under the denied key throws an access error and becomes NotCheckable.
        Assert.Equal(ResidueStatus.NotCheckable, status[(Workspace.Key, "v")]);
        // Denied matches the exact key path only, so the New subkey is still read and is still
        // present.
        Assert.Equal(ResidueStatus.Residue, status[(Workspace.Key + @"\New", null)]);
    }

    [Fact]
    public async Task ASecondStartIsRefusedWhileOneIsActive()
    {
        await _w.StartAsync();

        // The first session is still recording, so a second start throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _w.StartAsync());
    }

    [Fact]
    public async Task ACancelledStartLeavesNoSession()
    {
        _w.Write("a.txt", "a");
        using var cts = new CancellationTokenSource();
        // Cancelled once the file baseline is saved, so the session already exists.
        var progress = new CallbackProgress(_ => cts.Cancel());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _w.Recording.StartAsync("x", [_w.Root], progress, cts.Token));

        // The cancelled start leaves no session behind, and the next start succeeds.
        Assert.Empty(_w.Repository.ListSessions());
        await _w.StartAsync();
    }

    [Fact]
    public async Task AFailedStopReturnsToRecording()
    {
        _w.Write("a.txt", "a");
        var id = await _w.StartAsync();

        // An already-cancelled token fails the stop at once.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _w.Recording.StopAsync(id, null, new CancellationToken(true)));

        // The session returns to Recording and keeps its one baseline file.
        Assert.Equal(SessionStatus.Recording, _w.Repository.GetSession(id)!.Status);
        Assert.Equal(_w.PathOf("a.txt"), Assert.Single(_w.Repository.ReadBaselineFiles(id)).Path);
    }
}
