/*
 * Shows a modal notice with a title and message, owned by a window when one can be found and
 * centered on screen otherwise; the header can be dragged with the left mouse button.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Linq;

namespace DALRIRIO.Licensing;

public partial class AppNoticeWindow : Window
{
    public AppNoticeWindow(string title, string message)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
    }

    public static void Show(string title, string message, Window? owner = null)
    {
        var dialog = new AppNoticeWindow(title, message);
        // Without an explicit owner, this tries the active window, then the main window, skipping
        // the dialog itself because a window cannot own itself.
        owner ??= Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.IsActive && !ReferenceEquals(window, dialog));

        owner ??= Application.Current?.MainWindow;
        if (owner is not null && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
            dialog.ShowDialog();
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
        }
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // This closes a dialog opened with ShowDialog but throws InvalidOperationException if
            // the window was shown modelessly, so Close handles that case.
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
