/*
 * Reads the 64-bit registry view into flat entries. Scan parses each root, skips roots that fail
 * to parse or are excluded, and walks each tree depth-first, yielding for each key a marker entry
 * (ValueName null, kind 0, no data) followed by its values encoded with RegistryValueCodec. Read
 * fetches one key or value in the same shape, so entries from Scan and Read compare directly. Scan
 * silently skips keys and values it cannot open or read, whereas Read turns access errors into
 * UnauthorizedAccessException carrying the path.
 */
using System.Security;
using Microsoft.Win32;

namespace InstallGuardian.Core;

public sealed class RegistryScanner : IRegistryScanner
{
    public IEnumerable<RegistryEntry> Scan(IReadOnlyList<string> rootKeys, ScanOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rootKeys);
        ArgumentNullException.ThrowIfNull(options);

        // With ignoreCase false, an exclusion only matches when its letters' case equals the paths
        // built from root strings and enumerated subkey names.
        var excluded = new PathPrefixMatcher(options.ExcludedRegistryPrefixes, ignoreCase: false);
        foreach (var root in rootKeys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An unparsable root is skipped without error, and an excluded root skips its whole
            // tree.
            if (!RegistryPath.TryParse(root, out var hive, out var subKey, out var path) || excluded.IsMatch(path))
            {
                continue;
            }
            foreach (var entry in ScanTree(hive, subKey, path, excluded, cancellationToken))
            {
                yield return entry;
            }
        }
    }

    // Le um unico valor e a chave que o contem, sem percorrer a subarvore.
    public RegistryEntry? Read(string keyPath, string? valueName)
    {
        ArgumentNullException.ThrowIfNull(keyPath);
        if (!RegistryPath.TryParse(keyPath, out var hive, out var subKey, out var path))
        {
            return null;
        }

        using var hiveKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        RegistryKey? key;
        try
        {
            // An empty subKey means the hive itself; key then aliases hiveKey, which the using
            // statement owns, hence the reference check in finally.
            key = subKey.Length == 0 ? hiveKey : hiveKey.OpenSubKey(subKey);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            throw new UnauthorizedAccessException("Access denied: " + path, ex);
        }
        if (key is null)
        {
            return null;
        }

        try
        {
            if (valueName is null)
            {
                // A null valueName asks for the key itself and returns the same marker shape
                // ScanTree emits.
                return new RegistryEntry(path, null, 0, null);
            }

            // The private sentinel tells "value not found" apart from a value that exists but
            // returns null.
            var missing = new object();
            object? raw;
            try
            {
                // DoNotExpandEnvironmentNames keeps REG_EXPAND_SZ text raw, so stored bytes do not
                // depend on the current environment.
                raw = key.GetValue(valueName, missing, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
            {
                throw new UnauthorizedAccessException("Access denied: " + path + @"\" + valueName, ex);
            }
            if (ReferenceEquals(raw, missing))
            {
                return null;
            }

            var kind = key.GetValueKind(valueName);
            // Null data is replaced by an empty array before encoding.
            return new RegistryEntry(path, valueName, (int)kind, RegistryValueCodec.Encode(raw ?? Array.Empty<byte>(), kind));
        }
        finally
        {
            if (!ReferenceEquals(key, hiveKey))
            {
                key.Dispose();
            }
        }
    }

    // DFS iterativo para nao estourar a pilha em arvores muito profundas. A pilha carrega o caminho relativo
    // a hive para poder reabrir a chave a cada nivel, pois RegistryKey.Name ja vem prefixado com o nome da
    // hive ("HKEY_LOCAL_MACHINE\SOFTWARE\...").
    private static IEnumerable<RegistryEntry> ScanTree(
        RegistryHive hive, string rootSubKey, string rootPath, PathPrefixMatcher excluded, CancellationToken ct)
    {
        // If the hive cannot be opened, the root yields nothing.
        using var hiveKey = TryOpenHive(hive);
        if (hiveKey is null)
        {
            yield break;
        }

        var pending = new Stack<PendingKey>();
        pending.Push(new PendingKey(rootPath, rootSubKey));

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var item = pending.Pop();
            // Every key is reopened from the hive by its relative path; a key that vanished or is
            // denied is skipped together with its whole subtree.
            var key = TryOpenRelative(hiveKey, item.SubKey);
            if (key is null)
            {
                continue;
            }

            try
            {
                // The key's marker comes before its values; since the method is lazy, the key
                // stays open while the consumer handles them, and finally disposes it when the
                // loop moves on or the enumerator is disposed.
                yield return new RegistryEntry(item.Path, null, 0, null);
                foreach (var value in ReadValues(key, item.Path))
                {
                    yield return value;
                }

                foreach (var name in TryGetSubKeyNames(key))
                {
                    var childPath = item.Path + @"\" + name;
                    // Checking before the push prunes an excluded child and everything below it.
                    if (excluded.IsMatch(childPath))
                    {
                        continue;
                    }

                    // Link simbolico e registrado como chave, sem ser seguido.
                    if (NativeRegistry.IsSymbolicLink(key, name))
                    {
                        // The link is not pushed, so nothing under its target is scanned through
                        // it.
                        yield return new RegistryEntry(childPath, null, 0, null);
                        continue;
                    }
                    // A child of the hive root uses the bare name, avoiding a leading backslash in
                    // the relative path.
                    var childSubKey = item.SubKey.Length == 0 ? name : item.SubKey + @"\" + name;
                    // Children pop in reverse order of GetSubKeyNames, so the last-listed child is
                    // visited first.
                    pending.Push(new PendingKey(childPath, childSubKey));
                }
            }
            finally
            {
                if (!ReferenceEquals(key, hiveKey))
                {
                    key.Dispose();
                }
            }
        }
    }

    private static IEnumerable<RegistryEntry> ReadValues(RegistryKey key, string keyPath)
    {
        foreach (var name in TryGetValueNames(key))
        {
            // A value that vanished or cannot be read is dropped, and the other values of the key
            // are still returned.
            var entry = TryReadValue(key, keyPath, name);
            if (entry is not null)
            {
                yield return entry;
            }
        }
    }

    private static RegistryEntry? TryReadValue(RegistryKey key, string keyPath, string name)
    {
        try
        {
            var missing = new object();
            var value = key.GetValue(name, missing, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (ReferenceEquals(value, missing))
            {
                // O nome ja veio da enumeracao, mas GetValue pode ainda assim nao localizar o valor (corrida
                // contra um valor removido).
                return null;
            }
            // GetValueKind is a second registry call; an access error or ArgumentException from
            // either call drops only this value.
            var kind = key.GetValueKind(name);
            return new RegistryEntry(keyPath, name, (int)kind, RegistryValueCodec.Encode(value ?? Array.Empty<byte>(), kind));
        }
        catch (Exception ex) when (ScanErrors.IsAccessError(ex) || ex is ArgumentException)
        {
            return null;
        }
    }

    private static RegistryKey? TryOpenHive(RegistryHive hive)
    {
        try
        {
            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        }
        catch (Exception ex) when (ScanErrors.IsAccessError(ex))
        {
            return null;
        }
    }

    private static RegistryKey? TryOpenRelative(RegistryKey hiveKey, string subKey)
    {
        if (subKey.Length == 0)
        {
            // The hive key itself is returned; callers must not dispose it, which is what the
            // ReferenceEquals checks enforce.
            return hiveKey;
        }
        try
        {
            return hiveKey.OpenSubKey(subKey);
        }
        catch (Exception ex) when (ScanErrors.IsAccessError(ex))
        {
            return null;
        }
    }

    // GetValueNames exige KEY_QUERY_VALUE e GetSubKeyNames exige KEY_ENUMERATE_SUB_KEYS; chave pode ter um sem
    // o outro (ou nenhum), entao a falha de um nao derruba o outro.
    private static string[] TryGetValueNames(RegistryKey key)
    {
        try { return key.GetValueNames(); }
        catch (Exception ex) when (ScanErrors.IsAccessError(ex)) { return Array.Empty<string>(); }
    }

    private static string[] TryGetSubKeyNames(RegistryKey key)
    {
        try { return key.GetSubKeyNames(); }
        catch (Exception ex) when (ScanErrors.IsAccessError(ex)) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Path carries the hive name and is what entries and exclusions use; SubKey is hive-relative
    /// and only used to reopen the key.
    /// </summary>
    private readonly record struct PendingKey(string Path, string SubKey);
}
