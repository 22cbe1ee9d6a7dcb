/*
 * Records a baseline of files and registry for a set of drives and later turns a rescan into the
 * session's list of changes. StartAsync checks under _gate that no start is running and no session
 * is Preparing, Recording or Processing, then RunStart creates the session, streams both scans
 * through Track into the repository and marks it Recording. StopAsync, in RunStop, moves a
 * Recording session to Processing, diffs the stored baseline against fresh scans with DiffEngine,
 * saves the changes and completes the session. A session must therefore finish StartAsync before
 * StopAsync can accept its id.
 */
using System.Threading;

namespace InstallGuardian.Core;

// Captura e compara snapshots. StartAsync/StopAsync correm em Task.Run e avisam progresso por IProgress<>.
//
// Garantias de intercambio:
// - Start e exclusivo via _gate: um segundo pedido lanca, nao mexe em nada.
// - Qualquer falha desfaz o trabalho parcial: sessao recem-criada e apagada; sessao ja em gravacao volta para
//   Recording, de modo que o usuario pode tentar de novo sem recriar o baseline.
// - CancellationToken e amostrado a cada entrada dentro de Track.
public sealed class RecordingService
{
    /// <summary>
    /// Track reports once per this many items plus a final total; for example, 4500 items give
    /// reports at 2000, 4000 and 4500.
    /// </summary>
    private const int ProgressInterval = 2000;

    private readonly ISnapshotRepository _repository;
    private readonly IFileSystemScanner _files;
    private readonly IRegistryScanner _registry;
    private readonly ScanOptions _options;
    private readonly IReadOnlyList<string> _registryRoots;
    /// <summary>
    /// _gate guards _startInProgress and the status check in RunStop; the flag covers the window
    /// before the new session exists in the repository, when HasActiveSession cannot see it yet.
    /// </summary>
    private readonly object _gate = new();
    private bool _startInProgress;

    public RecordingService(
        ISnapshotRepository repository,
        IFileSystemScanner files,
        IRegistryScanner registry,
        ScanOptions options,
        IReadOnlyList<string> registryRoots)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _registryRoots = registryRoots ?? throw new ArgumentNullException(nameof(registryRoots));
    }

    /// <summary>
    /// The conflict check runs on the caller's thread, so a second start throws here instead of
    /// through the returned task, which yields the new session id.
    /// </summary>
    public Task<long> StartAsync(
        string name,
        IReadOnlyList<string> drives,
        IProgress<RecordingProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(drives);

        lock (_gate)
        {
            if (_startInProgress || HasActiveSession())
            {
                throw new InvalidOperationException("Another recording is already preparing, recording or processing.");
            }
            // Set before Task.Run and cleared only in RunStart's finally, so every outcome of the
            // background work releases the flag.
            _startInProgress = true;
        }

        return Task.Run(() => RunStart(name, drives, progress, ct));
    }

    /// <summary>
    /// No validation happens at the call; a missing session or wrong status surfaces as a faulted
    /// task.
    /// </summary>
    public Task StopAsync(long sessionId, IProgress<RecordingProgress>? progress, CancellationToken ct) =>
        Task.Run(() => RunStop(sessionId, progress, ct));

    private long RunStart(
        string name,
        IReadOnlyList<string> drives,
        IProgress<RecordingProgress>? progress,
        CancellationToken ct)
    {
        var sessionId = 0L;
        // Guards the cleanup, since sessionId stays 0 if CreateSession itself fails and nothing
        // must be deleted then.
        var sessionCreated = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            sessionId = _repository.CreateSession(name, drives);
            sessionCreated = true;

            // Track wraps the lazy scan, so the repository's consumption drives the scan and
            // cancellation is checked per item; files are saved before the registry.
            _repository.SaveBaselineFiles(sessionId, Track(_files.Scan(drives, _options, ct), "Lendo arquivos", progress, ct));
            _repository.SaveBaselineRegistry(sessionId, Track(_registry.Scan(_registryRoots, _options, ct), "Lendo registro", progress, ct));
            // A cancellation requested after the last item still aborts here, and the catch
            // deletes the session before it could ever reach Recording.
            ct.ThrowIfCancellationRequested();
            _repository.SetStatus(sessionId, SessionStatus.Recording);
            return sessionId;
        }
        catch (Exception)
        {
            if (sessionCreated)
            {
                // Delete errors are swallowed so the rethrow keeps the original exception.
                try { _repository.DeleteSession(sessionId); } catch (Exception) { }
            }
            throw;
        }
        finally
        {
            lock (_gate) _startInProgress = false;
        }
    }

    private void RunStop(long sessionId, IProgress<RecordingProgress>? progress, CancellationToken ct)
    {
        SnapshotSession session;
        lock (_gate)
        {
            // The lookup, status check and switch to Processing happen under one lock, so two
            // concurrent stops for the same id cannot both pass.
            session = _repository.GetSession(sessionId)
                ?? throw new InvalidOperationException($"Session {sessionId} does not exist.");
            if (session.Status != SessionStatus.Recording)
            {
                throw new InvalidOperationException($"Session {sessionId} is {session.Status}, expected Recording.");
            }
            _repository.SetStatus(sessionId, SessionStatus.Processing);
        }

        try
        {
            var changes = new List<Change>();
            changes.AddRange(DiffEngine.DiffFiles(
                Track(_repository.ReadBaselineFiles(sessionId), "Comparando arquivos", progress, ct),
                Track(_files.Scan(session.Drives, _options, ct), "Lendo arquivos", progress, ct)));
            ct.ThrowIfCancellationRequested();
            changes.AddRange(DiffEngine.DiffRegistry(
                Track(_repository.ReadBaselineRegistry(sessionId), "Comparando registro", progress, ct),
                Track(_registry.Scan(_registryRoots, _options, ct), "Lendo registro", progress, ct)));
            ct.ThrowIfCancellationRequested();

            // The changes are fully collected in a list first, so both diffs finish before
            // anything is saved.
            _repository.SaveChanges(sessionId, Track(changes, "Salvando", progress, ct));
            _repository.CompleteSession(sessionId);
        }
        catch (Exception)
        {
            // Any failure, including cancellation or a failing CompleteSession, returns the
            // session to Recording so StopAsync can be retried on the same baseline.
            RevertToRecording(sessionId);
            throw;
        }
    }

    private void RevertToRecording(long sessionId)
    {
        try
        {
            _repository.SetStatus(sessionId, SessionStatus.Recording);
        }
        catch (Exception)
        {
            // Melhor esforco.
        }
    }

    /// <summary>
    /// Preparing also counts as active, so a session left in Preparing by an undeleted failed start
    /// still blocks new starts.
    /// </summary>
    private bool HasActiveSession() =>
        _repository.ListSessions().Any(s => s.Status is SessionStatus.Preparing or SessionStatus.Recording or SessionStatus.Processing);

    /// <summary>
    /// Lazy pass-through that checks cancellation before yielding each item; the final report, with
    /// a total of 0 for an empty source, is sent only when enumeration runs to the end.
    /// </summary>
    private static IEnumerable<T> Track<T>(
        IEnumerable<T> source,
        string stage,
        IProgress<RecordingProgress>? progress,
        CancellationToken ct)
    {
        var count = 0L;
        foreach (var item in source)
        {
            ct.ThrowIfCancellationRequested();
            count++;
            if (count % ProgressInterval == 0)
            {
                progress?.Report(new RecordingProgress(stage, count));
            }
            yield return item;
        }
        progress?.Report(new RecordingProgress(stage, count));
    }
}
