/*
 * Builds a dark-themed dialog entirely in code: long read-only text that wraps and scrolls, with a
 * single close button under it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pririvel.App;

/// <summary>Окно с юридическим текстом: Impressum / Datenschutz (на немецком).</summary>
public class LegalWindow : Window
{
    /// <summary>
    /// Setting Owner lets CenterOwner place the window over the caller and keeps it above that
    /// window, and it gets no taskbar button of its own.
    /// </summary>
    public LegalWindow(string title, string text, Window owner)
    {
        Title = title;
        Owner = owner;
        Width = 560;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(13, 13, 13));
        ShowInTaskbar = false;

        // A read-only TextBox keeps the text selectable and copyable while it wraps and scrolls.
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 232)),
            Background = new SolidColorBrush(Color.FromRgb(26, 26, 46)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(42, 42, 74)),
            Padding = new Thickness(14),
            Margin = new Thickness(16, 16, 16, 8),
        };

        var close = new Button
        {
            Content = "Закрыть",
            Width = 120,
            Height = 34,
            Margin = new Thickness(16, 0, 16, 16),
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(79, 142, 247)),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            IsCancel = true,
        };
        // Because IsCancel is set, Escape also triggers this button, so both Escape and a click
        // end in Close.
        close.Click += (_, _) => Close();

        var panel = new DockPanel();
        // The button is docked to the bottom and added first because DockPanel stretches its last
        // child, the text box, over the remaining space.
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(body);
        Content = panel;
    }
}
