using Microsoft.Win32;

namespace InstallGuardian.Core;

public static class RegistryPath
{
    private static readonly Dictionary<string, RegistryHive> Hives = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HKEY_CLASSES_ROOT"] = RegistryHive.ClassesRoot,
        ["HKEY_CURRENT_USER"] = RegistryHive.CurrentUser,
        ["HKEY_LOCAL_MACHINE"] = RegistryHive.LocalMachine,
        ["HKEY_USERS"] = RegistryHive.Users,
        ["HKEY_CURRENT_CONFIG"] = RegistryHive.CurrentConfig
    };

    /// <summary>
    /// Splits "HKEY_LOCAL_MACHINE\SOFTWARE\X" into the hive and "SOFTWARE\X"; path is the text with
    /// the hive name in its canonical casing, the form scans and exclusions use.
    /// </summary>
    public static bool TryParse(string text, out RegistryHive hive, out string subKey, out string path)
    {
        ArgumentNullException.ThrowIfNull(text);
        var separator = text.IndexOf('\\');
        var hiveName = separator < 0 ? text : text[..separator];
        subKey = separator < 0 ? string.Empty : text[(separator + 1)..];
        if (!Hives.TryGetValue(hiveName, out hive))
        {
            path = string.Empty;
            return false;
        }
        // Every full hive name is upper case.
        hiveName = hiveName.ToUpperInvariant();
        path = subKey.Length == 0 ? hiveName : hiveName + @"\" + subKey;
        return true;
    }
}
