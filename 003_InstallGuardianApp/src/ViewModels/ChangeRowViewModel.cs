/*
 * Turns one Change into the fixed strings a change grid shows, all computed once in the
 * constructor. Sizes use the Labels.Pt number format, times go through Labels.FormatTicks, and
 * registry data goes through RegistryValueCodec.Format.
 */
using InstallGuardian.App.Infrastructure;
using InstallGuardian.Core;

namespace InstallGuardian.App.ViewModels;

/// <summary>
/// One change as display text; a side that did not exist shows as empty.
/// </summary>
public sealed class ChangeRowViewModel
{
    public ChangeRowViewModel(Change change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Path = change.Path;
        Type = Labels.ItemText(change.Item);
        ChangeText = Labels.ChangeText(change.Kind);
        ValueName = Labels.ValueNameText(change.ValueName);
        // A missing side or a folder gives an empty size; a file of 1234567 bytes shows as
        // 1.234.567, as the CSV export test expects.
        OldSize = SizeText(change.OldFile);
        NewSize = SizeText(change.NewFile);
        // A null side gives an empty string rather than a formatted zero tick value.
        OldModified = change.OldFile is null ? string.Empty : Labels.FormatTicks(change.OldFile.LastWriteUtcTicks);
        NewModified = change.NewFile is null ? string.Empty : Labels.FormatTicks(change.NewFile.LastWriteUtcTicks);
        // Format shows malformed registry data as hex instead of throwing, so building a row does
        // not fail on bad stored bytes.
        OldData = change.OldRegistry is null ? string.Empty : RegistryValueCodec.Format(change.OldRegistry);
        NewData = change.NewRegistry is null ? string.Empty : RegistryValueCodec.Format(change.NewRegistry);
    }

    public string Path { get; }
    public string Type { get; }
    public string ChangeText { get; }
    public string ValueName { get; }
    public string OldSize { get; }
    public string NewSize { get; }
    public string OldModified { get; }
    public string NewModified { get; }
    public string OldData { get; }
    public string NewData { get; }

    // A folder has no size of its own.
    private static string SizeText(FileEntry? file) =>
        file is { IsDirectory: false } ? file.Size.ToString("N0", Labels.Pt) : string.Empty;
}
