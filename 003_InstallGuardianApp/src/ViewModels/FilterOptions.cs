using InstallGuardian.Core;

namespace InstallGuardian.App.ViewModels;

/// <summary>An entry of a filter list; a null value means "Todos".</summary>
public sealed record KindOption(string Label, ChangeKind? Kind);

public sealed record ResidueOption(string Label, ResidueStatus? Status);
