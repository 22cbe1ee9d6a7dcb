/*
 * Stopping is allowed only while idle and when a stop target resolves.
 */
namespace InstallGuardian.App.ViewModels;

public sealed partial class MainViewModel
{
    public bool HasActiveRecording => _activeRecordingId is not null;

    private bool CanStopRecording(object? parameter) => !IsBusy && ResolveStopTarget(parameter) is not null;
}
