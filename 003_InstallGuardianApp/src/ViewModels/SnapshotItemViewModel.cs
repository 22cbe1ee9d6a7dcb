/*
 * Read-only display wrapper over one session. Dates and status text are formatted once at
 * construction, while id, name, status and counts are read through from the session.
 */
using InstallGuardian.App.Infrastructure;
using InstallGuardian.Core;

namespace InstallGuardian.App.ViewModels;

public sealed class SnapshotItemViewModel
{
    public SnapshotItemViewModel(SnapshotSession session)
    {
        Session = session;
        Started = Labels.FormatDate(session.StartedUtc);
        // A session that has not been stopped shows a dash.
        Stopped = session.StoppedUtc is null ? "—" : Labels.FormatDate(session.StoppedUtc.Value);
        StatusText = Labels.SessionStatusText(session.Status);
    }

    public SnapshotSession Session { get; }
    public long Id => Session.Id;
    public string Name => Session.Name;
    public string Started { get; }
    public string Stopped { get; }
    public SessionStatus Status => Session.Status;
    public string StatusText { get; }
    public int FileChanges => Session.FileChangeCount;
    public int RegistryChanges => Session.RegistryChangeCount;
    public bool IsRecording => Status == SessionStatus.Recording;
    public bool IsPreparing => Status == SessionStatus.Preparing;
    /// <summary>
    /// Recording is the one listed status left out, so an active recording cannot be deleted from
    /// the list.
    /// </summary>
    public bool CanDelete => Status is SessionStatus.Preparing or SessionStatus.Ready or SessionStatus.Failed;
}
