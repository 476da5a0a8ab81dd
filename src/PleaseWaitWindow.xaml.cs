using System.Windows;

namespace DALRIRIO.Licensing;

/// <summary>A small modeless window shown while a License Manager call runs.</summary>
public partial class PleaseWaitWindow : Window
{
    private bool _closed;

    private PleaseWaitWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Set when the user asks to stop waiting.</summary>
    public bool CancelRequested { get; private set; }

    /// <summary>Shows the message, owned by the active window (or the main window) when there is one.</summary>
    public static PleaseWaitWindow Open(string message)
    {
        var wait = new PleaseWaitWindow(message);
        var owner = Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(window => window.IsActive && !ReferenceEquals(window, wait))
                    ?? Application.Current?.MainWindow;
        if (owner is not null && !ReferenceEquals(owner, wait) && owner.IsVisible)
        {
            wait.Owner = owner;
        }
        else
        {
            wait.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        wait.Show();
        return wait;
    }

    /// <summary>Closes the window; later calls do nothing.</summary>
    public Task DismissAsync() =>
        Dispatcher.InvokeAsync(() =>
        {
            if (!_closed)
            {
                _closed = true;
                Close();
            }
        }).Task;

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        CancelRequested = true;
        MessageText.Text = "Canceling…";
        CancelButton.IsEnabled = false;
    }
}
