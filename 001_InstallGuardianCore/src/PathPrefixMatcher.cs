namespace InstallGuardian.Core;

// Matches whole path segments only, so "C:\Temp" excludes "C:\Temp\a" but not "C:\Temporary".
public sealed class PathPrefixMatcher
{
    private readonly string[] _prefixes;
    private readonly StringComparison _comparison;

    public PathPrefixMatcher(IEnumerable<string> prefixes, bool ignoreCase)
    {
        ArgumentNullException.ThrowIfNull(prefixes);
        _prefixes = prefixes.ToArray();
        _comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    }

    public bool IsMatch(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        foreach (var prefix in _prefixes)
        {
            if (path.StartsWith(prefix, _comparison)
                && (path.Length == prefix.Length || IsSeparator(prefix[^1]) || IsSeparator(path[prefix.Length])))
            {
                return true;
            }
        }
        return false;
    }

    // The platform's own separator is accepted too, so the file scanner also works on Linux paths.
    private static bool IsSeparator(char c) => c == '\\' || c == Path.DirectorySeparatorChar;
}
