/*
 * Turns the isolated vocal stem into timed lyric lines and lets the user edit them.
 * StartLyricsRecognitionAsync runs the recogniser and can regroup its words into the user's own
 * line breaks (EnforceReferenceLineBlocks). It also carries voice roles over from the previous
 * timing (TransferVoiceRolesAfterResync) before replacing _project.Lines. ReindexLyrics then
 * restores the index and text invariants that every path relies on. The editor, the timeline and
 * FindCurrentLineIndex all work in lyric time, which is player time plus the global offset.
 * CleanPastedLyricLine and NormalizeLyricsText strip pasted markup before text is used as a
 * reference.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MiKara.Models;
using MiKara.Services.Lyrics;
using System.Windows;

namespace MiKara;

public partial class MainWindow
{
    /// <summary>
    /// preserveVoiceFrom is a copy of the old lines whose voice roles should survive the new
    /// timing; null or empty keeps the recogniser's roles.
    /// </summary>
    private async System.Threading.Tasks.Task StartLyricsRecognitionAsync(System.Collections.Generic.IReadOnlyList<Models.LyricLine>? preserveVoiceFrom = null)
    {
        if (string.IsNullOrWhiteSpace(_project.VocalReferencePath) || !File.Exists(_project.VocalReferencePath))
        {
            System.Windows.MessageBox.Show(this, LocalizationService.Get("Main.VocalsNeeded"), LocalizationService.Get("LyricsProgress.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A second call while a run is active cancels it and returns; the running call's finally
        // block clears _lyricsCts.
        if (_lyricsCts is not null)
        {
            _lyricsCts.Cancel();
            return;
        }

        _lyricsCts = new System.Threading.CancellationTokenSource();
var wait = new LyricsRecognitionProgressWindow { Owner = this };
        wait.UpdateStatus("Isolierte Gesangsspur wird vorbereitet …");
        wait.Show();
        // The whole window is disabled during recognition and re-enabled in finally, whatever the
        // outcome.
        IsEnabled = false;

        try
        {
// Reference text is passed only in SuppliedText mode; otherwise the recogniser works from the
// audio alone.
var reference = _project.LyricsMode == LyricsAcquisitionMode.SuppliedText ? _project.ReferenceLyricsText : null;
            var progress = new Progress<string>(message =>
            {
                AppendLog(message);
                wait.UpdateStatus(message);
            });
            AppendLog("Texterkennung gestartet: isolierte Vocalspur wird analysiert …");
            var result = await _lyricsRecognizer.RecognizeAsync(_project.VocalReferencePath, reference, progress, _lyricsCts.Token);
            // The order matters. Blocks are regrouped first, which resets every voice to Mixed.
            // Roles are then transferred onto the final lines, and only after that is the project
            // updated.
            if (!string.IsNullOrWhiteSpace(reference) && EnforceReferenceLineBlocks(reference, result.Lines))
                AppendLog("Textstruktur übernommen: jede Zeile aus dem Texteditor ist jetzt ein eigener Timeline-Block.");
            if (preserveVoiceFrom is not null && preserveVoiceFrom.Count > 0)
                TransferVoiceRolesAfterResync(preserveVoiceFrom, result.Lines);
            _project.Lines = result.Lines;
            // ReindexLyrics rewrites each line's Text from its words and renumbers everything.
            ReindexLyrics();
            ApplyProjectToUi();
            AppendLog($"Texterkennung übernommen: {result.Lines.Count} Zeilen · {result.Lines.Sum(l => l.Words.Count)} Wörter · {result.Language} · Whisper {result.ModelName} · {(result.UsedCuda ? "CUDA" : "CPU")}");
            if (result.ReferenceWordCount > 0)
                AppendLog($"Originaltext-Abgleich: {result.DirectlyMatchedReferenceWords}/{result.ReferenceWordCount} Wörter direkt erkannt; fehlende Zeiten wurden zwischen sicheren Treffern interpoliert.");
            wait.UpdateStatus("Texterkennung abgeschlossen.");
        }
        catch (OperationCanceledException)
        {
            AppendLog("Texterkennung abgebrochen.");
        }
        catch (Exception ex)
        {
            ShowError("Texterkennung fehlgeschlagen", ex);
        }
        finally
        {
            IsEnabled = true;
            wait.AllowCloseAndClose();
            Activate();
            _lyricsCts?.Dispose();
            _lyricsCts = null;
        }
    }

    private void EditLyrics_Click(object sender, RoutedEventArgs e)
    {
        OpenLyricsEditor(FindCurrentLineIndex());
    }

    /// <summary>
    /// Does nothing without lines. Playback is paused while the modal editor is open. Accepting
    /// returns before the resume step at the end, so only a cancelled edit resumes playback.
    /// </summary>
    private async void OpenLyricsEditor(int initialLineIndex)
    {
        if (_project.Lines.Count == 0)
        {
            System.Windows.MessageBox.Show(this, LocalizationService.Get("Main.LyricsNeeded"), LocalizationService.Get("LyricsEditor.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var resumeAfterEdit = _player.IsPlaying;
        if (resumeAfterEdit)
            _player.Pause();

        var editor = new LyricsEditorWindow(_project.Lines, Math.Clamp(initialLineIndex, 0, _project.Lines.Count - 1))
        {
            Owner = this
        };
        // Seeks from the editor arrive in lyric time; they are converted to player time, clamped
        // at 0, and playback starts.
        editor.SeekRequested += lyricTimeMs =>
        {
            EnsureAudioLoaded();
            if (!_player.IsLoaded)
                return;
            var playerPosition = Math.Max(0, lyricTimeMs - _project.Playback.GlobalLyricOffsetMs);
            _player.Seek(TimeSpan.FromMilliseconds(playerPosition));
            _player.Play();
        };

        // An empty edited list counts as a cancel. Accepted text becomes the new reference and
        // switches the mode to SuppliedText, so a later sync aligns against the edited wording.
        if (editor.ShowDialog() == true && editor.EditedLines is { Count: > 0 })
        {
            _project.Lines = editor.EditedLines;
            ReindexLyrics();
            _project.ReferenceLyricsText = string.Join(Environment.NewLine, _project.Lines.Select(l => l.Text));
            _project.LyricsMode = LyricsAcquisitionMode.SuppliedText;
            ApplyProjectToUi();
            AppendLog($"Textkorrektur übernommen: {_project.Lines.Count} Zeilen · {_project.Lines.Sum(l => l.Words.Count)} Wörter.");

            if (editor.SynchronizeAfterAccept)
            {
                // The snapshot is taken before recognition replaces _project.Lines, so voice roles
                // can be mapped from the edited timing.
                var currentTimedLines = _project.Lines.ToList();
                AppendLog("Text übernommen und bewusste Gesangs-Synchronisation gestartet.");
                await StartLyricsRecognitionAsync(currentTimedLines);
            }
            else
            {
                AppendLog("Manueller Text übernommen. Vorhandene Timeline-Zeiten und Spurzuordnungen bleiben erhalten.");
                AppendLog("Für eine neue Ausrichtung bitte 'Text übernehmen und synchronisieren' oder 'Text synchronisieren / Erkennen' verwenden.");
            }
            return;
        }

        if (resumeAfterEdit && _player.IsLoaded)
            _player.Play();
    }

    /// <summary>
    /// Returns the line playing at the current lyric time, or else the next upcoming line. Lines
    /// without words are skipped, and a line ends where the next worded line starts. Example: with
    /// starts 1000, 5000 and 9000, now 6000 gives index 1, now 500 gives 0, and anything after 9000
    /// gives 2. An empty project returns 0.
    /// </summary>
    private int FindCurrentLineIndex()
    {
        if (_project.Lines.Count == 0)
            return 0;

        var now = GetLyricPositionMs();

        // Prefer the actual active lyric block at the playback position.
        for (var i = 0; i < _project.Lines.Count; i++)
        {
            var line = _project.Lines[i];
            if (line.Words.Count == 0)
                continue;

            var lineEnd = double.PositiveInfinity;
            for (var next = i + 1; next < _project.Lines.Count; next++)
            {
                if (_project.Lines[next].Words.Count > 0)
                {
                    lineEnd = _project.Lines[next].StartMs;
                    break;
                }
            }

            if (now < line.StartMs)
                return i;
            if (now >= line.StartMs && now < lineEnd)
                return i;
        }

        // Reached only when no line has words, because the last worded line never ends; the last
        // index is returned.
        return _project.Lines.Count - 1;
    }

    /// <summary>
    /// Invariant after every change of Lines: Index equals the position, Text equals the words
    /// joined by single spaces, and GlobalIndex counts words across all lines. Example: lines of 3
    /// and 2 words get global indices 0–2 and 3–4.
    /// </summary>
    private void ReindexLyrics()
    {
        var global = 0;
        for (var i = 0; i < _project.Lines.Count; i++)
        {
            var line = _project.Lines[i];
            line.Index = i;
            line.Text = string.Join(" ", line.Words.Select(w => w.Text));
            foreach (var word in line.Words)
                word.GlobalIndex = global++;
        }
    }

    /// <summary>
    /// Rebuilds recognizedLines in place so that each non-empty pasted line becomes one block with
    /// exactly its tokens, timed by spreading the recognised words evenly over the user's words.
    /// Returns false and leaves the list untouched when there is nothing to map or the structure
    /// already matches token for token.
    /// </summary>
    private static bool EnforceReferenceLineBlocks(string referenceText, List<Models.LyricLine> recognizedLines)
    {
        if (string.IsNullOrWhiteSpace(referenceText) || recognizedLines.Count == 0)
            return false;

        // The user supplied lyric block is authoritative. Preserve intentionally pasted
        // one-word blocks instead of regrouping them to match the recogniser's line breaks.
        var userLines = referenceText
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(CleanPastedLyricLine)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        var userTokens = userLines
            .Select(line => Regex.Matches(line, @"\S+").Cast<Match>()
                .Select(match => match.Value)
                .ToList())
            .Where(tokens => tokens.Count > 0)
            .ToList();

        if (userTokens.Count == 0)
            return false;

        // The same line count with identical tokens per line (ordinal compare) means no regrouping
        // is needed.
        if (recognizedLines.Count == userTokens.Count)
        {
            var alreadySameStructure = true;
            for (var i = 0; i < userTokens.Count; i++)
            {
                if (recognizedLines[i].Words.Count != userTokens[i].Count ||
                    !recognizedLines[i].Words.Select(word => word.Text).SequenceEqual(userTokens[i], StringComparer.Ordinal))
                {
                    alreadySameStructure = false;
                    break;
                }
            }

            if (alreadySameStructure)
                return false;
        }

        // The timing source is every recognised word in time order, regardless of which line it
        // was in.
        var timedWords = recognizedLines
            .SelectMany(line => line.Words)
            .OrderBy(word => word.StartMs)
            .ThenBy(word => word.EndMs)
            .ToList();

        if (timedWords.Count == 0)
            return false;

        var totalUserWords = userTokens.Sum(tokens => tokens.Count);
        if (totalUserWords == 0)
            return false;

        // Each rebuilt word lasts at least 60 ms, even where interpolation would make it shorter
        // or negative.
        const double minimumWordMs = 60.0;
        var rebuilt = new List<Models.LyricLine>(userTokens.Count);
        var globalWordIndex = 0;

        for (var lineIndex = 0; lineIndex < userTokens.Count; lineIndex++)
        {
            var tokens = userTokens[lineIndex];
            // Rebuilt lines all start as Mixed; the caller restores voices afterwards when it has
            // old lines.
            var line = new Models.LyricLine
            {
                Index = lineIndex,
                Text = string.Join(" ", tokens),
                Voice = VocalRole.Mixed
            };

            foreach (var token in tokens)
            {
                // User word k maps to position k·(timed−1)/(user−1) in the timed list and blends
                // the start and end times of its two neighbours. Example: 4 user words over 3
                // timed words give positions 0, 0.67, 1.33 and 2, so word 1 starts at start0 +
                // 0.67·(start1 − start0). A single user word maps to the first timed word.
                var mapped = totalUserWords <= 1
                    ? 0d
                    : globalWordIndex * (timedWords.Count - 1d) / (totalUserWords - 1d);
                var left = Math.Clamp((int)Math.Floor(mapped), 0, timedWords.Count - 1);
                var right = Math.Clamp((int)Math.Ceiling(mapped), 0, timedWords.Count - 1);
                var blend = mapped - left;
                var leftWord = timedWords[left];
                var rightWord = timedWords[right];
                var start = leftWord.StartMs + ((rightWord.StartMs - leftWord.StartMs) * blend);
                var end = leftWord.EndMs + ((rightWord.EndMs - leftWord.EndMs) * blend);
                end = Math.Max(start + minimumWordMs, end);

                // A word stays locked only when both of its source words were locked.
                line.Words.Add(new Models.LyricWord
                {
                    Text = token,
                    StartMs = start,
                    EndMs = end,
                    Locked = leftWord.Locked && rightWord.Locked
                });
                globalWordIndex++;
            }

            rebuilt.Add(line);
        }

        // The caller's own list object is mutated, so result.Lines carries the rebuild.
        recognizedLines.Clear();
        recognizedLines.AddRange(rebuilt);
        return true;
    }

    /// <summary>
    /// Converts lyric time back to player time, clamps it into [0, length] and seeks. The slider is
    /// left alone while the user is dragging it.
    /// </summary>
    private void SeekFromTimeline(double lyricTimeMs)
    {
        EnsureAudioLoaded();
        if (!_player.IsLoaded)
            return;
        var playerPosition = lyricTimeMs - _project.Playback.GlobalLyricOffsetMs;
        playerPosition = Math.Max(0, playerPosition);
        if (_player.TotalTime > TimeSpan.Zero)
            playerPosition = Math.Min(playerPosition, _player.TotalTime.TotalMilliseconds);
        _player.Seek(TimeSpan.FromMilliseconds(playerPosition));
        if (!_draggingPosition)
        {
            PositionSlider.Maximum = Math.Max(1, _player.TotalTime.TotalSeconds);
            PositionSlider.Value = Math.Clamp(playerPosition / 1000.0, PositionSlider.Minimum, PositionSlider.Maximum);
            PositionText.Text = FormatTime(TimeSpan.FromMilliseconds(playerPosition));
        }
        // Keeps the seek target visible in the timeline.
        _timelineGpu.EnsureTimeVisible(lyricTimeMs, 0.9);
    }

    /// <summary>
    /// Copies voice roles onto re-timed lines. Each target line takes the role of the old line with
    /// the largest time overlap; overlaps within 0.1 ms count as a tie, and the closer centre wins.
    /// Without overlap, a match still counts if the centres are at most 1800 ms apart; otherwise
    /// the old line at the same index is used, if one exists. Example: a new line at 10000–14000
    /// that overlaps old lines by 500 and 3000 ms takes the second line's role.
    /// </summary>
    private static void TransferVoiceRolesAfterResync(IReadOnlyList<Models.LyricLine> source, List<Models.LyricLine> target)
    {
        var sourceLines = source.Where(l => l.Words.Count > 0).ToList();
        if (sourceLines.Count == 0)
            return;

        for (var i = 0; i < target.Count; i++)
        {
            var line = target[i];
            if (line.Words.Count == 0)
                continue;

            Models.LyricLine? best = null;
            var bestOverlap = -1d;
            var bestDistance = double.MaxValue;
            var targetCenter = (line.StartMs + line.EndMs) * 0.5;

            foreach (var previous in sourceLines)
            {
                var overlap = Math.Max(0, Math.Min(line.EndMs, previous.EndMs) - Math.Max(line.StartMs, previous.StartMs));
                var previousCenter = (previous.StartMs + previous.EndMs) * 0.5;
                var distance = Math.Abs(targetCenter - previousCenter);

                if (overlap > bestOverlap + 0.1 || (Math.Abs(overlap - bestOverlap) <= 0.1 && distance < bestDistance))
                {
                    best = previous;
                    bestOverlap = overlap;
                    bestDistance = distance;
                }
            }

            if (best is not null && (bestOverlap > 0 || bestDistance <= 1800))
            {
                line.Voice = best.Voice;
                continue;
            }

            // Fallback for longer edited/typed text: keep the old relative section structure.
            if (i < source.Count)
                line.Voice = source[i].Voice;
        }
    }

    /// <summary>
    /// A project with no chosen mode picks SuppliedText when reference text exists and automatic
    /// recognition otherwise. Existing lines are copied so their voices can be carried over.
    /// </summary>
    private async void RecognizeLyrics_Click(object sender, RoutedEventArgs e)
    {
        if (_project.LyricsMode == LyricsAcquisitionMode.Unknown)
            _project.LyricsMode = string.IsNullOrWhiteSpace(_project.ReferenceLyricsText)
                ? LyricsAcquisitionMode.AutomaticRecognition
                : LyricsAcquisitionMode.SuppliedText;

        var currentTimedLines = _project.Lines.Count > 0 ? _project.Lines.ToList() : null;
        AppendLog("Manuelle Text-Synchronisation gestartet. Bestehende Stimmenzuordnungen werden nach Möglichkeit übernommen.");
        await StartLyricsRecognitionAsync(currentTimedLines);
    }

    /// <summary>
    /// Used for pasted text: cleans each line, drops lines that end up empty, and joins the rest
    /// with the platform newline.
    /// </summary>
    private static string NormalizeLyricsText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var cleanedLines = text
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.None)
            .Select(CleanPastedLyricLine)
            .Where(line => line.Length > 0);

        return string.Join(Environment.NewLine, cleanedLines);
    }

    /// <summary>
    /// Decodes HTML entities, removes bracketed tags, strips bold and underline markers, and
    /// collapses whitespace. Example: "[Chorus] **Hello**  world!" becomes "Hello world!", while
    /// "[Intro]" or "..." becomes empty.
    /// </summary>
    private static string CleanPastedLyricLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return string.Empty;

        var cleaned = System.Net.WebUtility.HtmlDecode(line);
        cleaned = Regex.Replace(cleaned, @"\[[^\]\r\n]*\]", " ");
        cleaned = cleaned.Replace("**", " ").Replace("__", " ");
        cleaned = Regex.Replace(cleaned.Trim(), @"\s+", " ");

        // Do not send pure punctuation to the recogniser as a lyric token.
        if (!cleaned.Any(char.IsLetterOrDigit))
            return string.Empty;

        return cleaned;
    }
}
