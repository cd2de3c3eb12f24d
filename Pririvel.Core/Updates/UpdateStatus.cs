/*
 * Lists six outcomes an update check or attempt can report.
 */
namespace Pririvel.Core.Updates;

public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    NoConnection,
    Error,
    Updated,
    Skipped
}
