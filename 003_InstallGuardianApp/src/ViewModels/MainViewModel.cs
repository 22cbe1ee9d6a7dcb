/*
 * Drives the main window: choosing fixed drives, starting a recording, stopping it, deleting
 * sessions and refreshing, each run as an async command over a background task. A single current
 * operation is tracked in _operation together with its own CancellationTokenSource. BeginOperation
 * and EndOperation bracket each run, and NotifyStateChanged re-raises every derived flag and
 * command state. ApplySessions rebuilds the lists from the repository, derives the active
 * recording and fills the interrupted panel from the ids handed over at startup.
 */
using System.Collections.ObjectModel;
using System.Windows;
using InstallGuardian.App.Infrastructure;
using InstallGuardian.Core;

namespace InstallGuardian.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly AppServices _services;
    private OperationKind _operation;
    private CancellationTokenSource? _operationCts;
    private long? _activeRecordingId;
    /// <summary>
    /// Holds the ids reported as interrupted at startup and is never reloaded, so a session leaves
    /// the warning panel once its status moves past Preparing or Recording.
    /// </summary>
    private HashSet<long> _interruptedIds = new();

    private string _recordingName = string.Empty;
    private string _activeRecordingText = string.Empty;
    private string _statusMessage = string.Empty;
    private string _busyTitle = string.Empty;
    private string _busyStage = string.Empty;
    private string _busyItems = string.Empty;

    public ObservableCollection<DriveOption> Drives { get; } = new();
    public ObservableCollection<SnapshotItemViewModel> Snapshots { get; } = new();
    public ObservableCollection<SnapshotItemViewModel> InterruptedSessions { get; } = new();

    /// <summary>
    /// Raised with the chosen session by OpenDetailsCommand; the subscriber decides how the details
    /// are shown.
    /// </summary>
    public event Action<SnapshotSession>? DetailsRequested;

    public MainViewModel(AppServices services, StartupState startup)
    {
        _services = services;

        // Every fixed drive starts selected. Each drive's IsSelected changes go to
        // OnDrivesChanged, so NoDriveSelected and the start command update immediately.
        foreach (var path in ScanDefaults.GetFixedDrives())
        {
            var drive = new DriveOption(path, isSelected: true);
            drive.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DriveOption.IsSelected))
                {
                    OnDrivesChanged();
                }
            };
            Drives.Add(drive);
        }

        StartRecordingCommand = new AsyncRelayCommand(_ => StartRecordingAsync(), _ => CanStartRecording());
        StopRecordingCommand = new AsyncRelayCommand(StopRecordingAsync, CanStopRecording);
        // Runs only while idle and only for items whose session can be deleted, so a session in
        // Recording state cannot be deleted.
        DeleteSessionCommand = new AsyncRelayCommand(DeleteSessionAsync, p => !IsBusy && p is SnapshotItemViewModel item && item.CanDelete);
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !IsBusy);
        CancelOperationCommand = new RelayCommand(_ => CancelOperation(), _ => IsCancelable);
        OpenDetailsCommand = new RelayCommand(p =>
        {
            if (p is SnapshotItemViewModel item)
            {
                DetailsRequested?.Invoke(item.Session);
            }
        }, p => p is SnapshotItemViewModel);

        // Set before ApplySessions, which reads it to fill InterruptedSessions.
        _interruptedIds = startup.Interrupted;
        ApplySessions(startup.Sessions);

        if (startup.Interrupted.Count > 0)
        {
            StatusMessage = "Há gravações interrompidas. Veja o aviso acima para concluí-las ou excluí-las.";
        }
    }

    public AsyncRelayCommand StartRecordingCommand { get; }
    public AsyncRelayCommand StopRecordingCommand { get; }
    public AsyncRelayCommand DeleteSessionCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand CancelOperationCommand { get; }
    public RelayCommand OpenDetailsCommand { get; }

    public string RecordingName
    {
        get => _recordingName;
        set => SetProperty(ref _recordingName, value);
    }

    public string ActiveRecordingText
    {
        get => _activeRecordingText;
        private set => SetProperty(ref _activeRecordingText, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string BusyTitle
    {
        get => _busyTitle;
        private set => SetProperty(ref _busyTitle, value);
    }

    public string BusyStage
    {
        get => _busyStage;
        private set => SetProperty(ref _busyStage, value);
    }

    public string BusyItems
    {
        get => _busyItems;
        private set => SetProperty(ref _busyItems, value);
    }

    public string BusyNote =>
        _operation == OperationKind.Preparing
            ? "A linha de base ainda está sendo gravada. NÃO inicie o instalador ainda: aguarde a conclusão desta etapa."
            : string.Empty;

    public bool IsBusy => _operation != OperationKind.None;
    /// <summary>
    /// Deleting counts as busy but is not cancelable, since no token reaches that work.
    /// </summary>
    public bool IsCancelable => _operation is OperationKind.Preparing or OperationKind.Processing;
    public bool IsCriticalOperation => _operation is OperationKind.Preparing or OperationKind.Processing;
    public bool ShowStartPanel => !IsBusy && !HasActiveRecording;
    public bool ShowActivePanel => !IsBusy && HasActiveRecording;
    public bool ShowBusyPanel => IsBusy;
    public bool ShowInterruptedPanel => InterruptedSessions.Count > 0;
    public bool NoDriveSelected => !Drives.Any(d => d.IsSelected);

    private async Task StartRecordingAsync()
    {
        // Drive selection and name are captured on the UI thread before the background task
        // starts. A blank name is replaced by a label with the current local date and time.
        var drives = Drives.Where(d => d.IsSelected).Select(d => d.Path).ToList();
        var name = string.IsNullOrWhiteSpace(RecordingName)
            ? "Gravação " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", Labels.Pt)
            : RecordingName.Trim();

        var cts = BeginOperation(OperationKind.Preparing, "Preparando a linha de base", "Iniciando...");
        using var progress = new ThrottledProgress<RecordingProgress>(ShowProgress);
        try
        {
            // The service call runs on a thread-pool task so the UI stays responsive, and progress
            // goes through the throttled wrapper into ShowProgress. Exceptions other than
            // cancellation skip the status update and the refresh, pass through the finally block
            // and reach AsyncRelayCommand's error dialog.
            var id = await Task.Run(() => _services.Recording.StartAsync(name, drives, progress, cts.Token));
            _activeRecordingId = id;
            // The input is cleared only on success, so a cancelled run keeps the typed name.
            RecordingName = string.Empty;
            StatusMessage = "Gravando — agora execute a instalação e depois clique em Parar gravação.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Preparação cancelada. A sessão incompleta foi removida.";
        }
        finally
        {
            EndOperation();
        }

        // Reloads the sessions so the panels reflect whatever state the service left in the
        // repository.
        await RefreshAsync();
    }

    private async Task StopRecordingAsync(object? parameter)
    {
        // An item passed as the parameter, such as an interrupted session, is stopped by its own
        // id; otherwise the current active recording is used. If there is neither, nothing
        // happens.
        var target = ResolveStopTarget(parameter);
        if (target is null)
        {
            return;
        }

        var cts = BeginOperation(OperationKind.Processing, "Processando a gravação", "Iniciando...");
        using var progress = new ThrottledProgress<RecordingProgress>(ShowProgress);
        var id = target.Value;
        try
        {
            await Task.Run(() => _services.Recording.StopAsync(id, progress, cts.Token));
            StatusMessage = "Gravação concluída. As alterações foram registradas.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Processamento cancelado. A gravação continua ativa e pode ser parada novamente.";
        }
        finally
        {
            EndOperation();
        }

        await RefreshAsync();
    }

    private bool CanStartRecording() => !IsBusy && !HasActiveRecording && !NoDriveSelected;

    private long? ResolveStopTarget(object? parameter)
    {
        return parameter is SnapshotItemViewModel item ? item.Id : _activeRecordingId;
    }

    private async Task DeleteSessionAsync(object? parameter)
    {
        if (parameter is not SnapshotItemViewModel item)
        {
            return;
        }

        // Defaults to No, so pressing Enter does not delete.
        var confirm = MessageBox.Show(
            "Excluir a gravação \"" + item.Name + "\"?" + "\n\n" +
            "As alterações registradas e a linha de base desta gravação serão apagadas e não poderão ser recuperadas." + "\n\n" +
            "Nenhum arquivo ou registro do computador será alterado.",
            "Excluir gravação",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The returned token is ignored because deletion cannot be cancelled.
        BeginOperation(OperationKind.Deleting, "Excluindo gravação", item.Name);
        try
        {
            var id = item.Id;
            await Task.Run(() => _services.Repository.DeleteSession(id));
            StatusMessage = "Gravação \"" + item.Name + "\" excluída.";
        }
        finally
        {
            EndOperation();
        }

        await RefreshAsync();
    }

    /// <summary>
    /// Public, so callers outside the commands can reload the sessions and also receive the list.
    /// </summary>
    public async Task<IReadOnlyList<SnapshotSession>> RefreshAsync()
    {
        var sessions = await Task.Run(() => _services.Repository.ListSessions());
        ApplySessions(sessions);
        return sessions;
    }

    private void ApplySessions(IReadOnlyList<SnapshotSession> sessions)
    {
        // Both collections are rebuilt from scratch on each call, so item view models never
        // outlive a refresh.
        Snapshots.Clear();
        foreach (var session in sessions)
        {
            Snapshots.Add(new SnapshotItemViewModel(session));
        }

        // The first session in Recording state is taken as active. If there is none, the active id
        // becomes null and the start panel shows.
        var active = sessions.FirstOrDefault(s => s.Status == SessionStatus.Recording);
        _activeRecordingId = active?.Id;
        ActiveRecordingText = active is null
            ? string.Empty
            : $"Gravação \"{active.Name}\" iniciada em {Labels.FormatDate(active.StartedUtc)}.";

        InterruptedSessions.Clear();
        foreach (var item in Snapshots)
        {
            // An interrupted id stays listed only while its session is still Preparing or
            // Recording; once it is stopped or deleted it drops out.
            if (_interruptedIds.Contains(item.Id) && item.Status is SessionStatus.Preparing or SessionStatus.Recording)
            {
                InterruptedSessions.Add(item);
            }
        }

        NotifyStateChanged();
    }

    private void CancelOperation()
    {
        // Repeated clicks are ignored once cancellation has already been requested.
        var cts = _operationCts;
        if (cts is not null && !cts.IsCancellationRequested)
        {
            cts.Cancel();
            StatusMessage = "Cancelando a operação...";
        }
    }

    /// <summary>
    /// Cancels without updating the status message and does nothing when idle.
    /// </summary>
    public void CancelForClose()
    {
        _operationCts?.Cancel();
    }

    private void ShowProgress(RecordingProgress progress)
    {
        BusyStage = progress.Stage;
        // N0 with the pt-BR culture groups thousands with dots, for example 12345 becomes 12.345.
        BusyItems = "Itens processados: " + progress.ItemsProcessed.ToString("N0", Labels.Pt);
    }

    private void OnDrivesChanged()
    {
        OnPropertyChanged(nameof(NoDriveSelected));
        NotifyStateChanged();
    }

    private CancellationTokenSource BeginOperation(OperationKind kind, string title, string stage)
    {
        _operation = kind;
        BusyTitle = title;
        BusyStage = stage;
        BusyItems = string.Empty;
        // Any previous source is disposed before a new one is created. The returned instance is
        // the one handed to the background work.
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        NotifyStateChanged();
        return _operationCts;
    }

    private void EndOperation()
    {
        _operation = OperationKind.None;
        // Runs in each command's finally after the awaited work has ended, so the token is no
        // longer in use when it is disposed.
        _operationCts?.Dispose();
        _operationCts = null;
        NotifyStateChanged();
    }

    /// <summary>
    /// Each computed flag depends on _operation, the active recording or the drive selection, so
    /// all of them are re-raised together before commands re-query CanExecute.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsCancelable));
        OnPropertyChanged(nameof(IsCriticalOperation));
        OnPropertyChanged(nameof(HasActiveRecording));
        OnPropertyChanged(nameof(ShowStartPanel));
        OnPropertyChanged(nameof(ShowActivePanel));
        OnPropertyChanged(nameof(ShowBusyPanel));
        OnPropertyChanged(nameof(ShowInterruptedPanel));
        OnPropertyChanged(nameof(BusyNote));
        OnPropertyChanged(nameof(NoDriveSelected));
        RelayCommand.RaiseCanExecuteChanged();
    }
}
