/*
 * Builds the shared object graph for the app: a data folder under the common application-data
 * directory, the database path inside it, the file and registry scanners, scan options and the
 * residue verifier. The repository and the recording service are created lazily on first access.
 * The recording service's factory reads Repository, so touching Recording also opens the
 * repository.
 */
using System.IO;
using InstallGuardian.Core;
using InstallGuardian.Core.Ntfs;
using InstallGuardian.Storage;

namespace InstallGuardian.App.Infrastructure;

public sealed class AppServices
{
    public const string DatabaseFileName = "install-guardian.db";

    private readonly Lazy<ISnapshotRepository> _repository;
    private readonly Lazy<RecordingService> _recording;

    public AppServices()
    {
        DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "InstallGuardian");
        // Runs before anything uses the folder; CreateDirectory does nothing if the folder already
        // exists.
        Directory.CreateDirectory(DataDirectory);

        DatabasePath = Path.Combine(DataDirectory, DatabaseFileName);

        Files = new HybridFileSystemScanner(new FileSystemScanner(), new NtfsMftScanner());
        Registry = new RegistryScanner();
        Options = ScanDefaults.CreateOptions(DataDirectory);
        Verifier = new ResidueVerifier(Files, Registry);

        _repository = new Lazy<ISnapshotRepository>(() => new SqliteSnapshotRepository(DatabasePath));
        _recording = new Lazy<RecordingService>(() =>
            new RecordingService(Repository, Files, Registry, Options, ScanDefaults.RegistryRoots));
    }

    public string DataDirectory { get; }
    public string DatabasePath { get; }
    public ISnapshotRepository Repository => _repository.Value;
    public RecordingService Recording => _recording.Value;
    public IFileSystemScanner Files { get; }
    public IRegistryScanner Registry { get; }
    public ScanOptions Options { get; }
    public ResidueVerifier Verifier { get; }
}
