namespace InstallGuardian.Core;

// Scanner .NET comum: funciona em qualquer volume e sem elevacao, mas abre cada pasta.
public sealed class FileSystemScanner : IFileSystemScanner
{
    // Hidden and system entries are listed too; inaccessible ones are skipped by the enumerator.
    private static readonly EnumerationOptions ListOptions = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false
    };

    public IEnumerable<FileEntry> Scan(IReadOnlyList<string> roots, ScanOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(options);

        var excluded = new PathPrefixMatcher(options.ExcludedPathPrefixes, ignoreCase: true);
        foreach (var root in roots)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                foreach (var info in List(pending.Pop()))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (excluded.IsMatch(info.FullName))
                    {
                        continue;
                    }
                    yield return ToEntry(info);
                    // A junction or link is listed but not followed, as the MFT index does.
                    if (info is DirectoryInfo && (info.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        pending.Push(info.FullName);
                    }
                }
            }
        }
    }

    public FileEntry? Read(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        FileAttributes attributes;
        try
        {
            // Unlike FileInfo.Exists, this throws on access errors instead of reporting the path
            // as gone.
            attributes = File.GetAttributes(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        return ToEntry((attributes & FileAttributes.Directory) != 0 ? new DirectoryInfo(path) : new FileInfo(path));
    }

    // A folder that vanished or cannot be opened is skipped as a whole.
    private static FileSystemInfo[] List(string directory)
    {
        try
        {
            return new DirectoryInfo(directory).GetFileSystemInfos("*", ListOptions);
        }
        catch (Exception ex) when (ScanErrors.IsAccessError(ex))
        {
            return [];
        }
    }

    private static FileEntry ToEntry(FileSystemInfo info) => new(
        info.FullName,
        info is DirectoryInfo,
        info is FileInfo file ? file.Length : 0,
        info.LastWriteTimeUtc.Ticks,
        info.CreationTimeUtc.Ticks,
        (int)info.Attributes);
}
