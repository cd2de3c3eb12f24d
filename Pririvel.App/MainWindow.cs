/*
 * Keeps the app in the system tray: closing or minimizing hides this window, and the tray menu or
 * a double-click on the icon shows it again. The constructor builds the tray icon after
 * InitializeComponent, and the Exit menu item disposes the icon and shuts the application down.
 * The legal buttons open modal LegalWindow dialogs owned by this window, and hyperlinks are passed
 * to the shell.
 */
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
    /// Created once in the constructor and disposed in ExitApplication before shutdown.
    /// </summary>
    private TaskbarIcon? _trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        InitializeTrayIcon();
    }

    private void OnImpressumClick(object sender, RoutedEventArgs e)
    {
        new LegalWindow("Impressum (сведения о владельце)", LegalTexts.Impressum, this).ShowDialog();
    }

    private void OnDatenschutzClick(object sender, RoutedEventArgs e)
    {
        new LegalWindow("Datenschutz (конфиденциальность)", LegalTexts.Datenschutz, this).ShowDialog();
    }

    /// <summary>
    /// Opens the link target through the shell, which normally means the default browser. Any
    /// failure is ignored, and setting Handled stops the window from navigating itself.
    /// </summary>
    private void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
        e.Handled = true;
    }

    private void InitializeTrayIcon()
    {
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

        _trayIcon.ContextMenu = contextMenu;
        _trayIcon.TrayMouseDoubleClick += (_, _) => ShowWindow();
        // Созданная в коде иконка появляется в трее только после ForceCreate.
        _trayIcon.ForceCreate(enablesEfficiencyMode: false);
    }

    private void ShowWindow()
    {
        Show();
        // Setting Normal after Show brings back a window that was hidden while minimized.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        _trayIcon?.Dispose();
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling turns the title-bar close into hiding, so the app keeps running in the tray
        // until the Exit menu item is used.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        // Minimizing also hides the window, leaving only the tray icon visible.
        if (WindowState == WindowState.Minimized)
        {
            Hide();
        }
        base.OnStateChanged(e);
    }
}
