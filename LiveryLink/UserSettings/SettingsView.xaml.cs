/*
 * Code-behind for the settings view. It keeps the download speed limit box numeric by rejecting
 * typed text that contains non-digits and by blocking the space key. Theme changes run the view
 * model's command only when the DataContext is a SettingsViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using LiveryLink.Core;

namespace LiveryLink.UserSettings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    [GeneratedRegex("[^0-9]+")]
    private static partial Regex NonDigitRegex();

    /// <summary>
    /// Marking the event handled drops the typed characters, so typing 5 is kept and typing a is
    /// discarded.
    /// </summary>
    private void DownloadSpeedLimitTextBox_NumberValidation(object sender, TextCompositionEventArgs e)
    {
        Regex regex = NonDigitRegex();
        e.Handled = regex.IsMatch(e.Text);
    }

    private void Theme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        (DataContext as SettingsViewModel)?.ThemeChangedCommand.Execute(null);
    }

    private void DownloadSpeedLimitTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = e.Key == Key.Space;
    }
}
