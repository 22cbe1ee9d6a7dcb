using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace InstallGuardian.Core;

// RegistryKey follows registry links silently, so a link is detected through the native API.
internal static class NativeRegistry
{
    private const int RegOptionOpenLink = 0x8;
    private const int KeyQueryValue = 0x1;
    private const int KeyWow64Key64 = 0x100;
    private const int RegLink = 6;

    public static bool IsSymbolicLink(RegistryKey key, string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            // Opening with REG_OPTION_OPEN_LINK gives the link key itself, whose target is stored
            // in a REG_LINK value named SymbolicLinkValue.
            if (RegOpenKeyEx(key.Handle, name, RegOptionOpenLink, KeyQueryValue | KeyWow64Key64, out var link) != 0)
            {
                link.Dispose();
                return false;
            }
            using (link)
            {
                var size = 0;
                return RegQueryValueEx(link, "SymbolicLinkValue", IntPtr.Zero, out var type, IntPtr.Zero, ref size) == 0
                    && type == RegLink;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
    private static extern int RegOpenKeyEx(
        SafeRegistryHandle key, string subKey, int options, int samDesired, out SafeRegistryHandle result);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
    private static extern int RegQueryValueEx(
        SafeRegistryHandle key, string valueName, IntPtr reserved, out int type, IntPtr data, ref int dataSize);
}
