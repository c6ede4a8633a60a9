/*
 * Turns a markdown-like string into a stack of WinUI text elements, rebuilding every child of Body
 * on each render. While the control is loaded, changes to Markdown or IsStreaming go to a
 * TextRenderBuffer. That buffer is handed RenderMarkdown and two callbacks that start and stop a
 * 32 ms DispatcherTimer, and each tick of the timer calls Flush. RenderMarkdown walks the lines,
 * grouping fenced code and pipe tables and emitting headings, list items and paragraphs.
 * AddInlineRuns then splits each piece of text into link, bold, code and italic runs. Loaded
 * passes the current values to the buffer, and Unloaded pauses it and stops later changes from
 * reaching it.
 */
using System.Text.RegularExpressions;
using ZenbeRa.Windows.Models;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace ZenbeRa.Windows.Controls;

public sealed partial class MarkdownTextBlock : UserControl
{
    /// <summary>
    /// Both properties share OnMarkdownChanged, so a change to either one resends both values
    /// together.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(
        nameof(Markdown), typeof(string), typeof(MarkdownTextBlock), new PropertyMetadata(string.Empty, OnMarkdownChanged));
    public static readonly DependencyProperty IsStreamingProperty = DependencyProperty.Register(
        nameof(IsStreaming), typeof(bool), typeof(MarkdownTextBlock), new PropertyMetadata(false, OnMarkdownChanged));
    private readonly DispatcherTimer _renderTimer = new() { Interval = TimeSpan.FromMilliseconds(32) };
    private readonly TextRenderBuffer _buffer;
    /// <summary>
    /// True only between Loaded and Unloaded. While it is false, OnMarkdownChanged drops changes,
    /// and the next Loaded resends the current values.
    /// </summary>
    private bool _active;
    /// <summary>
    /// The alternatives are tried left to right: a link, then bold, then inline code, then italic.
    /// Bold comes before italic, and the lookbehind stops an italic match from starting just after
    /// another asterisk. For example, "**a** and *b*" yields bold "a" and italic "b". Link URLs
    /// must begin with http or https and contain no spaces or ')'. The 50 ms timeout is caught in
    /// AddInlineRuns.
    /// </summary>
    private static readonly Regex InlineFormatting = new(
        @"(\[(?<linkText>[^\]]+)\]\((?<linkUrl>https?://[^)\s]+)\)|\*\*.+?\*\*|`.+?`|(?<!\*)\*[^*]+\*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// A separator cell is at least three dashes with an optional colon at each end. So ":---:"
    /// matches and "--" does not.
    /// </summary>
    private static readonly Regex TableSeparatorCell = new(@"^:?-{3,}:?$", RegexOptions.Compiled);

    public bool IsStreaming { get => (bool)GetValue(IsStreamingProperty); set => SetValue(IsStreamingProperty, value); }
    public string Markdown { get => (string)GetValue(MarkdownProperty); set => SetValue(MarkdownProperty, value); }

    public MarkdownTextBlock()
    {
        InitializeComponent();
        // InitializeComponent must run first so that Body exists before any render callback can
        // reach it.
        _buffer = new TextRenderBuffer(RenderMarkdown, () => _renderTimer.Start(), () => _renderTimer.Stop());
        _renderTimer.Tick += (_, _) => _buffer.Flush();
        Loaded += (_, _) =>
        {
            _active = true;
            _buffer.Update(Markdown, IsStreaming);
        };
        Unloaded += (_, _) =>
        {
            _active = false;
            _buffer.Pause();
        };
    }

    private static void OnMarkdownChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is MarkdownTextBlock block && block._active) block._buffer?.Update(block.Markdown, block.IsStreaming);
    }

    private void RenderMarkdown(string markdown)
    {
        Body.Children.Clear();
        // CRLF and lone CR are both turned into LF, so the split gives exactly one entry per
        // source line.
        var lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var codeLines = new List<string>();
        var inCode = false;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // A fence line toggles code mode and is never shown itself, so any language tag after
            // the backticks is dropped. A closing fence emits the gathered lines.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                if (inCode) { AddCodeBlock(string.Join("\n", codeLines)); codeLines.Clear(); }
                inCode = !inCode;
                continue;
            }

            // Inside a fence, lines are kept verbatim, blank ones included, and no other rule
            // applies to them.
            if (inCode) { codeLines.Add(line); continue; }
            if (string.IsNullOrWhiteSpace(line)) continue;

            // A table starts only where a line with a pipe and at least two cells is directly
            // followed by a valid separator row.
            if (index + 1 < lines.Length && LooksLikeTableHeader(line) && IsTableSeparator(lines[index + 1]))
            {
                var headers = ParseTableRow(line);
                var rows = new List<IReadOnlyList<string>>();
                // Skips past the header and separator, then takes rows until a blank line or a
                // line without a pipe.
                index += 2;
                while (index < lines.Length && LooksLikeTableData(lines[index]))
                {
                    rows.Add(ParseTableRow(lines[index]));
                    index++;
                }
                // Steps back one because the for loop's increment would otherwise skip the line
                // that ended the table. Example: header at 3, separator at 4, rows at 5 and 6,
                // then plain text at 7. The while loop exits with index 7, it drops to 6 here, and
                // the loop resumes at 7.
                index--;
                AddTable(headers, rows);
                continue;
            }

            var trimmed = line.TrimStart();
            var hashes = 0;
            while (hashes < trimmed.Length && hashes < 6 && trimmed[hashes] == '#') hashes++;
            if (hashes > 0 && hashes < trimmed.Length && trimmed[hashes] == ' ')
            {
                var heading = NewRichTextBlock();
                // Size drops 1.5 per level with a floor of 15: level 1 gives 22.5, level 2 gives
                // 21, and level 6 gives 15.
                var paragraph = new Paragraph { Margin = new Thickness(0, 5, 0, 7), FontSize = Math.Max(15, 24 - hashes * 1.5), FontWeight = FontWeights.SemiBold };
                AddInlineRuns(paragraph.Inlines, trimmed[(hashes + 1)..]);
                heading.Blocks.Add(paragraph);
                Body.Children.Add(heading);
                continue;
            }

            // Matches a bullet (-, * or +) or a number followed by '.' or ')', then whitespace.
            // Group 2 holds the item text.
            var listMatch = Regex.Match(trimmed, @"^(?:[-*+]\s+|(\d+)[.)]\s+)(.*)$");
            var rich = NewRichTextBlock();
            var paragraphLine = new Paragraph { Margin = new Thickness(0, 0, 0, 5) };
            if (listMatch.Success)
            {
                var number = Regex.Match(trimmed, @"^(\d+)[.)]\s+");
                // Numbered items keep their source number, and ')' is shown as '.'. Bullets of
                // every kind render as the same dot.
                var marker = number.Success ? number.Groups[1].Value + ".  " : "•  ";
                paragraphLine.Inlines.Add(new Run { Text = marker });
                AddInlineRuns(paragraphLine.Inlines, listMatch.Groups[2].Value);
            }
            else
            {
                // Plain paragraphs use the untrimmed line, so leading spaces stay in the text.
                AddInlineRuns(paragraphLine.Inlines, line);
            }
            rich.Blocks.Add(paragraphLine);
            Body.Children.Add(rich);
        }

        // A fence still open at the end is rendered anyway, so a code block that is still arriving
        // stays visible.
        if (inCode) AddCodeBlock(string.Join("\n", codeLines));
    }

    /// <summary>
    /// Each new block copies the control's FontSize and Foreground at the moment it is created.
    /// </summary>
    private RichTextBlock NewRichTextBlock() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
        FontSize = FontSize,
        Foreground = Foreground,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    private void AddCodeBlock(string code)
    {
        // Code is never wrapped. Long lines scroll sideways inside the ScrollViewer, and vertical
        // scrolling is turned off.
        var text = new TextBlock
        {
            Text = code,
            TextWrapping = TextWrapping.NoWrap,
            IsTextSelectionEnabled = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = Math.Max(11, FontSize - 1),
            Foreground = Foreground
        };
        var scroller = new ScrollViewer
        {
            Content = text,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            Padding = new Thickness(10, 7, 10, 7)
        };
        Body.Children.Add(new Border
        {
            Margin = new Thickness(0, 4, 0, 9),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(64, 128, 128, 128)),
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(20, 128, 128, 128)),
            Child = scroller
        });
    }

    private void AddTable(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // The column count is the larger of the header count and the widest row, clamped to 1..12.
        // For example, 3 headers and a row of 5 cells give 5 columns. Cells beyond the twelfth are
        // dropped.
        var columns = Math.Clamp(Math.Max(headers.Count, rows.Count == 0 ? 0 : rows.Max(row => row.Count)), 1, 12);
        var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
        // Columns share the width equally but never go below 80, so on a narrow view the outer
        // ScrollViewer scrolls sideways.
        for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 80 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var _ in rows) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Missing header or row cells are filled with empty strings, so every grid position gets a
        // bordered cell.
        for (var column = 0; column < columns; column++) AddTableCell(grid, headers.ElementAtOrDefault(column) ?? string.Empty, 0, column, true);
        for (var row = 0; row < rows.Count; row++)
        {
            var values = rows[row];
            for (var column = 0; column < columns; column++) AddTableCell(grid, values.ElementAtOrDefault(column) ?? string.Empty, row + 1, column, false);
        }
        Body.Children.Add(new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Disabled, Margin = new Thickness(0, 3, 0, 10) });
    }

    private void AddTableCell(Grid grid, string text, int row, int column, bool isHeader)
    {
        var rich = NewRichTextBlock();
        var paragraph = new Paragraph { Margin = new Thickness(0), FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal };
        AddInlineRuns(paragraph.Inlines, text.Trim());
        rich.Blocks.Add(paragraph);
        var cell = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0.5),
            BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(72, 128, 128, 128)),
            Background = isHeader ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(25, 128, 128, 128)) : null,
            Child = rich
        };
        Grid.SetRow(cell, row); Grid.SetColumn(cell, column); grid.Children.Add(cell);
    }

    private static bool LooksLikeTableHeader(string line) => line.Contains('|') && ParseTableRow(line).Count >= 2;
    /// <summary>
    /// A data row needs only a pipe, so a single-cell row still continues the table.
    /// </summary>
    private static bool LooksLikeTableData(string line) => !string.IsNullOrWhiteSpace(line) && line.Contains('|');
    private static bool IsTableSeparator(string line)
    {
        var cells = ParseTableRow(line);
        return cells.Count >= 2 && cells.All(cell => TableSeparatorCell.IsMatch(cell.Trim()));
    }

    /// <summary>
    /// Strips one leading and one trailing pipe, splits on pipes not preceded by a backslash, then
    /// unescapes "\|". For example, "| a | b\|c |" gives "a" and "b|c".
    /// </summary>
    private static List<string> ParseTableRow(string line)
    {
        var value = line.Trim();
        if (value.StartsWith('|')) value = value[1..];
        if (value.EndsWith('|')) value = value[..^1];
        return Regex.Split(value, @"(?<!\\)\|").Select(cell => cell.Replace("\\|", "|", StringComparison.Ordinal).Trim()).ToList();
    }

    private static void AddInlineRuns(InlineCollection target, string text)
    {
        // Text over 32,768 characters skips the regex and is added as one plain run.
        if (text.Length > 32_768) { target.Add(new Run { Text = text }); return; }
        Match[] matches;
        // If matching times out, the whole text falls back to a single plain run.
        try { matches = InlineFormatting.Matches(text).Cast<Match>().ToArray(); }
        catch (RegexMatchTimeoutException) { target.Add(new Run { Text = text }); return; }
        var index = 0;
        foreach (var match in matches)
        {
            // Unmatched text between matches is kept as plain runs, so no characters are lost.
            if (match.Index > index) target.Add(new Run { Text = text[index..match.Index] });
            var value = match.Value;
            // A link becomes a Hyperlink only if its URL parses as absolute with an http or https
            // scheme. Otherwise no other branch accepts a value starting with '[', so the raw text
            // is shown as is.
            if (value.StartsWith("[", StringComparison.Ordinal) && Uri.TryCreate(match.Groups["linkUrl"].Value, UriKind.Absolute, out var link)
                && (link.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || link.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
            {
                var hyperlink = new Hyperlink { NavigateUri = link };
                hyperlink.Inlines.Add(new Run { Text = match.Groups["linkText"].Value });
                target.Add(hyperlink);
            }
            else if (value.StartsWith("**", StringComparison.Ordinal) && value.EndsWith("**", StringComparison.Ordinal) && value.Length >= 4)
                target.Add(new Run { Text = value[2..^2], FontWeight = FontWeights.SemiBold });
            else if (value.StartsWith('`') && value.EndsWith('`') && value.Length >= 2)
                target.Add(new Run { Text = value[1..^1], FontFamily = new FontFamily("Consolas"), FontSize = 12 });
            else if (value.StartsWith('*') && value.EndsWith('*') && value.Length >= 2)
                target.Add(new Run { Text = value[1..^1], FontStyle = global::Windows.UI.Text.FontStyle.Italic });
            else target.Add(new Run { Text = value });
            // Moves past the match so the next gap starts where this match ended.
            index = match.Index + match.Length;
        }
        if (index < text.Length) target.Add(new Run { Text = text[index..] });
        // Empty input still gets one empty run, so the target never ends up with no inlines.
        if (text.Length == 0) target.Add(new Run { Text = string.Empty });
    }
}
