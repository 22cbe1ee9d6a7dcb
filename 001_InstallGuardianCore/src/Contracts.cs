namespace InstallGuardian.Core;

public interface IFileSystemScanner
{
    IEnumerable<FileEntry> Scan(IReadOnlyList<string> roots, ScanOptions options, CancellationToken cancellationToken);

    // Null when the path is gone; access errors are thrown so a caller can tell them apart.
    FileEntry? Read(string path);
}

public interface IRegistryScanner
{
    IEnumerable<RegistryEntry> Scan(IReadOnlyList<string> rootKeys, ScanOptions options, CancellationToken cancellationToken);

    RegistryEntry? Read(string keyPath, string? valueName);
}

public interface ISnapshotRepository
{
    long CreateSession(string name, IReadOnlyList<string> drives);
    void SetStatus(long sessionId, SessionStatus status);
    void CompleteSession(long sessionId);
    IReadOnlyList<SnapshotSession> ListSessions();
    SnapshotSession? GetSession(long sessionId);
    void DeleteSession(long sessionId);
    void SaveBaselineFiles(long sessionId, IEnumerable<FileEntry> files);
    void SaveBaselineRegistry(long sessionId, IEnumerable<RegistryEntry> entries);
    IEnumerable<FileEntry> ReadBaselineFiles(long sessionId);
    IEnumerable<RegistryEntry> ReadBaselineRegistry(long sessionId);
    void SaveChanges(long sessionId, IEnumerable<Change> changes);
    IReadOnlyList<Change> GetChanges(long sessionId, ChangeFilter filter, int offset, int limit);
    int CountChanges(long sessionId, ChangeFilter filter);
    IEnumerable<Change> EnumerateChanges(long sessionId);
}
