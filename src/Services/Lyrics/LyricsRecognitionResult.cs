/*
 * Result of lyrics recognition: the lyric lines, language, raw transcript, model details and
 * counts of matched reference words.
 */
using MiKara.Models;

namespace MiKara.Services.Lyrics;

public sealed record LyricsRecognitionResult(
    List<LyricLine> Lines,
    string Language,
    string RawTranscript,
    bool UsedCuda,
    string ModelName,
    int RecognizedWordCount,
    int ReferenceWordCount,
    int DirectlyMatchedReferenceWords);
