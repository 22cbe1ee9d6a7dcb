using System.Security;

namespace InstallGuardian.Core;

public static class ScanErrors
{
    // The errors a scan skips and a residue check reports as not checkable.
    public static bool IsAccessError(Exception ex) =>
        ex is UnauthorizedAccessException or SecurityException or IOException;
}
