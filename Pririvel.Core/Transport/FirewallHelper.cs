using System.Diagnostics;

namespace Pririvel.Core.Transport;

/// <summary>
/// Правило брандмауэра Windows (netsh advfirewall): входящий TCP на Wi-Fi порт,
/// чтобы телефон мог подключиться к ПК.
/// </summary>
public static class FirewallHelper
{
    private const string RuleName = "Pririvel Wi-Fi";
    private const int WifiPort = 8125;

    /// <summary>Есть ли уже правило. Без netsh — false.</summary>
    public static bool IsRuleExists()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"advfirewall firewall show rule name=\"{RuleName}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            if (process == null) return false;
            process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return process.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Добавляет правило с правами администратора и ждёт netsh. Ошибку (нет netsh,
    /// отказ в правах) пропускает: настройка идёт дальше.
    /// </summary>
    public static async Task EnsurePortOpenAsync()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={WifiPort}",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process != null) await process.WaitForExitAsync();
        }
        catch { }
    }
}
