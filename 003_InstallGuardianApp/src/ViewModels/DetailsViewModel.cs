/*
 * Backs a details screen for one recorded session. It pages through file or registry changes
 * loaded from the repository on a background task, and runs a residue verification whose results
 * are filtered in memory and exported to CSV. Every tab, filter, search and page change ends in
 * LoadChangesAsync, where a version counter discards results from loads that a newer load has
 * overtaken. A verification run fills _residues and _residueCounts and builds the collection view
 * that both the status filter and the CSV export read. The file also holds DriveOption, a path
 * paired with a selectable flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using InstallGuardian.App.Infrastructure;
using InstallGuardian.Core;
using Microsoft.Win32;

namespace InstallGuardian.App.ViewModels;

public sealed class DetailsViewModel : ObservableObject
{
    /// <summary>
    /// Serves as the page length for change queries and as the interval at which RunVerification
    /// reports progress.
    /// </summary>
    public const int PageSize = 500;

    private readonly AppServices _services;
    private readonly SnapshotSession _session;
    /// <summary>
    /// Holds per-status totals from the last verification and is replaced on each run.
    /// VerifySummary reads it through CountOf, and a missing status counts as zero.
    /// </summary>
    private readonly Dictionary<ResidueStatus, int> _residueCounts = new();
    /// <summary>
    /// Backing list for the residue view; it is refilled only after a verification run returns, and
    /// a new view is then wrapped around it.
    /// </summary>
    private readonly List<ResidueRowViewModel> _residues = new();

    /// <summary>
    /// Column order must match the per-row array built in ExportCsvAsync.
    /// </summary>
    private static readonly string[] CsvHeaders =
    {
        "Status", "Tipo", "Mudança", "Caminho", "Nome do valor",
        "Tamanho antigo", "Tamanho novo", "Modificação antiga",
        "Modificação nova", "Dados antigos", "Dados novos"
    };

    /// <summary>
    /// Incremented at the start of every load; a finished load applies its rows only if this value
    /// is still the one it captured.
    /// </summary>
    private int _loadVersion;
    private int _tabIndex;
    private string _searchText = string.Empty;
    private KindOption _selectedKind;
    private int _currentPage;
    private int _totalCount;
    private string _statusMessage = string.Empty;
    private string _verifyProgress = string.Empty;
    private bool _isVerifying;
    private bool _hasVerifyResults;
    private ResidueOption _selectedResidue;
    private ICollectionView? _residueView;
    private CancellationTokenSource? _verifyCts;

    public DetailsViewModel(AppServices services, SnapshotSession session)
    {
        _services = services;
        _session = session;

        KindOptions = new List<KindOption>
        {
            new KindOption("Todos", null),
            new KindOption("Criado", ChangeKind.Created),
            new KindOption("Modificado", ChangeKind.Modified),
            new KindOption("Excluído", ChangeKind.Deleted)
        };
        // The first option has a null kind, so by default no change-kind filter is applied.
        _selectedKind = KindOptions[0];

        ResidueOptions = new List<ResidueOption>
        {
            new ResidueOption("Todos", null),
            new ResidueOption("Resíduo", ResidueStatus.Residue),
            new ResidueOption("Limpo", ResidueStatus.Clean),
            new ResidueOption("Alterado depois", ResidueStatus.ChangedSince),
            new ResidueOption("Não verificado", ResidueStatus.NotCheckable)
        };
        _selectedResidue = ResidueOptions[1];

        SearchCommand = new RelayCommand(_ => ResetPageAndLoad());
        // Going back is disabled while a verification runs and on the first page.
        PreviousPageCommand = new RelayCommand(_ =>
        {
            _currentPage--;
            _ = LoadChangesAsync();
        }, _ => _currentPage > 0 && !_isVerifying);
        NextPageCommand = new RelayCommand(_ =>
        {
            _currentPage++;
            // Example: with 1200 records on page 1, (1+1)*500 = 1000 < 1200, so a next page
            // exists; on page 2, 1500 is not below 1200.
            _ = LoadChangesAsync();
        }, _ => (_currentPage + 1) * PageSize < _totalCount);
        CopyPathCommand = new RelayCommand(CopyPath,
            p => p is ChangeRowViewModel || p is ResidueRowViewModel);
        VerifyCommand = new AsyncRelayCommand(_ => VerifyAsync(), _ => !_isVerifying);
        CancelVerifyCommand = new RelayCommand(_ => _verifyCts?.Cancel(), _ => _isVerifying);
        ExportCsvCommand = new AsyncRelayCommand(_ => ExportCsvAsync(),
            _ => !_isVerifying && _hasVerifyResults);
    }

    public string Title => "Gravação: " + _session.Name;

    public string Period =>
        "Início: " + Labels.FormatDate(_session.StartedUtc) +
        "     Fim: " + (_session.StoppedUtc is { } stopped ? Labels.FormatDate(stopped) : "—") +
        "     Situação: " + Labels.SessionStatusText(_session.Status);

    public string Counts =>
        "Alterações de arquivos: " + _session.FileChangeCount.ToString("N0", Labels.Pt) +
        "     Alterações de registro: " + _session.RegistryChangeCount.ToString("N0", Labels.Pt);

    public ObservableCollection<ChangeRowViewModel> Rows { get; } = new();

    public IReadOnlyList<KindOption> KindOptions { get; }

    public IReadOnlyList<ResidueOption> ResidueOptions { get; }

    public RelayCommand SearchCommand { get; }

    public RelayCommand PreviousPageCommand { get; }

    public RelayCommand NextPageCommand { get; }

    public RelayCommand CopyPathCommand { get; }

    public AsyncRelayCommand VerifyCommand { get; }

    public RelayCommand CancelVerifyCommand { get; }

    public AsyncRelayCommand ExportCsvCommand { get; }

    public int TabIndex
    {
        get => _tabIndex;
        set
        {
            // SetProperty returns false for an unchanged value, so reselecting the current tab
            // does not reload.
            if (!SetProperty(ref _tabIndex, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsChangesTab));
            // Tabs 0 and 1 show changes; LoadChangesAsync maps 1 to registry and any other index
            // to files. Switching tabs returns to the first page.
            if (IsChangesTab)
            {
                _currentPage = 0;
                _ = LoadChangesAsync();
            }
        }
    }

    public bool IsChangesTab => _tabIndex < 2;

    public string SearchText
    {
        get => _searchText;
        // Typing alone does not reload; SearchCommand applies the text.
        set => SetProperty(ref _searchText, value);
    }

    public KindOption SelectedKind
    {
        get => _selectedKind;
        set
        {
            if (!SetProperty(ref _selectedKind, value))
            {
                return;
            }

            ResetPageAndLoad();
        }
    }

    public string PageInfo
    {
        get
        {
            // Example: 1200 records gives ceil(2.4) = 3 pages; zero records still shows one page.
            var pages = Math.Max(1, (int)Math.Ceiling(_totalCount / (double)PageSize));
            return $"Página {_currentPage + 1:N0} de {pages:N0}  ·  {_totalCount:N0} registro(s)";
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string VerifyProgress
    {
        get => _verifyProgress;
        private set => SetProperty(ref _verifyProgress, value);
    }

    public bool IsVerifying
    {
        get => _isVerifying;
        private set
        {
            if (!SetProperty(ref _isVerifying, value))
            {
                return;
            }

            RelayCommand.RaiseCanExecuteChanged();
        }
    }

    public ResidueOption SelectedResidue
    {
        get => _selectedResidue;
        set
        {
            if (!SetProperty(ref _selectedResidue, value))
            {
                return;
            }

            // Re-runs FilterResidue over the existing results without verifying again.
            _residueView?.Refresh();
        }
    }

    public ICollectionView? ResidueView
    {
        get => _residueView;
        private set => SetProperty(ref _residueView, value);
    }

    public string VerifySummary
    {
        get
        {
            if (!_hasVerifyResults)
            {
                return "Nenhuma verificação realizada nesta sessão.";
            }

            var total = _residues.Count;
            return
                "Resíduo: " + CountOf(ResidueStatus.Residue).ToString("N0") +
                "   ·   Limpo: " + CountOf(ResidueStatus.Clean).ToString("N0") +
                "   ·   Alterado depois: " + CountOf(ResidueStatus.ChangedSince).ToString("N0") +
                "   ·   Não verificado: " + CountOf(ResidueStatus.NotCheckable).ToString("N0") +
                "   ·   Total: " + total.ToString("N0");
        }
    }

    public Task InitializeAsync() => LoadChangesAsync();

    private void ResetPageAndLoad()
    {
        _currentPage = 0;
        _ = LoadChangesAsync();
    }

    public async Task LoadChangesAsync()
    {
        // Captures the version and every filter input before awaiting, so edits made during the
        // query cannot mix into this request.
        var version = ++_loadVersion;
        var group = _tabIndex == 1 ? ChangeGroup.Registry : ChangeGroup.Files;
        var kind = _selectedKind.Kind;
        var searchText = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText.Trim();
        var page = _currentPage;
        var sessionId = _session.Id;

        try
        {
            var filter = new ChangeFilter(group, kind, searchText);
            // Counting, paging and row construction run on the thread pool; only the results come
            // back to the caller's context.
            var (loaded, totalCount) = await Task.Run(() =>
            {
                var repo = _services.Repository;
                var total = repo.CountChanges(sessionId, filter);
                var items = repo.GetChanges(sessionId, filter, page * PageSize, PageSize)
                    .Select(c => new ChangeRowViewModel(c))
                    .ToList();
                return (List: items, Total: total);
            });

            // A newer load began meanwhile, so these results are stale and dropped.
            if (version != _loadVersion)
            {
                return;
            }

            _totalCount = totalCount;
            // Handles a page past the end, for example after a filter shrank the count: with 600
            // records on page 3, offset 1500 ≥ 600, so the page becomes 599/500 = 1 and the load
            // reruns. When the count is zero the page is left as is.
            if (totalCount > 0 && page * PageSize >= totalCount)
            {
                _currentPage = (totalCount - 1) / PageSize;
                await LoadChangesAsync();
                return;
            }

            Rows.Clear();
            foreach (var row in loaded)
            {
                Rows.Add(row);
            }

            OnPropertyChanged(nameof(PageInfo));
            // Paging commands depend on the new page and total, so their enabled state is
            // re-evaluated.
            RelayCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // Callers discard the returned task, so errors are shown here rather than propagated.
            ErrorReporter.Show(ex);
        }
    }

    private void CopyPath(object? parameter)
    {
        var path = parameter switch
        {
            ChangeRowViewModel change => change.Path,
            ResidueRowViewModel residue => residue.Row.Path,
            _ => null
        };
        if (path is null)
        {
            return;
        }

        try
        {
            // Clipboard.SetText throws an ExternalException when another process holds the
            // clipboard; that case only sets a retry message.
            Clipboard.SetText(path);
            StatusMessage = "Caminho copiado para a área de transferência.";
        }
        catch (ExternalException)
        {
            StatusMessage = "A área de transferência está ocupada. Tente novamente.";
        }
    }

    private async Task VerifyAsync()
    {
        // Prevents a second concurrent run, in addition to the command's can-execute check.
        if (_isVerifying)
        {
            return;
        }

        // A fresh token source per run lets CancelVerifyCommand stop it; the finally block
        // disposes and clears it.
        _verifyCts = new CancellationTokenSource();
        var token = _verifyCts.Token;
        var sessionId = _session.Id;
        IsVerifying = true;
        VerifyProgress = "Verificando...";
        using var progress = new ThrottledProgress<int>(n =>
            VerifyProgress = $"Verificados: {n:N0} alterações...");

        try
        {
            // Results are applied even when the run was canceled, so partial results stay visible.
            var (items, canceled, counts) = await Task.Run(() => RunVerification(sessionId, token, progress));
            _residues.Clear();
            _residues.AddRange(items);
            _residueCounts.Clear();
            foreach (var pair in counts)
            {
                _residueCounts[pair.Key] = pair.Value;
            }

            _hasVerifyResults = true;
            // A new view is built on each run, with FilterResidue applying the current
            // SelectedResidue.
            var view = new ListCollectionView(_residues);
            view.Filter = FilterResidue;
            ResidueView = view;
            VerifyProgress = canceled
                ? $"Verificação cancelada. Resultados parciais: {_residues.Count:N0}."
                : $"Verificação concluída: {_residues.Count:N0} alterações analisadas.";
            OnPropertyChanged(nameof(VerifySummary));
        }
        finally
        {
            // Runs even if verification throws, so the verify, cancel and export commands are
            // re-evaluated and the token source is released.
            IsVerifying = false;
            _verifyCts.Dispose();
            _verifyCts = null;
        }
    }

    private (List<ResidueRowViewModel> Items, bool Canceled, Dictionary<ResidueStatus, int> Counts)
        RunVerification(long sessionId, CancellationToken token, IProgress<int> progress)
    {
        var items = new List<ResidueRowViewModel>();
        var counts = new Dictionary<ResidueStatus, int>();
        var canceled = false;

        try
        {
            // Cancellation is detected both by polling the token between results and by catching
            // OperationCanceledException from the enumeration.
            foreach (var result in _services.Verifier.Verify(_services.Repository.EnumerateChanges(sessionId), token))
            {
                if (token.IsCancellationRequested)
                {
                    canceled = true;
                    break;
                }

                items.Add(new ResidueRowViewModel(result));
                // GetValueOrDefault yields 0 for a status not yet seen, so its first result stores
                // 1.
                counts[result.Status] = counts.GetValueOrDefault(result.Status) + 1;
                // Progress is reported only at multiples of 500; for example, 1234 results report
                // 500 and 1000, and VerifyAsync's final message shows the full count.
                if (items.Count % PageSize == 0)
                {
                    progress.Report(items.Count);
                }
            }
        }
        catch (OperationCanceledException)
        {
            canceled = true;
        }

        // Also marks the run canceled when the token was set after the last item was processed.
        return (items, canceled || token.IsCancellationRequested, counts);
    }

    private bool FilterResidue(object item)
    {
        if (item is not ResidueRowViewModel row)
        {
            return false;
        }

        return _selectedResidue.Status is not { } status || row.Status == status;
    }

    private int CountOf(ResidueStatus status) => _residueCounts.GetValueOrDefault(status);

    private async Task ExportCsvAsync()
    {
        // Exports the rows the filtered view currently shows; with no view yet, the empty list
        // leads to the message below.
        var rows = ResidueView?.Cast<ResidueRowViewModel>().ToList() ?? new List<ResidueRowViewModel>();
        if (rows.Count == 0)
        {
            StatusMessage = "Não há resultados para exportar com o filtro atual.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Arquivo CSV (*.csv)|*.csv",
            FileName = $"residuos-gravacao-{_session.Id}-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            DefaultExt = ".csv"
        };

        // ShowDialog returns a nullable bool; false or null both mean the user did not choose a
        // file.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var path = dialog.FileName;
        var lines = rows.Select(r => new[]
        {
            r.StatusText, r.Row.Type, r.Row.ChangeText, r.Row.Path,
            r.Row.ValueName, r.Row.OldSize, r.Row.NewSize,
            r.Row.OldModified, r.Row.NewModified, r.Row.OldData, r.Row.NewData
        }).ToList();

        // Writing runs off the UI thread; any exception propagates to the export command.
        await Task.Run(() => CsvWriter.Write(path, CsvHeaders, lines));
        StatusMessage = $"{rows.Count:N0} linha(s) exportada(s) para {path}";
    }
}

/// <summary>
/// Pairs a path with a selection flag; setting IsSelected raises change notification so bound
/// checkboxes stay in sync.
/// </summary>
public sealed class DriveOption : ObservableObject
{
    private bool _isSelected;

    public DriveOption(string path, bool isSelected)
    {
        Path = path;
        _isSelected = isSelected;
    }

    public string Path { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
