namespace InstallGuardian.App.ViewModels;

/// <summary>The long operation the main window is running (or <see cref="None"/>).</summary>
public enum OperationKind
{
    /// <summary>
    /// No operation is running.
    /// </summary>
    None,
    Preparing,
    Processing,
    Deleting,
}
