using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace DALRIRIO.Licensing;

/// <summary>The bundled license window: status, request, apply and the hidden diagnostics menu.</summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseViewModel _viewModel;

    public LicenseWindow(LicenseViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            viewModel.EnsureSupportMailto();
            viewModel.StartLiveCountdown();
        };
        Closed += (_, _) => viewModel.StopLiveCountdown();
    }

    /// <summary>Brings the window back in front, such as after a payment browser took the focus.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void OnContinueClick(object sender, RoutedEventArgs e) => Close();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.L && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            _viewModel.ToggleHiddenMenu();
            e.Handled = true;
        }
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            _viewModel.ToggleHiddenMenu();
        }
    }

    /// <summary>
    /// A state picked from the list is written to the view model here, not by a two-way binding,
    /// which would blank the state whenever the country's list is replaced.
    /// </summary>
    private void OnStateSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is RegionOption region)
        {
            _viewModel.State = region.Code;
        }
    }

    /// <summary>
    /// The support link reads the view model's e-mail on click, so it is the request on screen. A
    /// computer with no e-mail program gets a notice instead of an error that ends the host.
    /// </summary>
    private void OnSupportMailClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = _viewModel.SupportMailtoUri, UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            AppNoticeWindow.Show(_viewModel.ApplicationTitle,
                $"No e-mail program could open the request. Copy the request code or save a manual request, and send it to {_viewModel.SupportEmail}.", this);
        }
    }

    private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        if (e.Uri is not null)
        {
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
        }

        e.Handled = true;
    }
}
