/*
 * Wraps one residue check result for display. It keeps the raw status for logic, its Portuguese
 * label, and a change row built from the underlying change.
 */
using InstallGuardian.App.Infrastructure;
using InstallGuardian.Core;

namespace InstallGuardian.App.ViewModels;

public sealed class ResidueRowViewModel
{
    public ResidueRowViewModel(ResidueResult result)
    {
        Status = result.Status;
        StatusText = Labels.ResidueText(result.Status);
        Row = new ChangeRowViewModel(result.Change);
    }

    public ResidueStatus Status { get; }
    public string StatusText { get; }
    public ChangeRowViewModel Row { get; }
}
