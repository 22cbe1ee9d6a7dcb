using InstallGuardian.Core;

namespace InstallGuardian.App.Infrastructure;

/// <summary>Resultado del arranque: actividad persistida y los Id de las sesiones interrumpidas o fallidas.</summary>
public sealed record StartupState(
    IReadOnlyList<SnapshotSession> Sessions,
    HashSet<long> Interrupted);

/// <summary>
/// Recuperación al arranque: devuelve a "Recording" las sesiones que quedaron en "Processing"
/// por haberse cerrado el proceso a mitad de la parada, para poder pararlas de nuevo, y devuelve
/// la actividad persistida para mostrarla en la ventana principal. Las que quedaron en "Preparing"
/// se cortaron a mitad de la línea base y también se marcan como interrumpidas.
/// </summary>
public static class StartupRecovery
{
    public static StartupState Run(ISnapshotRepository repository)
    {
        foreach (var session in repository.ListSessions())
        {
            // Runs only at startup, so any session still Processing was left by a process that
            // ended mid-stop; as after a failed stop, it goes back to Recording.
            if (session.Status == SessionStatus.Processing)
                repository.SetStatus(session.Id, SessionStatus.Recording);
        }

        // Listed again rather than reusing the first pass, so reclassified sessions show their
        // Recording status.
        var sessions = repository.ListSessions();
        // Preparing and Recording sessions were left unfinished by an earlier run (a Preparing one
        // mid-baseline); Failed sessions join them, so the window treats them the same way.
        var interrupted = sessions
            .Where(s => s.Status is SessionStatus.Preparing or SessionStatus.Recording or SessionStatus.Failed)
            .Select(s => s.Id)
            .ToHashSet();

        return new StartupState(sessions, interrupted);
    }
}
