using System.IO.Compression;
using InstallGuardian.Core;
using InstallGuardian.Core.Ntfs;

namespace InstallGuardian.Tests;

// Data/ntfs.img.gz is a real 2 MiB NTFS volume (512-byte sectors, 4 KiB clusters), made on Debian with ntfs-3g:
//   truncate -s 2M ntfs.img && mkntfs -F -q -f -s 512 -c 4096 ntfs.img
//   mkdir mnt && ntfs-3g ntfs.img mnt && cd mnt
//   mkdir -p Program/config Skip Link
//   head -c 5000 /dev/zero | tr '\0' a > Program/app.exe
//   printf 'x=1\n' > Program/config/settings.ini
//   echo skip > Skip/skip.txt
//   echo hidden > Link/hidden.txt
//   touch -d '2024-03-05 12:34:56Z' Program/app.exe
//   setfattr -n system.ntfs_crtime -v 0x80c04858283dda01 Program/app.exe     # 2024-01-02 03:04:05Z
//   # a junction to C:\Target (IO_REPARSE_TAG_MOUNT_POINT) over the folder that holds hidden.txt
//   setfattr -n system.ntfs_reparse_data -v 0x030000a03800000000001a001c0012005c003f003f005c0043003a005c00540061007200670065007400000043003a005c005400610072006700650074000000 Link
//   cd .. && umount mnt && gzip -9n ntfs.img
public sealed class NtfsTests
{
    // Byte offset of Program\app.exe's MFT record in the image.
    private const int AppRecordOffset = 86016;

    private static byte[] LoadImage()
    {
        using var gzip = new GZipStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "ntfs.img.gz")), CompressionMode.Decompress);
        var image = new MemoryStream();
        gzip.CopyTo(image);
        return image.ToArray();
    }

    private static List<FileEntry> Scan(byte[] image, ScanOptions options) =>
        NtfsMftScanner.ScanVolume(new SectorStream(image), @"X:\", options, CancellationToken.None).ToList();

    [Fact]
    public void ScanVolumeListsTheTreeSkipsExcludedFoldersAndDoesNotEnterJunctions()
    {
        var entries = Scan(LoadImage(), new ScanOptions { ExcludedPathPrefixes = [@"X:\skip"] }).ToDictionary(e => e.Path);

        Assert.Equal(
            new[] { @"X:\Link", @"X:\Program", @"X:\Program\app.exe", @"X:\Program\config", @"X:\Program\config\settings.ini" },
            entries.Keys.Order(StringComparer.Ordinal));
        var app = entries[@"X:\Program\app.exe"];
        Assert.False(app.IsDirectory);
        Assert.Equal(5000, app.Size);
        Assert.Equal(new DateTime(2024, 3, 5, 12, 34, 56, DateTimeKind.Utc).Ticks, app.LastWriteUtcTicks);
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc).Ticks, app.CreationUtcTicks);
        Assert.Equal(4, entries[@"X:\Program\config\settings.ini"].Size);
        Assert.True(entries[@"X:\Link"].IsDirectory);
        Assert.NotEqual(0, entries[@"X:\Link"].Attributes & (int)FileAttributes.ReparsePoint);
    }

    [Fact]
    public void ACorruptRecordStopsTheScan()
    {
        var image = LoadImage();
        Assert.Equal("FILE"u8.ToArray(), image[AppRecordOffset..(AppRecordOffset + 4)]);
        // The last two bytes of the first 512-byte stride must repeat the update sequence number.
        image[AppRecordOffset + 510] ^= 0xFF;

        var error = Assert.Throws<NtfsScanException>(() => Scan(image, new ScanOptions()));
        Assert.StartsWith("MFT corrompida", error.Message);
    }

    // Like a raw Windows volume, refuses reads that do not start and end on a 512-byte sector.
    private sealed class SectorStream(byte[] image) : MemoryStream(image, writable: false)
    {
        // A derived MemoryStream reads spans through this overload too.
        public override int Read(byte[] buffer, int offset, int count)
        {
            Assert.True(Position % 512 == 0 && count % 512 == 0, $"unaligned read of {count} at {Position}");
            return base.Read(buffer, offset, count);
        }
    }
}
