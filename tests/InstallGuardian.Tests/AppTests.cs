/*
 * Tests the app layer: residue rows exported as semicolon CSV, and startup recovery of sessions an
 * earlier run left unfinished.
 */
using System.Text;
using InstallGuardian.App.Infrastructure;
using InstallGuardian.App.ViewModels;
using InstallGuardian.Core;

namespace InstallGuardian.Tests;

public sealed class AppTests : IDisposable
{
    private readonly Workspace _w = new();

    public void Dispose() => _w.Dispose();

    [Fact]
    public async Task ResidueExportWritesSemicolonCsvWithEscapes()
    {
        // keep.txt exists before the start, so it is in the baseline and gives no row.
        _w.Write("keep.txt", "k");
        var id = await _w.StartAsync();
        // The semicolon in the name forces quoting, and 1234567 bytes show grouped as 1.234.567.
        _w.Write("a;b.txt", new string('x', 1234567));
        // A value starting with = is written with a leading apostrophe.
        _w.Write("=1+1.txt", "f");
        // The quotes inside the data are doubled and the field is wrapped in quotes.
        _w.Registry.Entries.Add(new(Workspace.Key, "say", 1, Encoding.Unicode.GetBytes("\"oi\"")));
        await _w.Recording.StopAsync(id, null, CancellationToken.None);

        var rows = new ResidueVerifier(_w.Files, _w.Registry).Verify(_w.Repository.EnumerateChanges(id), CancellationToken.None)
            .Select(r => new ResidueRowViewModel(r))
            .Select(r => (IReadOnlyList<string>)[r.StatusText, r.Row.ChangeText, r.Row.Path.Replace(_w.Root + Path.DirectorySeparatorChar, ""), r.Row.ValueName, r.Row.NewSize, r.Row.NewData]);
        var csv = Path.Combine(_w.Root, "out.csv");
        CsvWriter.Write(csv, ["Status", "Mudança", "Caminho", "Nome do valor", "Tamanho novo", "Dados novos"], rows);

        var bytes = File.ReadAllBytes(csv);
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        Assert.Equal(
            [
                "Status;Mudança;Caminho;Nome do valor;Tamanho novo;Dados novos",
                "Resíduo;Criado;'=1+1.txt;;1;",
                "Resíduo;Criado;\"a;b.txt\";;1.234.567;",
                "Resíduo;Criado;HKEY_CURRENT_USER\\Software\\App;say;;\"\"\"oi\"\"\"",
            ],
            Encoding.UTF8.GetString(bytes[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void StartupReturnsAnInterruptedStopToRecording()
    {
        var repo = _w.Repository;
        var cut = repo.CreateSession("cortada", [_w.Root]);
        // A session left in Processing and a fresh session never completed are the interrupted
        // ones; Processing returns to Recording, the fresh one stays Preparing, and the Ready
        // session is untouched.
        repo.SetStatus(cut, SessionStatus.Processing);
        var done = repo.CreateSession("pronta", [_w.Root]);
        repo.CompleteSession(done);
        var midBaseline = repo.CreateSession("linha base", [_w.Root]);

        var state = StartupRecovery.Run(repo);

        Assert.Equal([cut, midBaseline], state.Interrupted.Order());
        Assert.Equal(SessionStatus.Recording, state.Sessions.Single(s => s.Id == cut).Status);
        Assert.Equal(SessionStatus.Preparing, state.Sessions.Single(s => s.Id == midBaseline).Status);
        Assert.Equal(SessionStatus.Ready, repo.GetSession(done)!.Status);
    }
}
