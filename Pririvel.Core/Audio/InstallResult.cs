/*
 * Enumerates four outcomes an install attempt can report, including user cancellation.
 */
namespace Pririvel.Core.Audio;

public enum InstallResult { Success, Failed, InstallerNotFound, UserCancelled }
