/*
 * Classifies each recorded change by reading the current file or registry entry at its path
 * through the scanners' Read methods. Clean means the state matches the before side, Residue means
 * it matches the after side, and ChangedSince means it matches neither. Verify pairs each change
 * with the status from Evaluate; the batch overload is lazy and checks cancellation before each
 * change.
 */
namespace InstallGuardian.Core;

// Reavalia cada alteracao de um snapshot no estado atual do sistema, apenas leituras em disco e registro.
// O resultado nao e persistido.
public sealed partial class ResidueVerifier
{
    private readonly IFileSystemScanner _files;
    private readonly IRegistryScanner _registry;

    public ResidueVerifier(IFileSystemScanner files, IRegistryScanner registry)
    {
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public ResidueResult Verify(Change change)
    {
        ArgumentNullException.ThrowIfNull(change);
        return new ResidueResult(change, Evaluate(change));
    }

    /// <summary>
    /// Nothing is read until the result is enumerated, and each change costs one Read call.
    /// </summary>
    public IEnumerable<ResidueResult> Verify(IEnumerable<Change> changes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(changes);
        foreach (var change in changes)
        {
            ct.ThrowIfCancellationRequested();
            yield return Verify(change);
        }
    }

    private ResidueStatus EvaluateFile(Change change)
    {
        var current = _files.Read(change.Path);
        switch (change.Kind)
        {
            case ChangeKind.Created:
                // Ainda existir significa que o que a gravacao viu ser criado continua la.
                return current is null ? ResidueStatus.Clean : ResidueStatus.Residue;
            // Example: a file recorded as going from 100 to 200 bytes that now has 200 bytes and
            // the recorded new write time is Residue; with 100 bytes and the old write time it is
            // Clean.
            case ChangeKind.Modified:
                if (current is null)
                {
                    return ResidueStatus.ChangedSince;
                }
                if (IsSameFile(current, change.OldFile))
                {
                    return ResidueStatus.Clean;
                }
                return IsSameFile(current, change.NewFile) ? ResidueStatus.Residue : ResidueStatus.ChangedSince;
            // Any other kind is handled like a deletion: still absent is Residue, present and
            // equal to the old entry is Clean.
            default:
                if (current is null)
                {
                    return ResidueStatus.Residue;
                }
                return IsSameFile(current, change.OldFile) ? ResidueStatus.Clean : ResidueStatus.ChangedSince;
        }
    }

    private ResidueStatus EvaluateRegistry(Change change)
    {
        var current = _registry.Read(change.Path, change.ValueName);
        switch (change.Kind)
        {
            case ChangeKind.Created:
                return current is null ? ResidueStatus.Clean : ResidueStatus.Residue;
            case ChangeKind.Modified:
                if (current is null)
                {
                    return ResidueStatus.ChangedSince;
                }
                if (IsSameRegistry(current, change.OldRegistry))
                {
                    return ResidueStatus.Clean;
                }
                return IsSameRegistry(current, change.NewRegistry) ? ResidueStatus.Residue : ResidueStatus.ChangedSince;
            default:
                if (current is null)
                {
                    return ResidueStatus.Residue;
                }
                return IsSameRegistry(current, change.OldRegistry) ? ResidueStatus.Clean : ResidueStatus.ChangedSince;
        }
    }

    internal static bool IsSameFile(FileEntry current, FileEntry? expected)
    {
        // A null expected entry never matches, and a file replaced by a directory, or the reverse,
        // is never the same.
        if (expected is null || current.IsDirectory != expected.IsDirectory)
        {
            return false;
        }
        // Diretorio compara so o tipo; arquivo compara tamanho e data de escrita.
        return current.IsDirectory
            || (current.Size == expected.Size && current.LastWriteUtcTicks == expected.LastWriteUtcTicks);
    }

    internal static bool IsSameRegistry(RegistryEntry current, RegistryEntry? expected)
    {
        if (expected is null)
        {
            return false;
        }
        // A key marker only matches another key marker, and two keys match by existing alone.
        var currentIsKey = current.ValueName is null;
        if (currentIsKey != (expected.ValueName is null))
        {
            return false;
        }
        // Values match only when both the kind and the encoded bytes agree, so a DWord that became
        // a QWord with the same number is different.
        return currentIsKey
            || (current.ValueKind == expected.ValueKind && DiffEngine.SameBytes(current.Data, expected.Data));
    }
}
