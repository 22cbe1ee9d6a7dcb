namespace InstallGuardian.Core;

// Compara a linha de base com a leitura atual. "Igual" segue exatamente o ResidueVerifier, para que a
// verificacao de residuos e o diff concordem.
public static class DiffEngine
{
    public static IEnumerable<Change> DiffFiles(IEnumerable<FileEntry> baseline, IEnumerable<FileEntry> current)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);
        // Paths compare case-insensitively, as on Windows.
        return Diff(baseline, current, e => e.Path, ResidueVerifier.IsSameFile, (kind, entry, old, now) => new Change
        {
            Item = entry.IsDirectory ? ItemKind.Folder : ItemKind.File,
            Kind = kind,
            Path = entry.Path,
            OldFile = old,
            NewFile = now
        });
    }

    public static IEnumerable<Change> DiffRegistry(IEnumerable<RegistryEntry> baseline, IEnumerable<RegistryEntry> current)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);
        // A NUL never occurs in a key path, so it keeps a key ("A") apart from its default value ("A\0").
        return Diff(baseline, current, e => e.ValueName is null ? e.KeyPath : e.KeyPath + "\0" + e.ValueName,
            ResidueVerifier.IsSameRegistry, (kind, entry, old, now) => new Change
            {
                Item = entry.ValueName is null ? ItemKind.RegistryKey : ItemKind.RegistryValue,
                Kind = kind,
                Path = entry.KeyPath,
                ValueName = entry.ValueName,
                OldRegistry = old,
                NewRegistry = now
            });
    }

    public static bool SameBytes(byte[]? a, byte[]? b) =>
        a is null || b is null ? a is null && b is null : a.AsSpan().SequenceEqual(b);

    // The baseline is held by key; the current side streams past it, and what is left was deleted.
    // create gets the kind, the entry that exists now (or the old one when deleted), old and new.
    private static IEnumerable<Change> Diff<T>(
        IEnumerable<T> baseline,
        IEnumerable<T> current,
        Func<T, string> key,
        Func<T, T?, bool> same,
        Func<ChangeKind, T, T?, T?, Change> create)
        where T : class
    {
        var pending = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in baseline)
        {
            pending[key(entry)] = entry;
        }
        foreach (var entry in current)
        {
            if (!pending.Remove(key(entry), out var old))
            {
                yield return create(ChangeKind.Created, entry, null, entry);
            }
            else if (!same(entry, old))
            {
                yield return create(ChangeKind.Modified, entry, old, entry);
            }
        }
        foreach (var old in pending.Values)
        {
            yield return create(ChangeKind.Deleted, old, old, null);
        }
    }
}
