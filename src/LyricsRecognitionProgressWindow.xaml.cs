/*
 * Shows the progress of a long-running lyrics recognition job in a window that cannot be closed
 * until the caller allows it. Callers may report from any thread, because UpdateStatus and
 * AllowCloseAndClose first move onto the UI thread. Each message replaces the headline with a
 * short, friendlier status and is added to a capped log that scrolls to its end. The Closing
 * handler cancels every close until AllowCloseAndClose sets the flag, so the owner must call it
 * when the work ends.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MiKara.Services.Localization;

namespace MiKara;

public partial class LyricsRecognitionProgressWindow : Window
{
    /// <summary>
    /// Set only by AllowCloseAndClose; while it is false, OnClosing cancels every close, including
    /// one from the title bar.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Log length above which older text is dropped; trimming keeps only the last 9000 characters.
    /// </summary>
    private const int MaxDetailCharacters = 14000;

    public LyricsRecognitionProgressWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    public void UpdateStatus(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so the reporting thread waits until the UI has applied the
            // message.
            Dispatcher.Invoke(() => UpdateStatus(message));
            return;
        }

        // Blank messages change neither the headline nor the log.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var trimmed = message.Trim();
        StatusText.Text = LocalizationService.TranslateRuntime(FriendlyStatus(trimmed));

        // Trimming runs before the append, so a 14001-character log shrinks to 9000 characters and
        // then gets the new line.
        if (DetailText.Text.Length > MaxDetailCharacters)
        {
            DetailText.Text = DetailText.Text[^9000..];
        }

        // The log keeps the full message, while the headline gets the shortened form.
        DetailText.Text += LocalizationService.TranslateRuntime(trimmed) + Environment.NewLine;
        LogScroll.ScrollToEnd();
    }

    public void AllowCloseAndClose()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(AllowCloseAndClose);
            return;
        }

        _allowClose = true;
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Maps raw output lines to headline texts by substring, checked in order so the first match
    /// wins. Lines containing the completion word pass through unchanged. Any other unmatched line
    /// is cut to 160 characters plus an ellipsis.
    /// </summary>
    private static string FriendlyStatus(string raw)
    {
        if (raw.Contains("Whisper wird einmalig installiert", StringComparison.OrdinalIgnoreCase))
        {
            return "Whisper wird installiert …";
        }

        if (raw.Contains("Modell", StringComparison.OrdinalIgnoreCase) &&
            raw.Contains("vorbereitet", StringComparison.OrdinalIgnoreCase))
        {
            return "Whisper-Sprachmodell wird geladen – beim ersten Mal ggf. Download …";
        }

        if (raw.Contains("MIKARA_MODEL_LOADING", StringComparison.OrdinalIgnoreCase))
        {
            return "Whisper-Sprachmodell wird geladen …";
        }

        if (raw.Contains("MIKARA_TRANSCRIBING", StringComparison.OrdinalIgnoreCase))
        {
            return "Gesang wird auf der GPU analysiert …";
        }

        if (raw.Contains("Originaltext", StringComparison.OrdinalIgnoreCase) &&
            raw.Contains("ausgerichtet", StringComparison.OrdinalIgnoreCase))
        {
            return "Originaltext wird mit den erkannten Wortzeiten abgeglichen …";
        }

        if (raw.Contains("fertig", StringComparison.OrdinalIgnoreCase))
        {
            return raw;
        }

        if (raw.Contains("Downloading", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("MB", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("GB", StringComparison.OrdinalIgnoreCase))
        {
            return "Whisper-Modell wird heruntergeladen …";
        }

        return raw.Length > 160 ? raw[..160] + " …" : raw;
    }
}
