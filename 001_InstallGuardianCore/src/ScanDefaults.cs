namespace InstallGuardian.Core;

// Padroes de leitura compartilhados por qualquer cliente do sistema.
// Mantem a decisao de "quais unidades ler", "quais pastas ignorar" e "quais chaves de registro ignorar" em
// um unico lugar, em vez de cada app replicar sua propria constante e divergir com o tempo.
public static class ScanDefaults
{
    // 4 raizes fixas: configuracoes do sistema (HKLM\SOFTWARE, HKLM\SYSTEM), do usuario atual (HKCU)
    // e do perfil padrao (HKU\.DEFAULT).
    public static IReadOnlyList<string> RegistryRoots { get; } =
    [
        @"HKEY_LOCAL_MACHINE\SOFTWARE",
        @"HKEY_LOCAL_MACHINE\SYSTEM",
        @"HKEY_CURRENT_USER",
        @"HKEY_USERS\.DEFAULT"
    ];

    /// <summary>
    /// These names are joined onto every fixed drive, so each one is excluded only at a drive root.
    /// </summary>
    private static readonly string[] DriveNoiseNames =
    {
        "pagefile.sys",
        "hiberfil.sys",
        "swapfile.sys",
        "System Volume Information",
        "$Recycle.Bin"
    };

    private static readonly string[] RegistryNoisePrefixes =
    {
        // Prefixos com nome completo de caminho, nao sufixo parcial, para nao coincidir por acidente com
        // outra chave que termine da mesma forma. "Shell Folders"/"User Shell Folders" e "Installer"
        // ficam fora da exclusao de proposito.
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist",
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2",
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\BagMRU",
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Bags",
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs",
        @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\bam"
    };

    public static ScanOptions CreateOptions(string? dataDirectory)
    {
        var paths = new List<string>();
        foreach (var drive in GetFixedDrives())
        {
            foreach (var noiseName in DriveNoiseNames)
            {
                paths.Add(Path.Combine(drive, noiseName));
            }
        }

        // The app's own data directory is excluded so that its writes during recording do not show
        // up as changes.
        if (!string.IsNullOrWhiteSpace(dataDirectory))
        {
            paths.Add(Path.GetFullPath(dataDirectory));
        }

        return new ScanOptions
        {
            ExcludedPathPrefixes = paths,
            ExcludedRegistryPrefixes = RegistryNoisePrefixes
        };
    }

    /// <summary>
    /// Only drives that are fixed and ready are included; removable drives, network drives and
    /// empty readers are left out.
    /// </summary>
    public static IReadOnlyList<string> GetFixedDrives() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToList();
}
