/*
 * Shows installer progress in a window the user cannot close: each status line becomes a short
 * headline and an entry in a capped, auto-scrolling log. Both public methods may be called from
 * any thread and re-run themselves synchronously on the UI thread before touching controls. The
 * Closing handler cancels every close, the title-bar button included, until AllowCloseAndClose
 * sets the flag.
 */
using System;
using System.ComponentModel;
using MiKara.Services.Localization;
using System.Windows;

namespace MiKara;

/// <summary>
/// Fortschrittsfenster für die Demucs/CUDA-Installation.
/// </summary>
public partial class CudaSetupProgressWindow : Window
{
    /// <summary>
    /// Set only by AllowCloseAndClose; while false, OnClosing cancels every close.
    /// </summary>
    private bool _allowClose;
    private const int MaxDetailCharacters = 12000;

    public CudaSetupProgressWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    public void UpdateStatus(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateStatus(message));
            return;
        }

        if (string.IsNullOrWhiteSpace(message))
            return;

        var line = message.Trim();
        StatusText.Text = LocalizationService.TranslateRuntime(FriendlyStatus(line));

        // Trimmed before appending, so the log can pass 12000 by one line. At 12050 characters it
        // is cut to the last 8000, then the new line is added.
        if (DetailText.Text.Length > MaxDetailCharacters)
            DetailText.Text = DetailText.Text[^8000..];

        DetailText.Text += LocalizationService.TranslateRuntime(line) + Environment.NewLine;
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
            e.Cancel = true;
    }

    /// <summary>
    /// The first match wins, so a "Versuche PyTorch" line mentioning MB keeps its raw text plus the
    /// wait hint. Any line containing "MB" or "GB" counts as a download. Unmatched lines over 150
    /// characters are cut to 150 plus an ellipsis.
    /// </summary>
    private static string FriendlyStatus(string raw)
    {
        if (raw.Contains("Erzeuge private", StringComparison.OrdinalIgnoreCase))
            return "Private MiKara-Python-Umgebung wird erstellt …";

        if (raw.Contains("Aktualisiere pip", StringComparison.OrdinalIgnoreCase))
            return "Python-Paketverwaltung wird vorbereitet …";

        if (raw.Contains("Versuche PyTorch", StringComparison.OrdinalIgnoreCase))
            return $"{raw}  Download läuft – bitte warten …";

        if (raw.Contains("Downloading", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("MB", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("GB", StringComparison.OrdinalIgnoreCase))
            return "PyTorch/CUDA wird heruntergeladen …";

        if (raw.Contains("Installiere Demucs", StringComparison.OrdinalIgnoreCase))
            return "Demucs und Audio-Abhängigkeiten werden installiert …";

        if (raw.Contains("PyTorch-CUDA aktiv", StringComparison.OrdinalIgnoreCase))
            return "CUDA wurde aktiviert – Installation wird abgeschlossen …";

        if (raw.Contains("CUDA-Scan", StringComparison.OrdinalIgnoreCase))
            return "CUDA-Umgebung wird geprüft …";

        return raw.Length <= 150 ? raw : raw[..150] + " …";
    }
}
