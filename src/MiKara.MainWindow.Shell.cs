/*
 * Holds the keyboard focus test and the borderless fullscreen mode for the lyrics preview.
 * Entering fullscreen saves the window's style, resize mode, state and topmost flag, then
 * collapses every panel and zeroes its grid row or column so only the preview remains. Leaving
 * fullscreen restores the saved window values and the fixed layout sizes.
 */
using MiKara.Models;
using MiKara.Services.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiKara;

public partial class MainWindow
{
    /// <summary>
    /// Space is left to text boxes and combo boxes.
    /// </summary>
    private static bool IsTextInputFocused() => Keyboard.FocusedElement is TextBox or ComboBox;

    private void TogglePreviewFullscreen()
    {
        // The settings popup is closed first, because its target button is about to be hidden.
        TextSettingsPopup.IsOpen = false;

        if (!_isPreviewFullscreen)
        {
            _savedWindowStyle = WindowStyle;
            _savedResizeMode = ResizeMode;
            _savedWindowState = WindowState;
            _savedTopmost = Topmost;

            HeaderBorder.Visibility = Visibility.Collapsed;
            LeftPanel.Visibility = Visibility.Collapsed;
            RightPanel.Visibility = Visibility.Collapsed;
            TimelineBorder.Visibility = Visibility.Collapsed;
            FooterBorder.Visibility = Visibility.Collapsed;
            PreviewToolbar.Visibility = Visibility.Collapsed;
            PreviewToolbarRow.Height = new GridLength(0);
            HeaderRow.Height = new GridLength(0);
            FooterRow.Height = new GridLength(0);
            LeftColumn.Width = new GridLength(0);
            RightColumn.Width = new GridLength(0);
            TimelineRow.Height = new GridLength(0);
            MainContentGrid.Margin = new Thickness(0);
            PreviewBorder.Margin = new Thickness(0);
            PreviewBorder.Padding = new Thickness(0);
            PreviewBorder.CornerRadius = new CornerRadius(0);

            // Restore first, switch to the borderless fullscreen style, then maximize again.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;

            _isPreviewFullscreen = true;
            // Focus moves to the lyrics surface so its Escape and Space events work there.
            _lyricsGpu.Focus();
        }
        else
        {
            WindowState = WindowState.Normal;
            WindowStyle = _savedWindowStyle;
            ResizeMode = _savedResizeMode;
            Topmost = _savedTopmost;

            HeaderBorder.Visibility = Visibility.Visible;
            LeftPanel.Visibility = Visibility.Visible;
            RightPanel.Visibility = Visibility.Visible;
            TimelineBorder.Visibility = Visibility.Visible;
            FooterBorder.Visibility = Visibility.Visible;
            PreviewToolbar.Visibility = Visibility.Visible;
            PreviewToolbarRow.Height = GridLength.Auto;
            // These sizes repeat the XAML defaults and must be changed together with them.
            HeaderRow.Height = new GridLength(76);
            FooterRow.Height = new GridLength(96);
            LeftColumn.Width = new GridLength(230);
            RightColumn.Width = new GridLength(330);
            TimelineRow.Height = new GridLength(180);
            MainContentGrid.Margin = new Thickness(12);
            PreviewBorder.Margin = new Thickness(0, 0, 10, 10);
            PreviewBorder.Padding = new Thickness(12);
            PreviewBorder.CornerRadius = new CornerRadius(12);

            WindowState = _savedWindowState;
            _isPreviewFullscreen = false;
            // The timeline was collapsed, so its scroll range is recalculated.
            UpdateTimelineScrollRange();
        }
    }
}
