using InstallGuardian.Core;
using InstallGuardian.Core.Ntfs;
using InstallGuardian.Storage;

namespace InstallGuardian.Tests;

// Stands in for the Windows registry: values live in a list, and a key listed in Denied reads as
// access denied.
public sealed class FakeRegistry : IRegistryScanner
{
    public List<RegistryEntry> Entries { get; } = [];
    public HashSet<string> Denied { get; } = [];

    public IEnumerable<RegistryEntry> Scan(IReadOnlyList<string> rootKeys, ScanOptions options, CancellationToken cancellationToken) =>
        Entries.ToList();

    public RegistryEntry? Read(string keyPath, string? valueName) =>
        Denied.Contains(keyPath)
            ? throw new UnauthorizedAccessException(keyPath)
            : Entries.FirstOrDefault(e => e.KeyPath == keyPath && e.ValueName == valueName);
}

public sealed class CallbackProgress(Action<RecordingProgress> report) : IProgress<RecordingProgress>
{
    public void Report(RecordingProgress value) => report(value);
}

// A temp "disk" with the program's data folder inside it, joined as AppServices joins the parts.
public sealed class Workspace : IDisposable
{
    public const string Key = @"HKEY_CURRENT_USER\Software\App";

    public Workspace()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Repository = new SqliteSnapshotRepository(Path.Combine(Root, "data", "install-guardian.db"));
        Files = new HybridFileSystemScanner(new FileSystemScanner(), new NtfsMftScanner());
        Recording = new RecordingService(Repository, Files, Registry,
            ScanDefaults.CreateOptions(Path.Combine(Root, "data")), ScanDefaults.RegistryRoots);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("ig-").FullName;
    public FakeRegistry Registry { get; } = new();
    public SqliteSnapshotRepository Repository { get; }
    public IFileSystemScanner Files { get; }
    public RecordingService Recording { get; }

    public string PathOf(string name) => Path.Combine(Root, name);

    public void Write(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))!);
        File.WriteAllText(PathOf(name), text);
    }

    public static RegistryEntry Value(string name, int dword) =>
        new(Key, name, 4, BitConverter.GetBytes(dword));

    public Task<long> StartAsync(CancellationToken ct = default) =>
        Recording.StartAsync("Teste", [Root], null, ct);

    /// <summary>
    /// Records the standard install: four files created (two with LIKE wildcards in their names, one
    /// in an existing folder), one modified, one deleted; a registry value changed, one removed and
    /// a key created.
    /// </summary>
    public async Task<long> RecordInstallAsync()
    {
        Write("keep.txt", "keep");
        Write("mod.txt", "a");
        Write("del.txt", "del");
        Directory.CreateDirectory(PathOf("sub"));
        Registry.Entries.AddRange([new(Key, null, 0, null), Value("v", 1), Value("gone", 7)]);
        var id = await StartAsync();

        Write("100%.txt", "p");
        Write("a_b.txt", "u");
        Write("axb.txt", "x");
        Write(Path.Combine("sub", "inner.txt"), "i");
        Write("mod.txt", "abc");
        File.Delete(PathOf("del.txt"));
        Registry.Entries.RemoveAll(e => e.ValueName is "v" or "gone");
        Registry.Entries.AddRange([Value("v", 2), new(Key + @"\New", null, 0, null)]);
        await Recording.StopAsync(id, null, CancellationToken.None);
        return id;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
