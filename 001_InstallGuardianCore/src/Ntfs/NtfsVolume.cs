using System.Security.Principal;

namespace InstallGuardian.Core.Ntfs
{
    // Access to a raw volume, which Windows grants only to an elevated process.
    internal static class NtfsVolume
    {
        public static bool IsElevated()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Opens "\\.\C:" for "C:\". Unbuffered, so each read reaches the device with the
        /// sector-aligned offset and length that NtfsDataStream gives it.
        /// </summary>
        public static Stream Open(string root) =>
            new FileStream(@"\\.\" + root[..2], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 0);
    }
}
