namespace InstallGuardian.Core;

public enum ItemKind { File, Folder, RegistryKey, RegistryValue }

public enum ChangeKind { Created, Modified, Deleted }

public enum ChangeGroup { All, Files, Registry }

public enum SessionStatus { Preparing, Recording, Processing, Ready, Failed }

public enum ResidueStatus { Residue, Clean, ChangedSince, NotCheckable }

public sealed class ScanOptions
{
    public IReadOnlyList<string> ExcludedPathPrefixes { get; init; } = [];
    public IReadOnlyList<string> ExcludedRegistryPrefixes { get; init; } = [];
}

public sealed record FileEntry(
    string Path, bool IsDirectory, long Size, long LastWriteUtcTicks, long CreationUtcTicks, int Attributes);

// ValueName is null for the key itself and "" for the key's default value.
public sealed record RegistryEntry(string KeyPath, string? ValueName, int ValueKind, byte[]? Data);

public sealed record RecordingProgress(string Stage, long ItemsProcessed);

public sealed record ChangeFilter(ChangeGroup Group, ChangeKind? Kind, string? Search);

public sealed record ResidueResult(Change Change, ResidueStatus Status);

public sealed class SnapshotSession
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public DateTime StartedUtc { get; init; }
    public DateTime? StoppedUtc { get; init; }
    public SessionStatus Status { get; init; }
    public IReadOnlyList<string> Drives { get; init; } = [];
    public int FileChangeCount { get; init; }
    public int RegistryChangeCount { get; init; }
}

// Path is the file path or the registry key path; the side that did not exist is null.
public sealed class Change
{
    public ItemKind Item { get; init; }
    public ChangeKind Kind { get; init; }
    public string Path { get; init; } = string.Empty;
    public string? ValueName { get; init; }
    public FileEntry? OldFile { get; init; }
    public FileEntry? NewFile { get; init; }
    public RegistryEntry? OldRegistry { get; init; }
    public RegistryEntry? NewRegistry { get; init; }
}
