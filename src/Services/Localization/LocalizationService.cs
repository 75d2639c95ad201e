/*
 * Switches the running WPF application between German and English and translates German runtime
 * messages into English. SetLanguage normalizes the requested language, swaps the merged string
 * dictionary in the application resources, updates the default UI culture and then raises
 * LanguageChanged. Get and Format read texts by resource key from whatever dictionary is currently
 * merged. TranslateRuntime handles messages that carry German wording instead of a key: it
 * rewrites known German phrases through a replacement table and two regular expressions, and only
 * while English is active. All state is static and shared across the process, with CurrentLanguage
 * as the single switch the other members read.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace MiKara.Services.Localization;

/// <summary>
/// Zentrale Ressourcenverwaltung fuer German/English.
///
/// Alle sichtbaren Texte werden ueber WPF-DynamicResources aus
/// Resources/Strings.*.xaml geladen. Das ermoeglicht einen sofortigen
/// Sprachwechsel ohne Neustart. Dynamische Logmeldungen aus den Services
/// behalten ihre original-deutschen Schlüssel und werden fuer Englisch uebersetzt.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Pairs of German phrase and English replacement used by TranslateRuntime. The order here does
    /// not matter, because TranslateRuntime sorts the pairs by German length on every call. Full
    /// sentences are therefore rewritten before the short fragments at the end of the list can
    /// touch them. Matching is plain case-insensitive substring matching, so a short fragment also
    /// matches inside any longer word or phrase that no longer entry has already replaced. Keep
    /// this in mind when adding entries.
    /// </summary>
    private static readonly (string German, string English)[] RuntimeReplacements =
    {
        ("Karaoke-GPU aktiv · WPF/OpenGL ", "Karaoke GPU active · WPF/OpenGL "),
        ("Karaoke-GPU FEHLER:", "Karaoke GPU ERROR:"),
        ("Isolierte Gesangsspur wird vorbereitet …", "Preparing isolated vocal track …"),
        ("Whisper-Sprachmodell wird geladen …", "Loading Whisper language model …"),
        ("CUDA-Umgebung wird vorbereitet …", "Preparing CUDA environment …"),
        ("CUDA bereit:", "CUDA ready:"),
        ("Tools: FFmpeg + FFprobe gefunden", "Tools: FFmpeg + FFprobe found"),
        ("Whisper-Sprachmodell wird geladen – beim ersten Mal ggf. Download …", "Loading Whisper language model – the first run may require a download …"),
        ("Gesang wird auf der GPU analysiert …", "Analyzing vocals on the GPU …"),
        ("Originaltext wird mit den erkannten Wortzeiten abgeglichen …", "Aligning original lyrics with the recognized word timings …"),
        ("Whisper-Modell wird heruntergeladen …", "Downloading Whisper model …"),
        ("Private MiKara-Python-Umgebung wird erstellt …", "Creating private MiKara Python environment …"),
        ("Python-Paketverwaltung wird vorbereitet …", "Preparing Python package manager …"),
        ("Download läuft – bitte warten …", "Download in progress – please wait …"),
        ("Demucs und Audio-Abhängigkeiten werden installiert …", "Installing Demucs and audio dependencies …"),
        ("CUDA wurde aktiviert – Installation wird abgeschlossen …", "CUDA is active – finishing installation …"),
        ("CUDA-Umgebung wird geprüft …", "Checking CUDA environment …"),
        ("MiKara kann dafür eine eigene CUDA-Python-Umgebung anlegen, ohne MiStem oder das globale Python zu verändern.", "MiKara can create its own CUDA Python environment without changing MiStem or the global Python installation."),
        ("NVIDIA-GPU vorhanden, aber das gefundene PyTorch ist CPU-only.", "NVIDIA GPU found, but the detected PyTorch build is CPU-only."),
        ("KFN verwendet eine externe Audiodatei. Die referenzierte Datei wurde nicht automatisch gefunden.", "KFN uses an external audio file. The referenced file was not found automatically."),
        ("KFN wurde ohne Audiospur geladen. Text und Timing bleiben erhalten; für die Wiedergabe die KFN bitte erneut importieren und die externe Audiodatei auswählen.", "KFN was loaded without audio. Lyrics and timing are preserved; for playback, import the KFN again and choose the external audio file."),
        ("Audio geladen. Als Nächstes kann 'Gesang trennen / Karaoke' verwendet werden.", "Audio loaded. You can now use 'Separate vocals / Karaoke'."),
        ("Instrumentalspur wird direkt als Wiedergabequelle geladen.", "The instrumental track is loaded directly as the playback source."),
        ("Textauswahl übersprungen: Projekt enthält bereits Text mit Wortzeitmarken.", "Lyrics selection skipped: the project already contains lyrics with word timestamps."),
        ("MiKara richtet den Originaltext jetzt gegen die isolierte Gesangsspur aus.", "MiKara is now aligning the original lyrics to the isolated vocal track."),
        ("Texterkennung: automatisch aus der isolierten Gesangsspur gewählt.", "Lyrics recognition: automatic recognition from the isolated vocal track selected."),
        ("Textstruktur übernommen: jede Zeile aus dem Texteditor ist jetzt ein eigener Timeline-Block.", "Lyrics structure applied: every line from the editor is now its own timeline block."),
        ("Manueller Text übernommen. Vorhandene Timeline-Zeiten und Spurzuordnungen bleiben erhalten.", "Manual lyrics applied. Existing timeline timings and track assignments are preserved."),
        ("Für eine neue Ausrichtung bitte 'Text übernehmen und synchronisieren' oder 'Text synchronisieren / Erkennen' verwenden.", "For a new alignment, use 'Apply lyrics and sync' or 'Sync / recognize lyrics'."),
        ("Manuelle Text-Synchronisation gestartet. Bestehende Stimmenzuordnungen werden nach Möglichkeit übernommen.", "Manual lyrics synchronization started. Existing voice assignments are preserved where possible."),
        ("Eingang kann während einer laufenden Aufnahme nicht gewechselt werden.", "The input cannot be changed while a recording is running."),
        ("Der vorherige Take wird noch gespeichert.", "The previous take is still being saved."),
        ("Der trockene Gesangstake bleibt erhalten und wird als Take übernommen.", "The dry vocal take is preserved and used as the take."),
        ("Wiedergabequelle nach Aufnahme konnte nicht wiederhergestellt werden:", "Playback source could not be restored after recording:"),
        ("Titelende erreicht – Gesangsaufnahme wird automatisch gestoppt.", "End of song reached – vocal recording is stopping automatically."),
        ("Gesangsspur in der Timeline geändert.", "Vocal track changed in the timeline."),
        ("Timeline-Bearbeitung übernommen.", "Timeline edit applied."),
        ("CUDA-Scan beim Programmstart …", "CUDA scan at startup …"),
        ("CUDA-Setup gestartet …", "CUDA setup started …"),
        ("CUDA nicht nutzbar – Karaoke-Trennung verwendet CPU.", "CUDA is not available – karaoke separation will use the CPU."),
        ("Speichern fehlgeschlagen", "Save failed"),
        ("Öffnen fehlgeschlagen", "Open failed"),
        ("Karaoke-Erstellung fehlgeschlagen", "Karaoke creation failed"),
        ("Texterkennung fehlgeschlagen", "Lyrics recognition failed"),
        ("Mikrofoneingang konnte nicht gewechselt werden", "Microphone input could not be changed"),
        ("Mikrofon konnte nicht gestartet werden", "Microphone could not be started"),
        ("Aufnahme konnte nicht gestartet werden", "Recording could not be started"),
        ("CUDA-Scan/Setup fehlgeschlagen:", "CUDA scan/setup failed:"),
        ("Karaoke-Trennung fällt bei Bedarf auf CPU zurück.", "Karaoke separation will fall back to the CPU if needed."),
        ("KFN wird analysiert …", "Analyzing KFN …"),
        ("Externe KFN-Audiospur geladen:", "External KFN audio track loaded:"),
        ("KFN-Audiospur gefunden:", "KFN audio track found:"),
        ("KFN importiert:", "KFN imported:"),
        ("Projekt gespeichert:", "Project saved:"),
        ("MiKara-Projekt geöffnet.", "MiKara project opened."),
        ("Starte Vocal-/Instrumental-Trennung …", "Starting vocal/instrumental separation …"),
        ("Karaoke-Spur fertig", "Karaoke track ready"),
        ("Trennung abgebrochen.", "Separation canceled."),
        ("Textauswahl: später festlegen.", "Lyrics selection: decide later."),
        ("Originaltext übernommen:", "Original lyrics applied:"),
        ("Texteingabe abgebrochen.", "Lyrics entry canceled."),
        ("Texterkennung gestartet: isolierte Vocalspur wird analysiert …", "Lyrics recognition started: analyzing the isolated vocal track …"),
        ("Texterkennung übernommen:", "Lyrics recognition applied:"),
        ("Originaltext-Abgleich:", "Original lyrics alignment:"),
        ("Texterkennung abgebrochen.", "Lyrics recognition canceled."),
        ("Textkorrektur übernommen:", "Lyrics correction applied:"),
        ("Text übernommen und bewusste Gesangs-Synchronisation gestartet.", "Lyrics applied and vocal synchronization started."),
        ("Mikrofoneingang gewechselt:", "Microphone input changed:"),
        ("Mikrofon aktiv:", "Microphone active:"),
        ("Aufnahmeordner:", "Recording folder:"),
        ("Gesangsaufnahme gestartet:", "Vocal recording started:"),
        ("Mix konnte nicht gerendert werden:", "Mix could not be rendered:"),
        ("Trockener Gesangs-Take gespeichert:", "Dry vocal take saved:"),
        ("Take gespeichert:", "Take saved:"),
        ("CUDA-Scan: Suche NVIDIA-Treiber und Python/PyTorch-Umgebungen …", "CUDA scan: searching for NVIDIA drivers and Python/PyTorch environments …"),
        ("CUDA-Scan: Keine verwendbare Python/PyTorch-Umgebung gefunden.", "CUDA scan: no usable Python/PyTorch environment found."),
        ("CUDA-Scan: NVIDIA-GPU gefunden, aber keine Python/PyTorch-Umgebung meldet torch.cuda.is_available() = True.", "CUDA scan: NVIDIA GPU found, but no Python/PyTorch environment reports torch.cuda.is_available() = True."),
        ("CUDA-Setup: Erzeuge private MiKara-Python-Umgebung …", "CUDA setup: creating private MiKara Python environment …"),
        ("CUDA-Setup: Private MiKara-Python-Umgebung gefunden.", "CUDA setup: private MiKara Python environment found."),
        ("CUDA-Setup: Aktualisiere pip …", "CUDA setup: updating pip …"),
        ("CUDA-Setup: Installiere Demucs + SoundFile in der privaten Umgebung …", "CUDA setup: installing Demucs + SoundFile in the private environment …"),
        ("Demucs: Trenne Gesang und Instrumental …", "Demucs: separating vocals and instrumental …"),
        ("Python/Demucs/SoundFile geprüft.", "Python/Demucs/SoundFile checked."),
        ("FFmpeg: Erzeuge sauberes 44,1-kHz-Stereo-WAV für die KI …", "FFmpeg: creating a clean 44.1 kHz stereo WAV for AI …"),
        ("Gesangs-Take wird vorbereitet …", "Preparing vocal take …"),
        ("Nur-Gesang-Aufnahme wird gerendert …", "Rendering voice-only recording …"),
        ("Aufnahme fertig gespeichert.", "Recording saved."),
        ("MP3-Aufnahme fertig gespeichert.", "MP3 recording saved."),
        ("Texterkennung: keine CUDA-Python-Umgebung gefunden – CPU-Fallback.", "Lyrics recognition: no CUDA Python environment found – CPU fallback."),
        ("Texterkennung: OpenAI Whisper ist installiert.", "Lyrics recognition: OpenAI Whisper is installed."),
        ("Texterkennung: OpenAI Whisper wird einmalig installiert …", "Lyrics recognition: OpenAI Whisper is being installed once …"),
        ("Originaltext: erkannte Wortzeiten werden gegen den eingefügten Text ausgerichtet …", "Original lyrics: aligning recognized word timings to the supplied lyrics …"),
        ("Automatische Erkennung: Textzeilen werden aus den erkannten Wortzeiten aufgebaut …", "Automatic recognition: building lyric lines from recognized word timings …"),
        ("Beim ersten Start wird das Sprachmodell einmalig heruntergeladen. Danach bleibt es lokal gespeichert.", "On the first run, the language model is downloaded once and then kept locally."),
        ("project.json fehlt in der .mika-Datei.", "project.json is missing from the .mika file."),
        ("Ungültige MiKara-Projektdatei.", "Invalid MiKara project file."),
        ("Die Datei besitzt keinen KFNB-Dateikopf.", "The file does not contain a KFNB header."),
        ("KFN-Headerende (ENDH) nicht gefunden.", "KFN header end (ENDH) was not found."),
        ("Ungültiger Dateiname in der KFN-Dateitabelle.", "Invalid file name in the KFN file table."),
        ("Song.ini wurde im KFN-Container nicht gefunden.", "Song.ini was not found in the KFN container."),
        ("Unerwartetes KFN-Dateiende.", "Unexpected end of KFN file."),
        ("Die KFN-Datei enthält keine eingebettete Audiodatei.", "The KFN file contains no embedded audio file."),
        ("Song.ini: Wörter ohne Zeitmarken wurden ausgelassen:", "Song.ini: words without timestamps were left out:"),
        ("Versuche PyTorch", "Trying PyTorch"),
        ("PyTorch-CUDA aktiv", "PyTorch CUDA active"),
        ("Whisper-Modell", "Whisper model"),
        ("kbps erzeugt …", "kbps …"),
        ("Für die MiKara-CUDA-Umgebung wurde kein verwendbares Python 3 gefunden.", "No usable Python 3 installation was found for the MiKara CUDA environment."),
        ("Die private MiKara-Python-Umgebung konnte nicht erstellt werden.", "The private MiKara Python environment could not be created."),
        ("pip konnte in der privaten MiKara-Umgebung nicht aktualisiert werden.", "pip could not be updated in the private MiKara environment."),
        ("Demucs/SoundFile konnten in der privaten MiKara-CUDA-Umgebung nicht installiert werden.", "Demucs/SoundFile could not be installed in the private MiKara CUDA environment."),
        ("Keine verwendbare Python/PyTorch-Umgebung gefunden.", "No usable Python/PyTorch environment found."),
        ("Demucs-Trennung fehlgeschlagen.", "Demucs separation failed."),
        ("Demucs-Ausgabedateien wurden nicht gefunden.", "Demucs output files were not found."),
        ("MiKara konnte den Tools-Ordner nicht finden.", "MiKara could not find the Tools folder."),
        ("ffmpeg.exe wurde im MiKara-Tools-Ordner nicht gefunden.", "ffmpeg.exe was not found in the MiKara Tools folder."),
        ("ffprobe.exe wurde im MiKara-Tools-Ordner nicht gefunden.", "ffprobe.exe was not found in the MiKara Tools folder."),
        ("FFprobe konnte die Audiodatei nicht analysieren.", "FFprobe could not analyze the audio file."),
        ("FFmpeg konnte das Analyse-WAV nicht erzeugen.", "FFmpeg could not create the analysis WAV."),
        ("Die zu konvertierende Audiodatei wurde nicht gefunden.", "The audio file to convert was not found."),
        ("FFmpeg konnte die MP3-Datei nicht erzeugen.", "FFmpeg could not create the MP3 file."),
        ("Mikrofoneingang ist nicht gestartet.", "The microphone input is not running."),
        ("Es läuft bereits eine Aufnahme.", "A recording is already running."),
        ("Die trockene Mikrofonaufnahme wurde nicht gefunden.", "The dry microphone recording was not found."),
        ("Die gewählte Musikspur ist nicht verfügbar.", "The selected music track is not available."),
        ("Whisper konnte die Gesangsspur nicht auswerten.", "Whisper could not analyze the vocal track."),
        ("Whisper hat kein gültiges Ergebnis geliefert.", "Whisper did not return a valid result."),
        ("Whisper hat in der Gesangsspur keine Wörter mit Zeitmarken erkannt.", "Whisper did not detect any words with timestamps in the vocal track."),
        ("MiKara konnte keine verwendbare Python-/PyTorch-Umgebung für die Texterkennung finden.", "MiKara could not find a usable Python/PyTorch environment for lyrics recognition."),
        ("OpenAI Whisper konnte nicht installiert werden.", "OpenAI Whisper could not be installed."),
        ("OpenAI Whisper wurde installiert, kann aber nicht geladen werden.", "OpenAI Whisper was installed but could not be loaded."),
        ("Python konnte für die Texterkennung nicht gestartet werden.", "Python could not be started for lyrics recognition."),
        ("Texterkennung fertig:", "Lyrics recognition complete:"),
        ("Texterkennung:", "Lyrics recognition:"),
        ("CUDA-Scan:", "CUDA scan:"),
        ("CUDA-Setup:", "CUDA setup:"),
        ("Quelle:", "Source:"),
        ("Analyse-WAV bereit:", "Analysis WAV ready:"),
        ("Demucs-Gerät:", "Demucs device:"),
        ("Instrumental geprüft:", "Instrumental checked:"),
        ("Vocal-Referenz geprüft:", "Vocal reference checked:"),
        ("FFmpeg: MP3 wird mit", "FFmpeg: creating MP3 at"),
        ("Quelldatei fehlt.", "Source file is missing."),
        ("Audiodatei wurde nicht gefunden.", "Audio file was not found."),
        ("Audiodatei nicht gefunden.", "Audio file not found."),
        ("Die isolierte Gesangsspur wurde nicht gefunden.", "The isolated vocal track was not found."),
        ("Bitte Log prüfen.", "Please check the log."),
        ("nicht gefunden", "not found"),
        ("fehlgeschlagen", "failed"),
        ("nicht verfügbar", "not available"),
        ("wird vorbereitet", "is being prepared"),
        ("wird geprüft", "is being checked"),
        ("wird heruntergeladen", "is being downloaded"),
        ("wird installiert", "is being installed"),
        ("bereit", "ready"),
        ("Wörter", "words"),
        ("Wortzeitmarken", "word timestamps"),
        ("Zeilen", "lines"),
        ("Kanäle", "channels"),
        ("Sprache", "language"),
        ("Hinweis:", "Note:"),
        ("mit Effekten", "with effects"),
        ("ohne Effekte", "without effects"),
        ("eigener Gesang", "your vocals"),
        ("nur eigener Gesang", "your vocals only"),
        ("unbekannt", "unknown"),
        ("wird geladen", "is loading"),
    };

    /// <summary>
    /// Holds only "de" or "en", because SetLanguage normalizes every input. It is "de" until
    /// SetLanguage runs, and SetLanguage is the only code that writes it.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "de";

    /// <summary>
    /// An exact comparison is enough here, because CurrentLanguage never holds any other casing or
    /// variant of "en".
    /// </summary>
    public static bool IsEnglish => CurrentLanguage == "en";

    /// <summary>
    /// Raised with a null sender and empty args at the end of SetLanguage, after the dictionary
    /// swap and the culture change. Handlers can therefore already read the new language through
    /// Get and IsEnglish.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Any value that starts with "en", ignoring case, becomes "en", and everything else becomes
    /// "de". For example "EN-gb" gives "en", while "fr", an empty string or null give "de". With
    /// null, both tests are false, because the null-conditional StartsWith yields null, which is
    /// not equal to true.
    /// </summary>
    public static void SetLanguage(string language)
    {
        var normalized = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
                         || language?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? "en"
            : "de";

        // Application.Current is null when no WPF application is running. In that case only
        // CurrentLanguage, the culture and the event are updated, and Get falls back to returning
        // keys.
        var app = Application.Current;
        if (app is not null)
        {
            // Looks for the first merged dictionary whose Source path contains
            // "Resources/Strings.", whatever language it currently holds. Dictionaries without a
            // Source are skipped by the null-conditional and whitespace check. The search stops at
            // the first match, so only that one dictionary is ever replaced.
            var dictionaries = app.Resources.MergedDictionaries;
            var existingIndex = -1;
            for (var i = 0; i < dictionaries.Count; i++)
            {
                var source = dictionaries[i].Source?.OriginalString;
                if (!string.IsNullOrWhiteSpace(source)
                    && source.Contains("Resources/Strings.", StringComparison.OrdinalIgnoreCase))
                {
                    existingIndex = i;
                    break;
                }
            }

            // With "en", the relative URI is "Resources/Strings.en.xaml". The dictionary is loaded
            // when Source is assigned, so the XAML file for each normalized value must exist as an
            // application resource.
            var replacement = new ResourceDictionary
            {
                Source = new Uri($"Resources/Strings.{normalized}.xaml", UriKind.Relative)
            };

            // Replacing the entry in place keeps its position among the merged dictionaries, so
            // its precedence against the others stays the same. Elements bound through
            // DynamicResource pick up the new texts without a restart.
            if (existingIndex >= 0)
            {
                dictionaries[existingIndex] = replacement;
            }
            else
            {
                // When no strings dictionary is merged yet, it goes to index 0. In WPF, later
                // merged dictionaries win on duplicate keys, so any other merged dictionary that
                // defines the same key takes precedence over these strings.
                dictionaries.Insert(0, replacement);
            }
        }

        // The language is stored only after the resources are swapped and before the event fires.
        // Any TranslateRuntime or IsEnglish call made by a handler therefore sees the new value.
        CurrentLanguage = normalized;
        // Only the default UI culture is changed. CultureInfo.CurrentCulture, which Format uses
        // for numbers and dates, is not set here.
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(normalized == "en" ? "en-US" : "de-DE");
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Searches the application resources for the key, including the merged string dictionary. If
    /// there is no application, the key is missing, or the resource is not a string, the key itself
    /// is returned. A missing entry then shows up as its key in the interface instead of throwing.
    /// </summary>
    public static string Get(string key)
    {
        if (Application.Current?.TryFindResource(key) is string value)
        {
            return value;
        }

        return key;
    }

    /// <summary>
    /// Looks up the text through Get and fills its placeholders with args. For example, if the text
    /// is "{0} lines" and the argument is 12, the result is "12 lines". If the key is missing, the
    /// key itself becomes the format string. string.Format throws FormatException when the text has
    /// a placeholder index beyond args or malformed braces.
    /// </summary>
    public static string Format(string key, params object?[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, Get(key), args);
    }

    /// <summary>
    /// Returns text unchanged in German mode and an empty string for null. In English mode the
    /// table replacements run first, longest German phrase first, and the two count patterns
    /// follow.
    /// </summary>
    public static string TranslateRuntime(string? text)
    {
        // Empty input and German mode leave the text as it is, and null is turned into an empty
        // string so callers always get a non-null result.
        if (string.IsNullOrEmpty(text) || !IsEnglish)
        {
            return text ?? string.Empty;
        }

        var result = text;
        // The pairs are re-sorted on every call, longest German phrase first. The sort is stable,
        // so pairs of equal length keep their array order. For "Texterkennung fertig: 42 Wörter",
        // the pair "Texterkennung fertig:" runs before the shorter "Texterkennung:" and gives
        // "Lyrics recognition complete: 42 Wörter". Later the "Wörter" pair turns that into
        // "Lyrics recognition complete: 42 words".
        foreach (var (german, english) in RuntimeReplacements.OrderByDescending(x => x.German.Length))
        {
            // Every occurrence is replaced, ignoring case. Each pass works on the output of the
            // earlier passes, so an English replacement could be rewritten again if it contained a
            // later German phrase.
            result = result.Replace(german, english, StringComparison.OrdinalIgnoreCase);
        }

        // Runs after the table pass and carries the captured count across as $1. For example, "3
        // Mikrofoneingang/-eingänge gefunden." becomes "3 microphone input(s) found.". The dot is
        // escaped, so the phrase must end with a literal period to match.
        result = Regex.Replace(
            result,
            "(\\d+)\\s+Mikrofoneingang/-eingänge gefunden\\.",
            "$1 microphone input(s) found.",
            RegexOptions.IgnoreCase);

        // Runs last, on text that the table pass has already rewritten, where "Zeilen" has become
        // "lines" and so "Textzeilen" reads "Textlines". It keeps the captured digits and allows
        // any whitespace between the number and the word.
        result = Regex.Replace(
            result,
            "(\\d+)\\s+Textlines",
            "$1 lyric lines",
            RegexOptions.IgnoreCase);

        // The result is a new string and the input is never modified. When nothing matched, the
        // text comes back with the same content.
        return result;
    }
}
