/*
 * Covers GPU detection and vocal separation. At startup the stem service scans for CUDA. If an
 * NVIDIA driver exists but only a CPU build is usable, it offers to prepare a private CUDA
 * environment, and every failure ends in a CPU fallback message. CreateKaraoke_Click splits the
 * original into vocal and instrumental files and switches playback to the instrumental. Unless the
 * project already has timed words, it then asks where the lyrics should come from and starts
 * recognition.
 */
using System;
using System.IO;
using System.Linq;
using MiKara.Models;
using MiKara.Services.Localization;
using MiKara.Services.Lyrics;
using MiKara.Services.Stems;
using System.Windows;

namespace MiKara;

public partial class MainWindow
{
    private async System.Threading.Tasks.Task ScanCudaOnStartupAsync()
    {
        try
        {
            AppendLog("CUDA-Scan beim Programmstart …");
            var progress = new Progress<string>(AppendLog);
            // Not cancellable, and it may install a support package when needed; progress goes to
            // the log.
            var scan = await _stems.ScanCudaAsync(progress, System.Threading.CancellationToken.None, installSupportPackageIfNeeded: true);

            if (scan.CudaAvailable)
            {
                AppendLog($"CUDA bereit: {scan.DeviceName} · Torch {scan.TorchVersion} · CUDA {scan.TorchCudaVersion}");
            }
            else
            {
                if (scan.NvidiaDriverFound)
                {
                    AppendLog("NVIDIA-GPU vorhanden, aber das gefundene PyTorch ist CPU-only.");
                    AppendLog("MiKara kann dafür eine eigene CUDA-Python-Umgebung anlegen, ohne MiStem oder das globale Python zu verändern.");

                    // Offered only when a driver is present; declining falls through to the CPU
                    // message.
                    var setupOffer = System.Windows.MessageBox.Show(
                        this,
                        LocalizationService.Get("Main.CudaSetupQuestion"),
                        LocalizationService.Get("Main.CudaSetupTitle"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (setupOffer == MessageBoxResult.Yes)
                    {
                        AppendLog("CUDA-Setup gestartet …");
                        var setupWindow = new CudaSetupProgressWindow
                        {
                            Owner = this
                        };
                        setupWindow.UpdateStatus("CUDA-Umgebung wird vorbereitet …");
                        setupWindow.Show();
                        // The window stays disabled for the whole setup and is re-enabled in
                        // finally, including on the early return after success.
                        IsEnabled = false;

                        try
                        {
                            var setupProgress = new Progress<string>(message =>
                            {
                                AppendLog(message);
                                setupWindow.UpdateStatus(message);
                            });

                            var setupScan = await _stems.PreparePrivateCudaEnvironmentAsync(setupProgress, System.Threading.CancellationToken.None);
                            if (setupScan.CudaAvailable)
                            {
                                setupWindow.UpdateStatus("CUDA bereit: " + setupScan.DeviceName);
                                AppendLog($"CUDA bereit: {setupScan.DeviceName} · Torch {setupScan.TorchVersion} · CUDA {setupScan.TorchCudaVersion}");
                                // Returning here skips the CPU fallback message; a setup that ends
                                // without CUDA falls through to it.
                                return;
                            }
                        }
                        finally
                        {
                            IsEnabled = true;
                            setupWindow.AllowCloseAndClose();
                            Activate();
                        }
                    }
                }

                AppendLog("CUDA nicht nutzbar – Karaoke-Trennung verwendet CPU.");
            }
        }
        catch (Exception ex)
        {
            // Errors from the scan or the setup are only logged; no dialog is shown at startup.
            AppendLog("CUDA-Scan/Setup fehlgeschlagen: " + ex.Message);
            AppendLog("Karaoke-Trennung fällt bei Bedarf auf CPU zurück.");
        }
    }
    private async void CreateKaraoke_Click(object sender, RoutedEventArgs e)
    {
        if (!_project.HasOriginal)
        {
            System.Windows.MessageBox.Show(this, LocalizationService.Get("Main.AudioNeeded"), "MiKara", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A second click while separating cancels the running job.
        if (_stemCts is not null)
        {
            _stemCts.Cancel();
            return;
        }

        try
        {
            _stemCts = new System.Threading.CancellationTokenSource();
            StemButton.Content = LocalizationService.Get("Main.SeparationCancel");
            // Each run writes into a fresh GUID folder under the local app data stem cache, so
            // runs never share output files.
            var workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiKara", "Cache", "Stems", Guid.NewGuid().ToString("N"));
            var progress = new Progress<string>(AppendLog);
            AppendLog("Starte Vocal-/Instrumental-Trennung …");
            var result = await _stems.SeparateVocalsAsync(_project.OriginalAudioPath, workDir, progress, _stemCts.Token);
            _project.InstrumentalAudioPath = result.InstrumentalPath;
            _project.VocalReferencePath = result.VocalPath;
            // A finished separation switches playback to the instrumental and stores that
            // preference in the project.
            _instrumentalActive = true;
            _project.Playback.PreferInstrumental = true;
            AppendLog(result.UsedCuda ? "Karaoke-Spur fertig (CUDA)." : "Karaoke-Spur fertig (CPU).");
            AppendLog("Instrumentalspur wird direkt als Wiedergabequelle geladen.");
            ApplyProjectToUi();
            LoadPreferredAudio();

            // Sits inside the same try, so a cancel or error during the lyric prompt is reported
            // like a separation failure.
            await PromptForLyricsSourceAfterSeparationAsync();
        }
        catch (OperationCanceledException)
        {
            AppendLog("Trennung abgebrochen.");
        }
        catch (Exception ex)
        {
            ShowError("Karaoke-Erstellung fehlgeschlagen", ex);
        }
        finally
        {
            // The cleanup restores the button label whatever happened.
            _stemCts?.Dispose();
            _stemCts = null;
            StemButton.Content = LocalizationService.Get("Main.CreateKaraoke");
        }
    }

    /// <summary>
    /// Asks for the lyric source after separation. It is skipped when any line already has words.
    /// Unknown or a closed dialog postpones the choice. Supplied text is cleaned, stored and
    /// aligned; otherwise the reference text is cleared and automatic recognition runs.
    /// </summary>
    private async System.Threading.Tasks.Task PromptForLyricsSourceAfterSeparationAsync()
    {
        // Do not ask unconditionally when a project already has complete lyric timing.
        if (_project.Lines.Any(line => line.Words.Count > 0))
        {
            AppendLog("Textauswahl übersprungen: Projekt enthält bereits Text mit Wortzeitmarken.");
            return;
        }

        var chooser = new LyricsSourceChoiceWindow { Owner = this };
        var accepted = chooser.ShowDialog();
        if (accepted != true || chooser.SelectedMode == LyricsAcquisitionMode.Unknown)
        {
            AppendLog("Textauswahl: später festlegen.");
            return;
        }

        if (chooser.SelectedMode == LyricsAcquisitionMode.SuppliedText)
        {
            var paste = new LyricsPasteWindow(_project.ReferenceLyricsText) { Owner = this };
            if (paste.ShowDialog() == true)
            {
                _project.ReferenceLyricsText = NormalizeLyricsText(paste.LyricsText);
                _project.LyricsMode = LyricsAcquisitionMode.SuppliedText;

                // NormalizeLyricsText joins with the platform newline (\r\n on Windows), so
                // splitting on \n with TrimEntries still counts the lines correctly.
                var userLines = _project.ReferenceLyricsText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
                var userWords = Regex.Matches(_project.ReferenceLyricsText, @"\S+").Count;
                AppendLog($"Originaltext übernommen: {userLines} Zeilen · {userWords} Wörter.");
                AppendLog("MiKara richtet den Originaltext jetzt gegen die isolierte Gesangsspur aus.");
                // No previous lines are passed here, so the recogniser's voice roles are kept.
                await StartLyricsRecognitionAsync();
            }
            else
            {
                AppendLog("Texteingabe abgebrochen.");
            }
            return;
        }

        _project.LyricsMode = LyricsAcquisitionMode.AutomaticRecognition;
        _project.ReferenceLyricsText = string.Empty;
        AppendLog("Texterkennung: automatisch aus der isolierten Gesangsspur gewählt.");
        await StartLyricsRecognitionAsync();
    }

}
