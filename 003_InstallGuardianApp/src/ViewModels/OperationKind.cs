namespace InstallGuardian.App.ViewModels;

/// <summary>Fase del análisis durante el que se produjo la cancelación (o <see cref="None"/>).</summary>
public enum OperationKind
{
    /// <summary>
    /// No cancellation happened during any phase.
    /// </summary>
    None,
    Preparing,
    Processing,
    Deleting,
}
