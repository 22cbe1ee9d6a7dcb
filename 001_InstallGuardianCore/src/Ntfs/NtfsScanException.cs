namespace InstallGuardian.Core.Ntfs
{
    // The volume's metadata could not be read as NTFS; the message is shown to the user.
    public sealed class NtfsScanException : Exception
    {
        public NtfsScanException(string message)
            : base(message)
        {
        }

        public NtfsScanException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
