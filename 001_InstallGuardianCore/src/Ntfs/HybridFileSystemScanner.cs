using System.Threading;

namespace InstallGuardian.Core.Ntfs;

// Decide caminho de forma estatica por chamada, sem heuristica em runtime: se a raiz e uma unidade de
// disco inteira (drive root, <X>:\), o processo esta elevado e a unidade e NTFS, o volume bruto vence;
// qualquer outro caso, inclusive desativacao pela variavel de ambiente, usa o scanner .NET original.
// Um volume nunca e misturado entre os dois backends.
public sealed class HybridFileSystemScanner : IFileSystemScanner
{
    /// <summary>
    /// Only the exact value "1" disables the raw scan; any other value keeps it enabled.
    /// </summary>
    public const string DisableMftEnvironmentVariable = "INSTALLGUARDIAN_NO_MFT";

    private readonly IFileSystemScanner _fallback;
    private readonly NtfsMftScanner _mft;
    private readonly Func<bool> _isElevated;
    private readonly Func<string, bool> _isNtfs;

    public HybridFileSystemScanner(
        IFileSystemScanner fallback,
        NtfsMftScanner? mft = null,
        Func<bool>? isElevated = null,
        Func<string, bool>? isNtfs = null)
    {
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        _mft = mft ?? new NtfsMftScanner();
        _isElevated = isElevated ?? NtfsVolume.IsElevated;
        _isNtfs = isNtfs ?? IsNtfsDrive;
    }

    public IEnumerable<FileEntry> Scan(IReadOnlyList<string> roots, ScanOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(options);

        var disabled = string.Equals(
            Environment.GetEnvironmentVariable(DisableMftEnvironmentVariable), "1", StringComparison.Ordinal);
        // Elevation is checked once per Scan call and not at all when the raw scan is disabled.
        var elevated = !disabled && _isElevated();

        foreach (var root in roots)
        {
            // Volume bruto so pode substituir uma raiz que represente o volume inteiro; pegar uma subpasta
            // (C:\Program Files) de dentro do C: forcaria ler o volume todo para usar so uma parte dele.
            var useMft = elevated && NtfsMftScanner.IsVolumeRoot(root) && _isNtfs(root);
            // The choice is made per root, so one call can mix backends across drives but never
            // within one.
            var source = useMft
                ? _mft.ScanVolume(root, options, cancellationToken)
                : _fallback.Scan(new[] { root }, options, cancellationToken);
            foreach (var entry in source)
            {
                yield return entry;
            }
        }
    }

    // A leitura de uma entrada unica sempre usa o scanner original.
    public FileEntry? Read(string path) => _fallback.Read(path);

    private static bool IsNtfsDrive(string root)
    {
        try
        {
            // An unreadable or invalid drive counts as not NTFS and falls back to the .NET
            // scanner.
            return string.Equals(new DriveInfo(root).DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
