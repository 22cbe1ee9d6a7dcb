namespace InstallGuardian.Core.Ntfs
{
    // Location and size of the MFT.
    internal sealed record NtfsMftLayout(IReadOnlyList<NtfsRun> Runs, long Length);
}
