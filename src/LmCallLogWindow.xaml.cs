/*
 * Shows License Manager client calls as a list, newest first, built on opening and rebuilt on each
 * Refresh click.
 */
using System.Windows;

namespace DALRIRIO.Licensing;

/// <summary>Lists the License Manager client's recent calls, newest first.</summary>
public partial class LmCallLogWindow : Window
{
    public LmCallLogWindow()
    {
        InitializeComponent();
        Refresh();
    }

    /// <summary>
    /// ToList takes a copy, so calls made later appear only after the next Refresh.
    /// </summary>
    private void Refresh() => Calls.ItemsSource = LicenseManagerClient.CallLog.Reverse().ToList();

    private void OnRefreshClick(object sender, RoutedEventArgs e) => Refresh();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
