/*
 * Drives the main window and reports driver setup, firewall setup, update validity and phone
 * connection through bindable properties. The constructor subscribes to ConnectionManager events
 * and starts FirstLaunchSetupAsync without waiting for it. That task installs the driver when it
 * is missing and then calls SetReady, which opens the firewall port, starts a background update
 * check and sets IsReady. ToggleConnection does nothing until IsReady is true and IsExpired is
 * false. The connection event handlers pass their property writes through the WPF dispatcher.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Pririvel.Core.Audio;
using Pririvel.Core.Transport;
using Pririvel.Core.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Pririvel.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>True when not connected.</summary>
    public bool IsNotConnected => _connectionManager.State == ConnectionState.Disconnected;
    /// <summary>
    /// Created inline, so the manager exists before the constructor subscribes to it;
    /// IsNotConnected reads its State live and so depends on the manual notification in
    /// OnStateChanged.
    /// </summary>
    private readonly ConnectionManager _connectionManager = new();

    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property named without the
    /// underscore that raises PropertyChanged; code assigns those properties, not the fields.
    /// </summary>
    [ObservableProperty] private string _statusText = "Проверка аудио драйвера...";
    [ObservableProperty] private string _connectionInfo = "";
    [ObservableProperty] private string _buttonText = "Подключить";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private double _audioLevel;
    [ObservableProperty] private string _latencyText = "Задержка: —";
    [ObservableProperty] private string _packetLossText = "Потери: —";
    [ObservableProperty] private Brush _statusColor = Brushes.Gray;
    /// <summary>
    /// Wi-Fi is the default; ToggleConnection checks USB first, then Bluetooth, so if IsUsbMode and
    /// IsBluetoothMode are both true the chosen mode is USB.
    /// </summary>
    [ObservableProperty] private bool _isWiFiMode = true;
    [ObservableProperty] private bool _isUsbMode;
    [ObservableProperty] private bool _isBluetoothMode;
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _isExpired;
    [ObservableProperty] private bool _autoUpdate = true;

    public MainViewModel()
    {
        _connectionManager.StateChanged += OnStateChanged;
        _connectionManager.AudioLevelChanged += level =>
        {
            // BeginInvoke queues the level without blocking the sender, and any exception from the
            // dispatch is discarded.
            try { Application.Current.Dispatcher.BeginInvoke(() => AudioLevel = level); } catch { }
        };
        _connectionManager.Error += msg =>
        {
            // Invoke blocks the raising thread until the error text has been set on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorMessage = msg;
                Log.Error("Connection error: {Error}", msg);
            });
        };

        // Discarded task: the constructor returns at once, and setup continues after its
        // half-second delay.
        _ = FirstLaunchSetupAsync();
    }

    private async Task FirstLaunchSetupAsync()
    {
        await Task.Delay(500);

        // An installed driver goes straight to SetReady; otherwise only InstallResult.Success
        // reaches SetReady, so any other result leaves IsReady false.
        if (VBCableInstaller.IsInstalled())
        {
            Log.Information("VB-Cable уже установлен");
            SetReady();
            return;
        }

        Log.Warning("VB-Cable не найден, устанавливаю автоматически...");
        StatusText = "Установка аудио драйвера...";
        ConnectionInfo = "VB-Cable необходим для работы. Устанавливаю...";

        var result = await VBCableInstaller.InstallAsync();

        switch (result)
        {
            case InstallResult.Success:
                Log.Information("VB-Cable успешно установлен");
                SetReady();
                break;
            case InstallResult.InstallerNotFound:
                ErrorMessage = "Установщик аудио драйвера не найден. Положите папку vbcable в tools/.";
                Log.Error("VB-Cable installer not found");
                StatusText = "Драйвер не найден";
                break;
            case InstallResult.UserCancelled:
                ErrorMessage = "Установка драйвера отменена. Pririvel не работает без VB-Cable.";
                Log.Warning("VB-Cable install cancelled by user");
                StatusText = "Нужен драйвер";
                break;
            case InstallResult.Failed:
                ErrorMessage = "Ошибка установки драйвера. Запустите VBCABLE_Setup_x64.exe вручную от имени администратора из папки tools/vbcable/.";
                Log.Error("VB-Cable install failed");
                StatusText = "Ошибка драйвера";
                break;
        }
    }

    /// <summary>
    /// Because this is async void, FirstLaunchSetupAsync regains control at the first await and
    /// cannot observe errors from it; IsReady becomes true only after the firewall step has
    /// finished.
    /// </summary>
    private async void SetReady()
    {
        if (!FirewallHelper.IsRuleExists())
        {
            StatusText = "Настройка сети...";
            ConnectionInfo = "Открываю порт в файрволле...";
            await FirewallHelper.EnsurePortOpenAsync();
        }

        // Called before IsValid is read below, so whatever validity it grants already counts
        // toward IsExpired here.
        UpdateChecker.GrantInitialValidity();
        // Not awaited: the status below comes from current validity, and CheckForUpdateSilent may
        // rewrite it about three seconds later.
        _ = CheckForUpdateSilent();

        IsExpired = !UpdateChecker.IsValid();
        StatusText = IsExpired ? "Требуется обновление" : "Готов";
        ConnectionInfo = IsExpired
            ? "Нажмите «Обновить» чтобы продолжить"
            : "Выберите режим и нажмите Подключить";
        IsReady = true;
    }

    [RelayCommand]
    private async Task CheckUpdate()
    {
        ErrorMessage = "";
        StatusText = "Проверяю обновления...";

        var result = await UpdateChecker.DownloadAndInstallAsync(progress =>
        {
            Application.Current.Dispatcher.BeginInvoke(() => StatusText = progress);
        });

        IsExpired = !UpdateChecker.IsValid();

        // The restart case is recognised by a substring of the result message, so changing that
        // text in UpdateChecker changes whether the app shuts down here.
        if (result.Status == UpdateStatus.Updated && result.Message.Contains("Перезапуск"))
        {
            // Installer/launch is in progress — close the app so the update applies
            Application.Current.Shutdown();
            return;
        }

        if (IsExpired)
        {
            StatusText = "Требуется обновление";
            ConnectionInfo = "Нажмите «Обновить» чтобы продолжить";
            // While still expired, a network error gets a fixed message and a skipped check shows
            // the checker's own text; any other status leaves ErrorMessage empty.
            if (result.Status == UpdateStatus.Error)
                ErrorMessage = "Нет подключения к интернету. Попробуйте позже.";
            else if (result.Status == UpdateStatus.Skipped)
                ErrorMessage = result.Message;
        }
        else
        {
            StatusText = "Готов";
            ConnectionInfo = "Выберите режим и нажмите Подключить";
            ErrorMessage = result.Message;
        }
    }

    private async Task CheckForUpdateSilent()
    {
        try
        {
            // Any failure in the delay, the check or the dispatch is swallowed by the catch below,
            // which leaves IsExpired as SetReady set it.
            await Task.Delay(3000);
            await UpdateChecker.CheckAsync();
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                IsExpired = !UpdateChecker.IsValid();
                // Only a valid result rewrites the status text; an expired result just sets
                // IsExpired and keeps the text SetReady chose.
                if (!IsExpired)
                {
                    StatusText = "Готов";
                    ConnectionInfo = "Выберите режим и нажмите Подключить";
                }
            });
        }
        catch { }
    }

    [RelayCommand]
    private async Task ToggleConnection()
    {
        // The guards run in order, so an app that is both unready and expired reports the driver
        // problem first.
        if (!IsReady)
        {
            ErrorMessage = "Аудио драйвер ещё не установлен. Подождите или перезапустите.";
            return;
        }

        if (IsExpired)
        {
            ErrorMessage = "Необходимо обновление. Нажмите «Обновить».";
            return;
        }

        // Searching and Reconnecting count as active too, so the same button acts as Cancel in
        // those states.
        if (_connectionManager.State != ConnectionState.Disconnected)
        {
            _connectionManager.Stop();
            return;
        }

        ErrorMessage = "";

        var mode = IsUsbMode ? TransportMode.Usb :
                   IsBluetoothMode ? TransportMode.Bluetooth :
                   TransportMode.WiFi;

        Log.Information("Connecting via {Mode}", mode);
        await _connectionManager.StartAsync(mode);
    }

    private void OnStateChanged(ConnectionState state)
    {
        // Invoke waits for the UI update, so whoever raised StateChanged resumes only after the
        // texts and colour have been applied.
        Application.Current.Dispatcher.Invoke(() =>
        {
            switch (state)
            {
                case ConnectionState.Disconnected:
                    StatusText = "Отключено";
                    StatusColor = Brushes.Gray;
                    ButtonText = "Подключить";
                    ConnectionInfo = "Выберите режим и нажмите Подключить";
                    break;
                case ConnectionState.Searching:
                    StatusText = "Поиск...";
                    StatusColor = Brushes.Orange;
                    ButtonText = "Отмена";
                    ConnectionInfo = "Ожидание телефона...";
                    break;
                case ConnectionState.Connected:
                    StatusText = "Подключено";
                    StatusColor = Brushes.LimeGreen;
                    ButtonText = "Отключить";
                    ConnectionInfo = "Микрофон телефона активен";
                    break;
                case ConnectionState.Reconnecting:
                    StatusText = "Переподключение...";
                    StatusColor = Brushes.Orange;
                    ButtonText = "Отмена";
                    // ConnectionInfo is not reassigned, so the previous text stays visible while
                    // reconnecting.
                    break;
            }
            // IsNotConnected is computed and has no generated notification, so bindings learn of
            // the new State only through this call.
            OnPropertyChanged(nameof(IsNotConnected));
        });
    }
}
