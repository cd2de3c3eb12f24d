using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using H.NotifyIcon;

namespace Pririvel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created in the constructor and disposed only in ExitApplication. It lives as long as the app
    /// runs.
    /// </summary>
    private TaskbarIcon? _trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        // The tray icon exists from construction on. It is the way back to the window once the
        // window is hidden.
        InitializeTrayIcon();
    }

    private void OnImpressumClick(object sender, RoutedEventArgs e)
    {
        new LegalWindow("Impressum (сведения о владельце)",
            "Impressum\r\n\r\nAngaben gemäß § 5 DDG\r\n\r\nBeispielfirma\r\nInh. Max Mustermann\r\nMusterstraße 1\r\n12345 Musterstadt\r\nDeutschland\r\n\r\nKontakt\r\nE-Mail: support@beispielfirma.example",
            this).ShowDialog();
    }

    private void OnDatenschutzClick(object sender, RoutedEventArgs e)
    {
        new LegalWindow("Datenschutz (конфиденциальность)",
            "Datenschutzerklärung – Pririvel\r\nStand: 07.11.2026\r\n\r\n" +
            "1. Verantwortlicher\r\nBeispielfirma, Inh. Max Mustermann, Musterstraße 1, 12345 Musterstadt, Deutschland. E-Mail: support@beispielfirma.example (siehe Impressum).\r\n\r\n" +
            "2. Übertragung des Tons\r\nPririvel überträgt den Ton des Smartphone-Mikrofons direkt an Ihren Computer – im lokalen WLAN oder über ein USB-Kabel. Der Ton wird weder an uns noch an Dritte gesendet und von Pririvel nicht gespeichert.\r\n\r\n" +
            "3. Prüfung auf Updates\r\nBeim Start der App und beim Klick auf „Проверить обновления“ fragt die App unseren Update-Server ab. Dabei werden übermittelt: Ihre IP-Adresse (technisch notwendig), die Plattform (Android oder Windows) und die Versionsnummer der App. Bei einem Update wird die Installationsdatei von diesem Server geladen.\r\n" +
            "Zweck: Bereitstellung von Updates. Rechtsgrundlage: Art. 6 Abs. 1 lit. f DSGVO (berechtigtes Interesse an der Bereitstellung aktueller, funktionsfähiger Versionen).\r\n" +
            "Speicherdauer: Unser Update-Server legt keine Protokolle dieser Anfragen an; die IP-Adresse wird nur für die Dauer der Verbindung verarbeitet.\r\n" +
            "Die Verbindung zum Update-Server ist derzeit nicht verschlüsselt (HTTP).\r\n\r\n" +
            "4. Hosting\r\nDer Update-Server wird bei der Hetzner Online GmbH, Industriestr. 25, 91710 Gunzenhausen, Deutschland, betrieben. Standort des Servers: Nürnberg, Deutschland.\r\n\r\n" +
            "5. Auf Ihrem Gerät gespeicherte Daten\r\nIhre Einstellungen (Qualität, Verstärkung, Filter, automatische Updates) und das Datum der letzten Update-Prüfung werden nur auf Ihrem Gerät gespeichert. Das Windows-Programm schreibt technische Protokolldateien in seinen Programmordner (Unterordner „logs“). Diese Daten verlassen Ihr Gerät nicht.\r\n\r\n" +
            "6. Berechtigungen (Android)\r\nMikrofon – für die Aufnahme des Tons. Benachrichtigungen und Vordergrunddienst – damit die Übertragung bei ausgeschaltetem Bildschirm weiterläuft. WLAN- und Netzwerkstatus – zum Verbinden mit Ihrem Computer im lokalen Netz. Installation von Apps – nur zum Installieren heruntergeladener Updates. Bluetooth – in der aktuellen Version nicht verwendet.\r\n\r\n" +
            "7. Keine Cookies, keine Analyse, keine Werbung\r\nPririvel verwendet keine Cookies, keine Analyse- oder Tracking-Dienste, keine Werbung und kein Benutzerkonto.\r\n\r\n" +
            "8. Kinder\r\nDie App richtet sich nicht speziell an Kinder unter 16 Jahren. Abgesehen von der technisch notwendigen IP-Adresse bei der Update-Prüfung werden keine personenbezogenen Daten erhoben.\r\n\r\n" +
            "9. Ihre Rechte\r\nSie haben das Recht auf Auskunft (Art. 15 DSGVO), Berichtigung (Art. 16), Löschung (Art. 17), Einschränkung der Verarbeitung (Art. 18), Datenübertragbarkeit (Art. 20) und Widerspruch (Art. 21). Sie können sich bei einer Datenschutz-Aufsichtsbehörde beschweren (Art. 77 DSGVO), z. B. beim Hessischen Beauftragten für Datenschutz und Informationsfreiheit. Kontakt: support@beispielfirma.example.\r\n\r\n" +
            "────────────\r\n\r\n" +
            "Политика конфиденциальности (перевод; действует немецкий текст выше)\r\n\r\n" +
            "• Звук идёт с телефона прямо на ваш компьютер — по домашнему Wi-Fi или по USB-кабелю. Нам и третьим лицам он не отправляется и не сохраняется.\r\n" +
            "• При запуске и по кнопке «Проверить обновления» приложение обращается к нашему серверу обновлений в Германии (Hetzner, Нюрнберг). Сервер получает ваш IP-адрес, вид устройства (Android или Windows) и номер версии. Журналы этих запросов наш сервер не ведёт. Соединение пока не шифруется.\r\n" +
            "• Настройки и дата последней проверки хранятся только на вашем устройстве. Программа для Windows пишет технические журналы в свою папку (logs). Это не покидает ваше устройство.\r\n" +
            "• Нет cookies, аналитики, рекламы и учётных записей.\r\n" +
            "• Ваши права: узнать, исправить, удалить данные, ограничить обработку, перенести их, возразить, пожаловаться в надзорный орган. Связь: support@beispielfirma.example.",
            this).ShowDialog();
    }

    private void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Uses the shell so the URL opens in the default browser. On .NET 8 UseShellExecute
        // defaults to false and must be set. A launch failure is swallowed.
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
        // Handled is set whether or not the launch succeeded, so the Hyperlink does nothing more
        // with the event.
        e.Handled = true;
    }

    private void InitializeTrayIcon()
    {
        // The icon comes from the icon associated with the running assembly's file.
        _trayIcon = new H.NotifyIcon.TaskbarIcon
        {
            ToolTipText = "Pririvel — Беспроводной микрофон",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                System.Reflection.Assembly.GetExecutingAssembly().Location)
        };

        var contextMenu = new ContextMenu();
        var showItem = new MenuItem { Header = "Открыть" };
        showItem.Click += (_, _) => ShowWindow();

        var exitItem = new MenuItem { Header = "Выход" };
        exitItem.Click += (_, _) => ExitApplication();

        contextMenu.Items.Add(showItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(exitItem);

        // The context menu's "Открыть" item and a double-click both restore the window.
        _trayIcon.ContextMenu = contextMenu;
        _trayIcon.TrayMouseDoubleClick += (_, _) => ShowWindow();
    }

    private void ShowWindow()
    {
        // Show first, because minimising or closing only hides the window. Then leave Minimized
        // and bring it to the front.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        // Dispose the icon before shutting down so it is removed from the notification area.
        _trayIcon?.Dispose();
        // Closing the window only hides it, so this tray menu item is the way the shown code ends
        // the application.
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Every close request is cancelled. The window is hidden and the app keeps running in the
        // notification area. Closing subscribers see Cancel already set to true.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        // Minimising also hides the window, which takes it off the taskbar. ShowWindow resets the
        // state to Normal.
        if (WindowState == WindowState.Minimized)
        {
            Hide();
        }
        base.OnStateChanged(e);
    }
}
