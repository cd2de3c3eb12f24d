/*
 * Finds the active playback device whose friendly name contains "CABLE Input", ignoring case, and
 * installs the driver by running the bundled setup from the tools/vbcable folder beside the
 * application with elevation. InstallAsync decides on success by looking for the device again
 * after the installer exits, not by the installer's exit code. VBCableWriter and IsInstalled use
 * the same device lookup.
 */
using System.ComponentModel;
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace Pririvel.Core.Audio;

/// <summary>
/// Проверка и установка драйвера VB-Cable (устройство «CABLE Input»).
/// </summary>
public static class VBCableInstaller
{
    private const string DeviceName = "CABLE Input";
    private static readonly string SetupPath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "tools", "vbcable", "VBCABLE_Setup_x64.exe");

    /// <summary>Устройство воспроизведения «CABLE Input», или null.</summary>
    internal static MMDevice? FindCableDevice() =>
        new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .FirstOrDefault(d => d.FriendlyName.Contains(DeviceName, StringComparison.OrdinalIgnoreCase));

    public static bool IsInstalled() => FindCableDevice() != null;

    /// <summary>
    /// Тихая установка с правами администратора; ждёт завершения установщика.
    /// </summary>
    public static async Task<InstallResult> InstallAsync()
    {
        // A missing setup file answers InstallerNotFound before any process is started or
        // elevation is asked for.
        if (!File.Exists(SetupPath)) return InstallResult.InstallerNotFound;
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = SetupPath,
                Arguments = "-i -h",
                WorkingDirectory = Path.GetDirectoryName(SetupPath),
                UseShellExecute = true,
                Verb = "runas"
            });
            if (process == null) return InstallResult.Failed;
            await process.WaitForExitAsync();
        }
        // 1223: пользователь отказал в повышении прав (UAC)
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return InstallResult.UserCancelled; }
        catch (Exception) { return InstallResult.Failed; }

        // The exit code is not read, so Success needs the device to appear in the enumeration
        // right after the installer returns.
        return IsInstalled() ? InstallResult.Success : InstallResult.Failed;
    }
}
