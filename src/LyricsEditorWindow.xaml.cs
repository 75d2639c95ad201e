/*
 * Edits the texts of the project's lyric lines. Each row shows a line's start and its editable
 * text; a button (or a double click on the start) asks the owner to seek to the selected line.
 * Accepting builds EditedLines as new lines, leaving the caller's lines untouched: an unchanged
 * line keeps its words, a changed one is split into words again and spread over its old start and
 * end, and a line left empty is dropped. Cancelling leaves everything as it was.
 */
using System.Windows;
using System.Windows.Input;
using MiKara.Models;

namespace MiKara;

public partial class LyricsEditorWindow : Window
{
    private readonly List<EditRow> _rows;

    /// <summary>
    /// Raised with the selected line's start in lyric time.
    /// </summary>
    public event Action<double>? SeekRequested;

    public List<LyricLine>? EditedLines { get; private set; }
    public bool SynchronizeAfterAccept { get; private set; }

    public LyricsEditorWindow(List<LyricLine> lines, int initialLineIndex)
    {
        InitializeComponent();
        _rows = lines.Select(line => new EditRow(line)).ToList();
        LinesGrid.ItemsSource = _rows;
        if (_rows.Count > 0)
        {
            var selected = _rows[Math.Clamp(initialLineIndex, 0, _rows.Count - 1)];
            LinesGrid.SelectedItem = selected;
            Loaded += (_, _) => LinesGrid.ScrollIntoView(selected);
        }
    }

    private void Seek_Click(object sender, RoutedEventArgs e)
    {
        if (LinesGrid.SelectedItem is EditRow row)
            SeekRequested?.Invoke(row.Source.StartMs);
    }

    private void LinesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LinesGrid.CurrentColumn?.IsReadOnly == true)
            Seek_Click(sender, e);
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => Accept(synchronize: false);

    private void AcceptAndSync_Click(object sender, RoutedEventArgs e) => Accept(synchronize: true);

    private void Accept(bool synchronize)
    {
        LinesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        EditedLines = BuildEditedLines(_rows);
        SynchronizeAfterAccept = synchronize;
        DialogResult = true;
    }

    private static List<LyricLine> BuildEditedLines(IEnumerable<EditRow> rows)
    {
        var result = new List<LyricLine>();
        foreach (var row in rows)
        {
            var text = System.Text.RegularExpressions.Regex.Replace(row.Text ?? string.Empty, @"\s+", " ").Trim();
            if (text.Length == 0)
                continue;

            var source = row.Source;
            var line = new LyricLine { Index = result.Count, Text = text, Voice = source.Voice };
            if (text == source.Text.Trim())
            {
                line.Words = source.Words.Select(w => new LyricWord { Text = w.Text, StartMs = w.StartMs, EndMs = w.EndMs, Locked = w.Locked }).ToList();
            }
            else
            {
                // New words share the old line's span evenly: a 2000 ms line of four words gives
                // 500 ms per word.
                var tokens = text.Split(' ');
                var start = source.StartMs;
                var slot = Math.Max(0, source.EndMs - start) / tokens.Length;
                line.Words = tokens.Select((token, i) => new LyricWord { Text = token, StartMs = start + slot * i, EndMs = start + slot * (i + 1) }).ToList();
            }
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// One grid row: the line it came from, its start as m:ss.f, and the editable text. Public,
    /// because WPF bindings read only public types.
    /// </summary>
    public sealed class EditRow
    {
        public EditRow(LyricLine source)
        {
            Source = source;
            Text = source.Text;
        }

        public LyricLine Source { get; }
        public string Start => TimeSpan.FromMilliseconds(Math.Max(0, Source.StartMs)).ToString(@"m\:ss\.f");
        public string Text { get; set; }
    }
}
