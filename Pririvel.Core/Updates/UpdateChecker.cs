/*
 * Keeps a local file holding the time of the last successful server check and the number of days
 * the server granted. Offline validity is derived from it: the app is valid while LastCheck plus
 * ValidDays is later than the current UTC time. CheckAsync queries the server with the platform
 * and version code, rewrites that file on any well-formed reply and reports whether a newer build
 * exists. DownloadAndInstallAsync runs that check first, then downloads and unpacks the archive
 * and launches an elevated batch script that copies the files over the application folder and
 * restarts it.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Diagnostics;
using System.IO.Compression;

namespace Pririvel.Core.Updates;

/// <summary>
/// Проверка обновлений + выдача временной лицензии.
/// Логика: если интернет есть → сервер продлевает лицензию на validDays дней.
/// Если нет → продолжаем работать пока LastCheck + ValidDays > now.
/// </summary>
public static class UpdateChecker
{
    /// <summary>PRIRIVEL_UPDATE_SERVER, если задана, заменяет адрес сервера по умолчанию.</summary>
    private static string UpdateServerUrl =>
        Environment.GetEnvironmentVariable("PRIRIVEL_UPDATE_SERVER") ?? "http://203.0.113.10:9401";
    /// <summary>
    /// Sent as versionCode in every check and stored in the license record.
    /// </summary>
    private const int CurrentVersionCode = 9;
    public const string VersionName = "1.8.0";
    private static readonly string DataFile = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "pririvel_license.json");
    /// <summary>
    /// One client is shared by all calls. Its 10-second timeout raises TaskCanceledException, which
    /// CheckAsync reports as Error rather than NoConnection.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private const string Platform = "windows";

    /// <summary>
    /// Проверить работает ли приложение офлайн (есть валидная лицензия).
    /// </summary>
    public static bool IsValid()
    {
        try
        {
            // A missing, unreadable or malformed file counts as not valid.
            if (!File.Exists(DataFile)) return false;
            var json = File.ReadAllText(DataFile);
            var data = JsonSerializer.Deserialize<LicenseData>(json);
            if (data == null) return false;
            // For example, a LastCheck at noon UTC with ValidDays of 30 stays valid until noon UTC
            // thirty days later.
            var expires = data.LastCheck.AddDays(data.ValidDays);
            return DateTime.UtcNow < expires;
        }
        catch { return false; }
    }

    /// <summary>
    /// Сколько дней осталось до истечения офлайн-лицензии.
    /// </summary>
    public static int DaysRemaining()
    {
        try
        {
            if (!File.Exists(DataFile)) return 0;
            var json = File.ReadAllText(DataFile);
            var data = JsonSerializer.Deserialize<LicenseData>(json);
            if (data == null) return 0;
            var expires = data.LastCheck.AddDays(data.ValidDays);
            // The day count is truncated, so 2.9 days left reads as 2. The last partial day reads
            // as 0 while IsValid is still true, and an expired record is clamped to 0.
            return Math.Max(0, (int)(expires - DateTime.UtcNow).TotalDays);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Проверить обновление и продлить лицензию если есть интернет.
    /// </summary>
    public static async Task<UpdateResult> CheckAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(
                $"{UpdateServerUrl}/api/check?platform={Platform}&versionCode={CurrentVersionCode}");
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A reply missing any of these three properties throws before the file is written, so
            // the license is not extended.
            var needsUpdate = root.GetProperty("needsUpdate").GetBoolean();
            var validDays = root.GetProperty("validDays").GetInt32();
            var latestName = root.GetProperty("latestVersionName").GetString() ?? "unknown";

            // Сохраняем: есть интернет → продлеваем на validDays дней
            var data = new LicenseData
            {
                LastCheck = DateTime.UtcNow,
                ValidDays = validDays,
                VersionCode = CurrentVersionCode
            };
            // The record is overwritten on every well-formed reply, whether or not an update is
            // available, and this restarts the validity period from now.
            File.WriteAllText(DataFile, JsonSerializer.Serialize(data));

            if (needsUpdate)
                return new UpdateResult
                {
                    Status = UpdateStatus.UpdateAvailable,
                    Message = $"Доступна версия {latestName}",
                    DownloadUrl = $"{UpdateServerUrl}/api/download/{Platform}"
                };

            return new UpdateResult { Status = UpdateStatus.UpToDate, Message = "Версия актуальна" };
        }
        catch (HttpRequestException)
        {
            return new UpdateResult
            {
                Status = UpdateStatus.NoConnection,
                Message = "Нет подключения к серверу обновлений"
            };
        }
        catch (Exception ex)
        {
            return new UpdateResult
            {
                Status = UpdateStatus.Error,
                Message = $"Ошибка проверки: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Скачать и установить обновление.
    /// </summary>
    public static async Task<UpdateResult> DownloadAndInstallAsync(Action<string>? onProgress = null)
    {
        try
        {
            onProgress?.Invoke("Проверяю обновления...");
            var check = await CheckAsync();
            // CheckAsync also renews the license file, and any status other than UpdateAvailable
            // is returned unchanged.
            if (check.Status != UpdateStatus.UpdateAvailable) return check;

            onProgress?.Invoke("Скачиваю обновление...");
            var url = check.DownloadUrl!;
            var tempPath = Path.Combine(Path.GetTempPath(), "Pririvel_update.zip");

            // Скачиваем
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // Without a Content-Length header, totalBytes stays 0 and no percentage is reported.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;

            using var stream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(tempPath, FileMode.Create);

            var buffer = new byte[8192];
            long downloaded = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read));
                downloaded += read;
                // For example, 4 MB of an 8 MB body reports 50%. The multiply happens before the
                // divide, so the long arithmetic does not truncate to 0.
                if (totalBytes > 0)
                    onProgress?.Invoke($"Скачиваю: {downloaded * 100 / totalBytes}%");
            }
            // Closing here flushes and releases the zip before extraction reads it, because the
            // using would otherwise close it only when the method returns.
            fileStream.Close();

            onProgress?.Invoke("Устанавливаю...");

            // Распаковываем во временную папку
            var extractPath = Path.Combine(Path.GetTempPath(), "Pririvel_update");
            // The old folder is removed first because ExtractToDirectory fails when a target file
            // already exists.
            if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
            ZipFile.ExtractToDirectory(tempPath, extractPath);

            // Пишем bat-скрипт для обновления
            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            var batPath = Path.Combine(Path.GetTempPath(), "pririvel_update.bat");
            // The script waits 2 seconds, copies the extracted tree over the app folder, starts
            // the app again and deletes itself through %~f0. The wait is the time the running app
            // has to release its files before xcopy overwrites them.
            var batContent = $"""
@echo off
timeout /t 2 /nobreak >nul
xcopy /s /y "{extractPath}\*" "{currentDir}" >nul
start "" "{Path.Combine(currentDir, "Pririvel.App.exe")}"
del "%~f0"
""";
            File.WriteAllText(batPath, batContent);

            // Запускаем bat и завершаем приложение
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // This method does not end the process itself: the caller gets Updated back once the
            // script has been launched.
            return new UpdateResult
            {
                Status = UpdateStatus.Updated,
                Message = "Обновление установлено. Перезапуск..."
            };
        }
        catch (Exception ex)
        {
            return new UpdateResult
            {
                Status = UpdateStatus.Error,
                Message = $"Ошибка обновления: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// При первом запуске — даём 30 дней бесплатно.
    /// </summary>
    public static void GrantInitialValidity()
    {
        // An existing file, valid or expired, is left as it is, so the 30 days are granted only
        // when no record exists.
        if (File.Exists(DataFile)) return;
        var data = new LicenseData { LastCheck = DateTime.UtcNow, ValidDays = 30, VersionCode = CurrentVersionCode };
        File.WriteAllText(DataFile, JsonSerializer.Serialize(data));
    }
}

/// <summary>
/// Данные о лицензии (хранится локально).
/// </summary>
public class LicenseData
{
    /// <summary>Когда последний раз был доступ к интернету (UTC).</summary>
    public DateTime LastCheck { get; set; }

    /// <summary>На сколько дней выдана последняя лицензия.</summary>
    public int ValidDays { get; set; }

    /// <summary>Версия на момент последней проверки.</summary>
    public int VersionCode { get; set; }
}

/// <summary>
/// Результат проверки или установки обновления.
/// </summary>
public class UpdateResult
{
    public UpdateStatus Status { get; set; }

    /// <summary>
    /// Set only for UpdateAvailable, where it points at the platform's download endpoint.
    /// </summary>
    public string? DownloadUrl { get; set; }

    public string Message { get; set; } = "";
}
