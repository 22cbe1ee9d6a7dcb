/*
 * Decides whether one recorded change is still present, sending files and folders to the file
 * check and every other item kind to the registry check.
 */
namespace InstallGuardian.Core;

public sealed partial class ResidueVerifier
{
    private ResidueStatus Evaluate(Change change)
    {
        // Only access errors become NotCheckable; any other exception reaches the caller.
        try
        {
            return change.Item is ItemKind.File or ItemKind.Folder ? EvaluateFile(change) : EvaluateRegistry(change);
        }
        catch (Exception ex) when (ScanErrors.IsAccessError(ex))
        {
            // An unreadable item proves neither state.
            return ResidueStatus.NotCheckable;
        }
    }
}
