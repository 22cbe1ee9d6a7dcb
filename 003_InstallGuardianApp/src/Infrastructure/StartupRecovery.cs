using InstallGuardian.Core;

namespace InstallGuardian.App.Infrastructure;

/// <summary>Resultado del arranque: actividad persistida y los Id de las sesiones interrumpidas o fallidas.</summary>
public sealed record StartupState(
    IReadOnlyList<SnapshotSession> Sessions,
    HashSet<long> Interrupted);

/// <summary>
/// Recuperación al arranque: reclasifica a "Interrupted" las sesiones que quedaron en "Running"
/// por haberse cerrado el proceso a mitad de un análisis, y devuelve la actividad persistida para
/// mostrarla en la ventana principal.
/// </summary>
public static class StartupRecovery
{
    public static StartupState Run(ISnapshotRepository repository)
    {
        foreach (var session in repository.ListSessions())
        {
            // Runs only at startup, so any session still Running was left by a process that ended
            // mid-analysis.
            if (session.Status == SessionStatus.Running)
                repository.SetStatus(session.Id, SessionStatus.Interrupted);
        }

        // Listed again rather than reusing the first pass, so reclassified sessions show their
        // Interrupted status.
        var sessions = repository.ListSessions();
        // Failed sessions join the interrupted set too, so the window treats both the same way.
        var interrupted = sessions
            .Where(s => s.Status is SessionStatus.Interrupted or SessionStatus.Failed)
            .Select(s => s.Id)
            .ToHashSet();

        return new StartupState(sessions, interrupted);
    }
}
