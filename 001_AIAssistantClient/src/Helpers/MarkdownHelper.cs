/*
 * Turns Markdown text into a WPF FlowDocument for the chat view and supports the copy, streaming
 * and image features around it. Render parses with one shared Markdig pipeline, maps each block
 * through ConvertBlock and each inline through ConvertInline, and embeds UI elements for code
 * blocks, quotes, rules, inline code, checkboxes and images. Code blocks and quotes store their
 * plain text in their container's Tag, which SelectedPlainText and the copy handler read back.
 * Remote images load on a background task into bounded FIFO byte and image caches, and the results
 * are posted back to every live container registered for the URL.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Markdig;

namespace AIAssistantClient.Helpers;

public static class MarkdownHelper
{
    /// <summary>
    /// Shared body metrics: the document font size, its line height, and the bottom margin
    /// (BlockGap) that most top-level blocks use to separate themselves from the next block.
    /// </summary>
    internal const double BodyFontSize = 15;
    internal const double BodyLineHeight = 24;
    internal const double BlockGap = 17;

    /// <summary>
    /// Fonts are read from the application's static properties on each access rather than captured
    /// once.
    /// </summary>
    private static FontFamily FontBody => App.UiFontFamily;
    private static FontFamily FontMono => App.MonoFontFamily;

    /// <summary>
    /// Only wraps Color.FromRgb; every fallback colour below goes through it.
    /// </summary>
    private static Color GhLight(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>
    /// Built once when the class initializes and reused by Render and ExtractImageUrls. The
    /// emphasis extras supply the '~', '^', '+' and '=' delimiters that ConvertInline maps to
    /// strike, superscript, underline and bold. The advanced extensions add the table and task-list
    /// nodes handled by ConvertTable and the TaskList case.
    /// </summary>
    private static readonly Markdig.MarkdownPipeline Pipeline = Markdig.MarkdownExtensions.UseAdvancedExtensions(new MarkdownPipelineBuilder()
        .UseEmphasisExtras(Markdig.Extensions.EmphasisExtras.EmphasisExtraOptions.Strikethrough |
                           Markdig.Extensions.EmphasisExtras.EmphasisExtraOptions.Superscript |
                           Markdig.Extensions.EmphasisExtras.EmphasisExtraOptions.Inserted |
                           Markdig.Extensions.EmphasisExtras.EmphasisExtraOptions.Marked))
        .Build();

    /// <summary>
    /// Null or empty input returns an empty styled document. Each top-level block converts
    /// independently, and blocks mapped to null (blank lines, link reference definitions, unknown
    /// blocks with nothing to show) are skipped. res is an optional theme dictionary that is
    /// consulted before the application resources.
    /// </summary>
    public static System.Windows.Documents.FlowDocument Render(string markdown, System.Windows.ResourceDictionary? res = null)
    {
        var doc = CreateDocument();
        if (string.IsNullOrEmpty(markdown)) return doc;
        var parsed = Markdig.Markdown.Parse(markdown, Pipeline);
        foreach (var block in parsed)
        {
            var wpf = ConvertBlock(block, res);
            if (wpf != null) doc.Blocks.Add(wpf);
        }
        return doc;
    }

    /// <summary>把正在流式输出的 Markdown 整理成"语法已闭合"的版本。</summary>
    public static string StabilizeStreamingMarkdown(string markdown)
    {
        // Null or empty input gives an empty string, never null.
        if (string.IsNullOrEmpty(markdown)) return string.Empty;

        // Splitting on '\n' leaves any '\r' at line ends; the whitespace check FenceMarker applies
        // to closing lines accepts it.
        var lines = markdown.Split('\n');
        // Holds the marker of the fenced block that is currently open, or null outside one.
        string? fence = null;
        foreach (var raw in lines)
        {
            // Inside a fence only a bare closing marker counts; outside one, an opening marker may
            // carry an info string. Lines that are neither are ignored.
            var marker = FenceMarker(raw, fence != null);
            if (marker == null) continue;
            // A closer needs the same character and at least as many of it as the opener: "```" is
            // closed by "````", but "````" is not closed by "```".
            if (fence == null) fence = marker;
            else if (marker[0] == fence[0] && marker.Length >= fence.Length) fence = null;
        }

        // An unclosed fence gets its opening marker appended on a new line, so "```py\nx = 1"
        // becomes "```py\nx = 1\n```". The inline repairs below are skipped here because the last
        // line is code.
        if (fence != null)
            return markdown.EndsWith("\n", StringComparison.Ordinal)
                ? markdown + fence
                : markdown + "\n" + fence;

        // Outside code only the last line is repaired. The order is: a dangling link is cut first,
        // then an odd backtick run, then an odd "**", then an odd "~~".
        var last = lines[lines.Length - 1];
        last = DropIncompleteLink(last);
        last = DropUnpairedRun(last, "`");
        last = DropUnpairedRun(last, "**");
        last = DropUnpairedRun(last, "~~");
        lines[lines.Length - 1] = last;
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns the backtick or tilde run that starts a fence line, or null. Up to three leading
    /// spaces are allowed. Four or more spaces, a blank line, and runs shorter than three all give
    /// null. With closingOnly, any non-whitespace after the run rejects the line, so "```js" can
    /// open a fence but cannot close one.
    /// </summary>
    private static string? FenceMarker(string line, bool closingOnly)
    {
        int i = 0;
        while (i < line.Length && line[i] == ' ') i++;
        if (i > 3 || i >= line.Length) return null;

        char c = line[i];
        if (c != '`' && c != '~') return null;

        // After this loop j is one past the run, so j - i is the marker length.
        int j = i;
        while (j < line.Length && line[j] == c) j++;
        if (j - i < 3) return null;

        if (closingOnly)
            for (int k = j; k < line.Length; k++)
                if (!char.IsWhiteSpace(line[k])) return null;

        return new string(c, j - i);
    }

    private static string DropIncompleteLink(string line)
    {
        for (int i = line.Length - 1; i >= 0; i--)
        {
            if (line[i] != '[') continue;
            if (IsCompleteLink(line, i)) break;
            return line.Substring(0, i > 0 && line[i - 1] == '!' ? i - 1 : i);
        }
        return line;
    }

    /// <summary>
    /// A '[' with no later ']' is incomplete. A ']' at the end of the line, or followed by anything
    /// but '(', counts as complete because it is plain bracketed text. After "](" the link needs a
    /// ')' somewhere further on.
    /// </summary>
    private static bool IsCompleteLink(string line, int open)
    {
        int close = line.IndexOf(']', open + 1);
        if (close < 0) return false;
        if (close + 1 >= line.Length) return true;
        if (line[close + 1] != '(') return true;
        return line.IndexOf(')', close + 2) >= 0;
    }

    /// <summary>
    /// Removes the last occurrence of a delimiter when the line holds an odd number of them.
    /// </summary>
    private static string DropUnpairedRun(string line, string mark)
    {
        // Backticks are counted as runs, so "``a``" is two runs. With an odd count the whole last
        // run is removed: "use `foo" becomes "use foo".
        if (mark == "`")
        {
            var runs = new System.Collections.Generic.List<int>();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] != '`') continue;
                runs.Add(i);
                while (i + 1 < line.Length && line[i + 1] == '`') i++;
            }
            if (runs.Count % 2 == 0) return line;
            int start = runs[runs.Count - 1];
            int end = start;
            while (end < line.Length && line[end] == '`') end++;
            return line.Remove(start, end - start);
        }

        // Other marks are matched left to right without overlap: "***" holds one "**" match, so "a
        // ***b" loses its first two asterisks and becomes "a *b".
        var positions = new System.Collections.Generic.List<int>();
        for (int i = 0; i + mark.Length <= line.Length; i++)
        {
            if (string.CompareOrdinal(line, i, mark, 0, mark.Length) != 0) continue;
            positions.Add(i);
            i += mark.Length - 1;
        }
        if (positions.Count % 2 == 0) return line;
        return line.Remove(positions[positions.Count - 1], mark.Length);
    }

    /// <summary>
    /// The base document that every Render starts from: UI font, body size and line height, no page
    /// padding, left aligned.
    /// </summary>
    private static System.Windows.Documents.FlowDocument CreateDocument() => new System.Windows.Documents.FlowDocument
    {
        FontFamily = FontBody,
        FontSize = BodyFontSize,
        LineHeight = BodyLineHeight,
        PagePadding = new Thickness(0),
        TextAlignment = System.Windows.TextAlignment.Left
    };

    /// <summary>
    /// Dispatches on the Markdig block type. listDepth only reaches ConvertList. Quotes, table
    /// cells and fallback containers call back here without a depth, so a list inside them starts
    /// again with disc bullets.
    /// </summary>
    private static System.Windows.Documents.Block? ConvertBlock(Markdig.Syntax.MarkdownObject block, System.Windows.ResourceDictionary? res, int listDepth = 0) => block switch
    {
        Markdig.Syntax.HeadingBlock h => ConvertHeading(h, res),
        Markdig.Syntax.ParagraphBlock p => ConvertParagraph(p, res),
        Markdig.Syntax.CodeBlock c => ConvertCodeBlock(c, res),
        Markdig.Syntax.ListBlock l => ConvertList(l, res, listDepth),
        Markdig.Syntax.QuoteBlock q => ConvertQuote(q, res),
        Markdig.Syntax.ThematicBreakBlock => ConvertHr(res),
        Markdig.Extensions.Tables.Table t => ConvertTable(t, res),
        Markdig.Syntax.HtmlBlock html => ConvertHtmlBlock(html),
        Markdig.Syntax.BlankLineBlock => null,
        Markdig.Syntax.LinkReferenceDefinitionGroup => null,
        _ => ConvertFallback(block, res)
    };

    /// <summary>
    /// Raw HTML blocks show their source text as a plain paragraph; nothing is interpreted.
    /// </summary>
    private static System.Windows.Documents.Block ConvertHtmlBlock(Markdig.Syntax.HtmlBlock html)
    {
        var p = new System.Windows.Documents.Paragraph { Margin = new Thickness(0, 0, 0, BlockGap) };
        p.Inlines.Add(new System.Windows.Documents.Run(html.Lines.ToString().TrimEnd('\n', '\r')));
        return p;
    }

    /// <summary>
    /// The top margin comes from the first size table (20/16/14/12 by level), while the displayed
    /// size and bold weight come from the second (21/18/16/14). A level-2 heading therefore gets 16
    /// above, 6 below and 18-point bold text. Levels 4 to 6 share the last row.
    /// </summary>
    private static System.Windows.Documents.Paragraph ConvertHeading(Markdig.Syntax.HeadingBlock h, System.Windows.ResourceDictionary? res)
    {
        double fontSize = h.Level switch { 1 => 20, 2 => 16, 3 => 14, _ => 12 };
        var p = new System.Windows.Documents.Paragraph { FontFamily = FontBody, Margin = new Thickness(0, fontSize, 0, 6) };
        p.Inlines.AddRange(ConvertInlines(h.Inline, res));
        var (size, weight) = h.Level switch
        {
            1 => (21d, FontWeights.Bold),
            2 => (18d, FontWeights.Bold),
            3 => (16d, FontWeights.Bold),
            _ => (14d, FontWeights.Bold),
        };
        p.FontSize = size;
        p.FontWeight = weight;
        return p;
    }

    /// <summary>
    /// A plain paragraph with BlockGap below it; the inlines come from ConvertInlines.
    /// </summary>
    private static System.Windows.Documents.Paragraph ConvertParagraph(Markdig.Syntax.ParagraphBlock p, System.Windows.ResourceDictionary? res)
    {
        var para = new System.Windows.Documents.Paragraph { Margin = new Thickness(0, 0, 0, BlockGap) };
        para.Inlines.AddRange(ConvertInlines(p.Inline, res));
        return para;
    }

    /// <summary>
    /// Builds a bordered card: a header row with the language label and a copy button, above a
    /// read-only, non-wrapping TextBox that holds the code. Fenced and indented blocks both read
    /// their text from Lines; only fenced blocks have an info string.
    /// </summary>
    private static System.Windows.Documents.Block ConvertCodeBlock(Markdig.Syntax.CodeBlock c, System.Windows.ResourceDictionary? res)
    {
        var code = c is Markdig.Syntax.FencedCodeBlock fenced
            ? fenced.Lines.ToString()
            : c.Lines.ToString();

        var info = (c as Markdig.Syntax.FencedCodeBlock)?.Info ?? "";

        // Each brush is looked up by its theme key and falls back to the listed colour.
        var blockBg = GetBrush(res, "MdCodeBlockBgBrush", GhLight(255, 255, 255));
        var blockBorder = GetBrush(res, "MdCodeBlockBorderBrush", GhLight(241, 242, 244));
        var codeFg = GetBrush(res, "MdCodeFgBrush", GhLight(26, 26, 24));
        var headerBg = GetBrush(res, "MdCodeHeaderBgBrush", GhLight(244, 244, 242));
        var tertiary = GetBrush(res, "TextTertiaryBrush", GhLight(154, 160, 173));

        // A TextBox lets the code scroll horizontally and be selected on its own. Trailing line
        // breaks are trimmed so the box has no empty last line. Vertical scrolling is disabled, so
        // the box is given the full height of the code.
        var tb = new System.Windows.Controls.TextBox
        {
            Text = code.TrimEnd('\n', '\r'),
            FontFamily = FontMono,
            FontSize = 12.5,
            Foreground = codeFg,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            IsReadOnly = true,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            AcceptsReturn = true,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            Padding = new Thickness(16, 12, 16, 14),
            Cursor = System.Windows.Input.Cursors.IBeam
        };
        // Local highlight keys recolour the selection inside this box only: an accent background
        // with code-coloured selected text.
        tb.Resources.Add(System.Windows.SystemColors.HighlightBrushKey, GetBrush(res, "AccentBrush", GhLight(65, 118, 230)));
        tb.Resources.Add(System.Windows.SystemColors.HighlightTextBrushKey, codeFg);

        var blockBorderControl = new System.Windows.Controls.Border
        {
            Background = blockBg,
            BorderBrush = blockBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
        };
        // Marking bring-into-view requests as handled stops them at this card, so focusing or
        // selecting in the TextBox does not make an enclosing viewer scroll to it.
        blockBorderControl.RequestBringIntoView += (_, e) => e.Handled = true;

        // The star column holds the label; the auto column keeps the copy button at the right
        // edge.
        var header = new System.Windows.Controls.Grid();
        header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var labelPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        labelPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "</>",
            FontFamily = FontMono,
            FontSize = 11,
            Foreground = tertiary,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        labelPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = PrettyLang(info),
            FontFamily = FontBody,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = codeFg,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        header.Children.Add(labelPanel);

        // The button's TextBlock is kept so its text can be swapped in place for the success or
        // failure feedback.
        var copyText = new System.Windows.Controls.TextBlock
        {
            Text = "复制", FontSize = 11, Foreground = tertiary, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Not focusable, so clicking it leaves keyboard focus and any selection where they are.
        var copyBtn = new System.Windows.Controls.Button
        {
            Content = copyText,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "复制代码",
            MinWidth = 54,
            Focusable = false
        };
        System.Windows.Controls.Grid.SetColumn(copyBtn, 1);
        // The captured text is the trimmed code exactly as shown in the box.
        var codeForCopy = tb.Text;
        // The button stays disabled during the clipboard call and the 1.5-second feedback, so
        // repeated clicks cannot overlap. Afterwards the label and tooltip return to their
        // defaults. On failure the tooltip shows the error text returned by ClipboardHelper.
        copyBtn.Click += async (_, _) =>
        {
            copyBtn.IsEnabled = false;
            var (ok, err) = await Helpers.ClipboardHelper.TrySetTextAsync(codeForCopy, 3000);
            copyText.Text = ok ? "已复制" : "复制失败";
            copyBtn.ToolTip = ok ? "复制代码" : "复制失败：" + err;
            await System.Threading.Tasks.Task.Delay(1500);
            copyText.Text = "复制";
            copyBtn.ToolTip = "复制代码";
            copyBtn.IsEnabled = true;
        };
        header.Children.Add(copyBtn);

        // The top corners use radius 11 so they sit inside the card's 12 radius and 1-pixel
        // border.
        var headerBar = new System.Windows.Controls.Border
        {
            Background = headerBg,
            CornerRadius = new CornerRadius(11, 11, 0, 0),
            Padding = new Thickness(16, 10, 12, 10),
            Child = header,
        };

        var inner = new System.Windows.Controls.StackPanel();
        inner.Children.Add(headerBar);
        inner.Children.Add(tb);

        blockBorderControl.Child = inner;

        var section = new System.Windows.Documents.Section { Margin = new Thickness(0, 0, 0, BlockGap) };
        // The Tag carries the code text because the TextBox content inside a UI container is not
        // part of the document's own text. SelectedPlainText adds the whole code once a selection
        // touches this block.
        section.Blocks.Add(new System.Windows.Documents.BlockUIContainer(blockBorderControl) { Tag = tb.Text });
        return section;
    }

    /// <summary>
    /// Maps a fence info string to a display name, ignoring case. A blank string gives the default
    /// label. Unknown names only get their first letter upper-cased, so "haskell" becomes "Haskell"
    /// and "LUA" stays "LUA".
    /// </summary>
    private static string PrettyLang(string info)
    {
        var raw = (info ?? string.Empty).Trim();
        if (raw.Length == 0) return "代码";

        return raw.ToLowerInvariant() switch
        {
            "js" or "javascript" => "JavaScript",
            "ts" or "typescript" => "TypeScript",
            "jsx" => "JSX",
            "tsx" => "TSX",
            "py" or "python" => "Python",
            "cs" or "csharp" or "c#" => "C#",
            "cpp" or "c++" => "C++",
            "c" => "C",
            "java" => "Java",
            "go" or "golang" => "Go",
            "rs" or "rust" => "Rust",
            "rb" or "ruby" => "Ruby",
            "php" => "PHP",
            "kt" or "kotlin" => "Kotlin",
            "swift" => "Swift",
            "sh" or "bash" or "shell" or "zsh" => "Bash",
            "ps1" or "powershell" => "PowerShell",
            "sql" => "SQL",
            "json" => "JSON",
            "yaml" or "yml" => "YAML",
            "toml" => "TOML",
            "xml" => "XML",
            "html" => "HTML",
            "css" => "CSS",
            "scss" => "SCSS",
            "md" or "markdown" => "Markdown",
            "diff" or "patch" => "Diff",
            "ini" => "INI",
            "dockerfile" or "docker" => "Dockerfile",
            "vue" => "Vue",
            "text" or "txt" or "plain" or "plaintext" => "纯文本",
            _ => char.ToUpperInvariant(raw[0]) + raw.Substring(1)
        };
    }

    /// <summary>
    /// A list counts as a task list if any item's first block is a paragraph whose first inline is
    /// a checkbox. In that case the whole list drops its markers, including items that have no box.
    /// </summary>
    private static bool IsTaskList(Markdig.Syntax.ListBlock l) =>
        l.OfType<Markdig.Syntax.ListItemBlock>().Any(item =>
            item.FirstOrDefault() is Markdig.Syntax.ParagraphBlock pb && pb.Inline?.FirstChild is Markdig.Extensions.TaskLists.TaskList);

    /// <summary>
    /// Unordered markers cycle by depth: 0 is disc, 1 circle, 2 square, and 3 is disc again.
    /// Ordered lists always use decimal numbers. Task lists use no marker, with a left padding of 4
    /// instead of 24 because the checkbox takes the marker's place.
    /// </summary>
    private static System.Windows.Documents.List ConvertList(Markdig.Syntax.ListBlock l, System.Windows.ResourceDictionary? res, int depth = 0)
    {
        bool isTaskList = IsTaskList(l);
        var marker = isTaskList
            ? System.Windows.TextMarkerStyle.None
            : (l.IsOrdered
                ? System.Windows.TextMarkerStyle.Decimal
                : (depth % 3 == 0 ? System.Windows.TextMarkerStyle.Disc
                   : depth % 3 == 1 ? System.Windows.TextMarkerStyle.Circle
                   : System.Windows.TextMarkerStyle.Square));

        // Only the outermost list gets BlockGap below. The tertiary brush set on the list colours
        // the markers; each item resets its own text to the primary brush.
        var list = new System.Windows.Documents.List
        {
            Margin = new Thickness(0, 0, 0, depth == 0 ? BlockGap : 0),
            Padding = new Thickness(isTaskList ? 4 : 24, 0, 0, 0),
            MarkerStyle = marker,
            Foreground = GetBrush(res, "TextTertiaryBrush", GhLight(154, 160, 173))
        };
        var itemForeground = GetBrush(res, "TextPrimaryBrush", GhLight(26, 26, 24));
        // A start of 0 or an unparsable value keeps the default, so a list written from "0." is
        // numbered from 1.
        if (l.IsOrdered && int.TryParse(l.OrderedStart, out var start) && start > 0)
            list.StartIndex = start;
        // Loose lists (with blank lines between items) get 24 × 0.3541666… = 8.5 above and below
        // each item; tight lists get none.
        var itemMargin = l.IsLoose ? BodyLineHeight * 0.3541666666666667 : 0;

        foreach (var item in l.OfType<Markdig.Syntax.ListItemBlock>())
        {
            var li = new System.Windows.Documents.ListItem
            {
                Margin = new Thickness(0, itemMargin, 0, itemMargin),
                Foreground = itemForeground
            };
            // Children convert at depth + 1. Every block except the last gets 6 below, replacing
            // the converter's own margin so blocks within one item stay close together.
            var children = item.ToList();
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                var converted = ConvertBlock(child, res, depth + 1);
                if (converted == null) continue;
                converted.Margin = new Thickness(0, 0, 0, i == children.Count - 1 ? 0 : 6);
                li.Blocks.Add(converted);
            }
            list.ListItems.Add(li);
        }
        return list;
    }

    /// <summary>
    /// A quote renders as a separate FlowDocument inside a FlowDocumentScrollViewer, framed by a
    /// 2-pixel left border. Its child blocks inherit the quote text brush from the inner document.
    /// </summary>
    private static System.Windows.Documents.Section ConvertQuote(Markdig.Syntax.QuoteBlock q, System.Windows.ResourceDictionary? res)
    {
        var borderBrush = GetBrush(res, "MdQuoteBorderBrush", GhLight(216, 218, 222));
        var textBrush = GetBrush(res, "MdQuoteTextBrush", GhLight(103, 108, 120));

        var innerDoc = new System.Windows.Documents.FlowDocument
        {
            FontSize = BodyFontSize,
            Foreground = textBrush,
            PagePadding = new Thickness(0),
            FontFamily = FontBody
        };
        foreach (var block in q)
        {
            var converted = ConvertBlock(block, res);
            if (converted != null) innerDoc.Blocks.Add(converted);
        }

        // With no toolbar and no vertical scrollbar, the viewer shows the whole quote inline.
        var inner = new System.Windows.Controls.FlowDocumentScrollViewer
        {
            Document = innerDoc,
            IsToolBarVisible = false,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
        };
        var wrapper = new System.Windows.Controls.Border
        {
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(2, 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(12, 2, 8, 2),
            Margin = new Thickness(0, 0, 0, BlockGap),
            Child = inner
        };

        // The quote's text is extracted now, while the inner document is at hand, and stored in
        // the container Tag; copying treats the quote as one chunk. If extraction throws, a
        // warning is logged and the quote contributes nothing to copied text.
        var section = new System.Windows.Documents.Section();
        string chunkText;
        try { chunkText = SelectedPlainText(innerDoc); }
        catch (Exception ex)
        {
            Services.Logger.Warn("[Markdown] 取引用块纯文本失败，复制时会缺这一段：" + ex.Message);
            chunkText = string.Empty;
        }
        section.Blocks.Add(new System.Windows.Documents.BlockUIContainer(wrapper) { Tag = chunkText });
        return section;
    }

    /// <summary>
    /// Builds one row group. The column count comes from the first row's cells. Markdig's
    /// per-column alignment is applied by index, and cells beyond the defined columns align left.
    /// </summary>
    private static System.Windows.Documents.Block ConvertTable(Markdig.Extensions.Tables.Table t, System.Windows.ResourceDictionary? res)
    {
        var borderBrush = GetBrush(res, "MdTableBorderBrush", GhLight(241, 242, 244));
        var headerFg = GetBrush(res, "MdTableHeaderFgBrush", GhLight(26, 26, 24));

        var wpfTable = new System.Windows.Documents.Table
        {
            Margin = new Thickness(0, 0, 0, BlockGap),
            BorderThickness = new Thickness(0),
            CellSpacing = 0,
        };

        var rowGroup = new System.Windows.Documents.TableRowGroup();
        wpfTable.RowGroups.Add(rowGroup);

        bool columnsAdded = false;
        foreach (var tableRow in t.OfType<Markdig.Extensions.Tables.TableRow>())
        {
            // Columns are added only for the first row; later rows with more cells add cells
            // without adding columns.
            if (!columnsAdded)
            {
                foreach (var _ in tableRow.OfType<Markdig.Extensions.Tables.TableCell>())
                    wpfTable.Columns.Add(new System.Windows.Documents.TableColumn());
                columnsAdded = true;
            }

            var wpfRow = new System.Windows.Documents.TableRow();
            int columnIndex = 0;

            foreach (var tableCell in tableRow.OfType<Markdig.Extensions.Tables.TableCell>())
            {
                // The alignment is nullable; null and Left both end up as left-aligned.
                var alignment = columnIndex < t.ColumnDefinitions.Count ? t.ColumnDefinitions[columnIndex].Alignment : null;
                System.Windows.TextAlignment cellAlign = alignment switch
                {
                    Markdig.Extensions.Tables.TableColumnAlign.Right => System.Windows.TextAlignment.Right,
                    Markdig.Extensions.Tables.TableColumnAlign.Center => System.Windows.TextAlignment.Center,
                    _ => System.Windows.TextAlignment.Left,
                };
                columnIndex++;

                var wpfCell = new System.Windows.Documents.TableCell
                {
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 8, 16, 8)
                };

                // Header rows are bold in the header colour. Every cell has only a bottom border
                // line.
                if (tableRow.IsHeader)
                {
                    wpfCell.FontWeight = FontWeights.Bold;
                    wpfCell.Foreground = headerFg;
                }

                bool addedContent = false;
                // A paragraph in a cell becomes a zero-margin paragraph built from its inlines.
                // Any other block goes through ConvertBlock and takes the column alignment.
                foreach (var block in tableCell)
                {
                    if (block is Markdig.Syntax.ParagraphBlock pb)
                    {
                        var p = new System.Windows.Documents.Paragraph { Margin = new Thickness(0), TextAlignment = cellAlign };
                        p.Inlines.AddRange(ConvertInlines(pb.Inline, res));
                        wpfCell.Blocks.Add(p);
                        addedContent = true;
                    }
                    else
                    {
                        var blockConverted = ConvertBlock(block, res);
                        if (blockConverted != null)
                        {
                            blockConverted.TextAlignment = cellAlign;
                            wpfCell.Blocks.Add(blockConverted);
                            addedContent = true;
                        }
                    }
                }
                // An empty cell still gets an empty paragraph, so every cell holds at least one
                // block.
                if (!addedContent) wpfCell.Blocks.Add(new System.Windows.Documents.Paragraph { Margin = new Thickness(0) });

                wpfRow.Cells.Add(wpfCell);
            }

            rowGroup.Rows.Add(wpfRow);
        }

        return wpfTable;
    }

    /// <summary>
    /// The horizontal rule is a 1-pixel border with a full line height (24) above and below. It has
    /// no Tag, so it adds nothing to copied text.
    /// </summary>
    private static System.Windows.Documents.Block ConvertHr(System.Windows.ResourceDictionary? res)
    {
        var line = new System.Windows.Controls.Border
        {
            Height = 1,
            Background = GetBrush(res, "MdHeadingBorderBrush", GhLight(241, 242, 244)),
            Margin = new Thickness(0, BodyLineHeight, 0, BodyLineHeight)
        };
        var wrapper = new System.Windows.Documents.Section();
        wrapper.Blocks.Add(new System.Windows.Documents.BlockUIContainer(line));
        return wrapper;
    }

    /// <summary>
    /// Rebuilds plain text for a whole document or a selection. When from or to is null, the whole
    /// document is used. Chunks are joined as described at AppendChunk.
    /// </summary>
    public static string SelectedPlainText(System.Windows.Documents.FlowDocument doc,
        System.Windows.Documents.TextPointer? from = null, System.Windows.Documents.TextPointer? to = null)
    {
        var sb = new System.Text.StringBuilder();
        AppendBlocks(doc.Blocks, from, to, sb);
        return sb.ToString();
    }

    private static void AppendBlocks(System.Windows.Documents.BlockCollection blocks,
        System.Windows.Documents.TextPointer? from, System.Windows.Documents.TextPointer? to, System.Text.StringBuilder sb)
    {
        foreach (var b in blocks) AppendBlock(b, from, to, sb);
    }

    /// <summary>
    /// UI containers contribute their Tag text whole, never clamped, when they overlap the range.
    /// Sections and list items recurse, and tables go row by row. Every other block (paragraphs)
    /// contributes only the part inside the range.
    /// </summary>
    private static void AppendBlock(System.Windows.Documents.Block b,
        System.Windows.Documents.TextPointer? from, System.Windows.Documents.TextPointer? to, System.Text.StringBuilder sb)
    {
        switch (b)
        {
            case System.Windows.Documents.BlockUIContainer buc:
                // Containers without a string Tag, such as rules, contribute nothing.
                if (buc.Tag is string chunk && Overlaps(buc, from, to)) AppendChunk(sb, chunk);
                break;
            case System.Windows.Documents.Section sec:
                AppendBlocks(sec.Blocks, from, to, sb);
                break;
            case System.Windows.Documents.List list:
                foreach (var item in list.ListItems) AppendBlocks(item.Blocks, from, to, sb);
                break;
            case System.Windows.Documents.Table table:
                AppendTable(table, from, to, sb);
                break;
            default:
                AppendChunk(sb, ClampedText(b, from, to));
                break;
        }
    }

    /// <summary>
    /// Each row becomes one line of cell texts joined by tabs, with line breaks inside a cell
    /// turned into spaces: cells "a" and "b\nc" give "a\tb c". Rows whose cells are all empty, for
    /// example rows outside the selection, are dropped. A partly selected row keeps empty fields
    /// between its tabs.
    /// </summary>
    private static void AppendTable(System.Windows.Documents.Table table,
        System.Windows.Documents.TextPointer? from, System.Windows.Documents.TextPointer? to, System.Text.StringBuilder sb)
    {
        foreach (var group in table.RowGroups)
        {
            foreach (var row in group.Rows)
            {
                var cells = new System.Collections.Generic.List<string>();
                foreach (var cell in row.Cells)
                {
                    var cellSb = new System.Text.StringBuilder();
                    AppendBlocks(cell.Blocks, from, to, cellSb);
                    cells.Add(cellSb.ToString().Replace("\r\n", " ").Replace("\n", " ").Trim());
                }
                if (cells.Count > 0 && !cells.All(c => c.Length == 0)) AppendChunk(sb, string.Join("\t", cells));
            }
        }
    }

    /// <summary>
    /// Null bounds mean everything overlaps. Otherwise the range must start before the block's end
    /// and end after its start; touching only at an edge does not count.
    /// </summary>
    private static bool Overlaps(System.Windows.Documents.Block b,
        System.Windows.Documents.TextPointer? from, System.Windows.Documents.TextPointer? to) =>
        from == null || to == null
        || (from.CompareTo(b.ContentEnd) < 0 && to.CompareTo(b.ContentStart) > 0);

    /// <summary>
    /// Narrows the range to the block: the start is the later of from and the block start, and the
    /// end is the earlier of to and the block end. An empty or inverted result gives "".
    /// </summary>
    private static string ClampedText(System.Windows.Documents.Block b,
        System.Windows.Documents.TextPointer? from, System.Windows.Documents.TextPointer? to)
    {
        var start = from != null && from.CompareTo(b.ContentStart) > 0 ? from : b.ContentStart;
        var end = to != null && to.CompareTo(b.ContentEnd) < 0 ? to : b.ContentEnd;
        return start.CompareTo(end) < 0 ? new System.Windows.Documents.TextRange(start, end).Text : string.Empty;
    }

    /// <summary>
    /// Only CR and LF are trimmed, so leading spaces and tabs survive. Empty chunks are skipped so
    /// blank separators don't pile up. Every chunk after the first is preceded by a CRLF.
    /// </summary>
    private static void AppendChunk(System.Text.StringBuilder sb, string? chunk)
    {
        var trimmed = chunk?.Trim('\r', '\n');
        if (string.IsNullOrEmpty(trimmed)) return;
        if (sb.Length > 0) sb.Append("\r\n");
        sb.Append(trimmed);
    }

    /// <summary>
    /// Call once for each RichTextBox that shows rendered Markdown, so that copying uses the
    /// rebuilt text.
    /// </summary>
    public static void AttachCopyHandler(System.Windows.Controls.RichTextBox rtb) =>
        System.Windows.DataObject.AddCopyingHandler(rtb, OnCopying);

    private static void OnCopying(object sender, System.Windows.DataObjectCopyingEventArgs e)
    {
        if (sender is not System.Windows.Controls.RichTextBox rtb) return;
        // When the copy starts in an element nested inside the RichTextBox, such as a code block's
        // TextBox, that element's own copy data is left alone.
        if (e.OriginalSource is System.Windows.DependencyObject src && !ReferenceEquals(src, rtb) && IsInsideHost(src, rtb))
            return;

        var sel = rtb.Selection;
        // An empty selection keeps the default copy data.
        if (sel == null || sel.IsEmpty || rtb.Document == null) return;

        string text;
        try { text = SelectedPlainText(rtb.Document, sel.Start, sel.End); }
        catch (Exception ex)
        {
            Services.Logger.Warn("[Copy] 重建复制文本失败，回落到原始选区文本：" + ex.Message);
            // The fallback uses the selection's raw text and collapses three or more line breaks
            // (each possibly followed by spaces or tabs) into one blank line.
            text = System.Text.RegularExpressions.Regex.Replace(sel.Text ?? string.Empty, @"(\r?\n[ \t]*){3,}", "\r\n\r\n");
        }
        // If trimming leaves nothing, the default copy data stays.
        text = text.Trim('\r', '\n', ' ', '\t');
        if (text.Length == 0) return;

        // Both the Unicode and the plain text format are set to the same string, overwriting what
        // the default copy placed there.
        e.DataObject.SetData(System.Windows.DataFormats.UnicodeText, text);
        e.DataObject.SetData(System.Windows.DataFormats.Text, text);
    }

    /// <summary>
    /// Walks up the visual parents from node and returns true if it reaches host. It stops at the
    /// first object that is not a visual, for example a document content element, and returns
    /// false.
    /// </summary>
    private static bool IsInsideHost(System.Windows.DependencyObject node, System.Windows.DependencyObject host)
    {
        while (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
        {
            if (ReferenceEquals(node, host)) return true;
            node = System.Windows.Media.VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// An unknown leaf block with lines shows its raw source text. An unknown container becomes a
    /// zero-margin section of its converted children, or null if none of them converted. Anything
    /// else is dropped.
    /// </summary>
    private static System.Windows.Documents.Block? ConvertFallback(Markdig.Syntax.MarkdownObject block, System.Windows.ResourceDictionary? res)
    {
        switch (block)
        {
            case Markdig.Syntax.LeafBlock leaf when leaf.Lines.Count > 0:
                var fb = new System.Windows.Documents.Paragraph { Margin = new Thickness(0, 0, 0, BlockGap) };
                fb.Inlines.Add(new System.Windows.Documents.Run(leaf.Lines.ToString().TrimEnd('\n', '\r')));
                return fb;
            case Markdig.Syntax.ContainerBlock container:
                var section = new System.Windows.Documents.Section { Margin = new Thickness(0) };
                foreach (var child in container)
                {
                    var wpf = ConvertBlock(child, res);
                    if (wpf != null) section.Blocks.Add(wpf);
                }
                return section.Blocks.Count > 0 ? section : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Links are semibold, in the link colour, without an underline; the underline appears only
    /// while the pointer is over the link. Navigation is handed to ExternalLink.Open with the
    /// absolute URI.
    /// </summary>
    private static void StyleHyperlink(System.Windows.Documents.Hyperlink hl, System.Windows.ResourceDictionary? res)
    {
        hl.Foreground = GetBrush(res, "MdLinkBrush", GhLight(50, 83, 160));
        hl.TextDecorations = null;
        hl.FontWeight = FontWeights.SemiBold;
        hl.MouseEnter += (s, _) => { if (s is System.Windows.Documents.Hyperlink h) h.TextDecorations = System.Windows.TextDecorations.Underline; };
        hl.MouseLeave += (s, _) => { if (s is System.Windows.Documents.Hyperlink h) h.TextDecorations = null; };
        hl.RequestNavigate += (_, e) => ExternalLink.Open(e.Uri.AbsoluteUri);
    }

    /// <summary>
    /// The URL becomes NavigateUri only if it parses as absolute; otherwise the link is styled but
    /// has no target.
    /// </summary>
    private static System.Windows.Documents.Hyperlink MakeHyperlink(string url, System.Windows.Documents.Inline content, System.Windows.ResourceDictionary? res)
    {
        var link = new System.Windows.Documents.Hyperlink(content);
        if (System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
            link.NavigateUri = uri;
        StyleHyperlink(link, res);
        return link;
    }

    /// <summary>
    /// Lazy: nothing is built until the result is enumerated, which the callers' AddRange does at
    /// once. insideLink is passed down to nested inlines.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Windows.Documents.Inline> ConvertInlines(Markdig.Syntax.Inlines.ContainerInline? container, System.Windows.ResourceDictionary? res, bool insideLink = false)
    {
        if (container is null) yield break;
        foreach (var inline in container)
            foreach (var wpf in ConvertInline(inline, res, insideLink))
                yield return wpf;
    }

    /// <summary>
    /// Maps one Markdig inline to zero or more WPF inlines.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Windows.Documents.Inline> ConvertInline(Markdig.Syntax.Inlines.Inline inline, System.Windows.ResourceDictionary? res, bool insideLink = false)
    {
        switch (inline)
        {
            case Markdig.Syntax.Inlines.LiteralInline literal:
                var text = literal.Content.ToString();
                // Inside a link, text stays a plain run so that no hyperlink is nested inside
                // another.
                if (insideLink)
                {
                    yield return new System.Windows.Documents.Run(text);
                    yield break;
                }
                // SplitBareUrls yields text segments, each with an optional URL. Segments with a
                // URL become links and the rest become plain runs.
                foreach (var (seg, segUrl) in ChatLinkText.SplitBareUrls(text))
                    yield return segUrl is null
                        ? (System.Windows.Documents.Inline)new System.Windows.Documents.Run(seg)
                        : MakeHyperlink(segUrl, new System.Windows.Documents.Run(seg), res);
                break;
            case Markdig.Syntax.Inlines.EmphasisInline emphasis:
                // "++" underlines, "~~" strikes through, any '^' run becomes a smaller
                // superscript, and any other doubled delimiter ('**', '__', '==') is bold. Single
                // delimiters, including a single '~' or '+', are italic.
                System.Windows.Documents.Span span = emphasis.DelimiterChar switch
                {
                    '+' when emphasis.DelimiterCount >= 2 => new System.Windows.Documents.Span { TextDecorations = System.Windows.TextDecorations.Underline },
                    '~' when emphasis.DelimiterCount >= 2 => new System.Windows.Documents.Span { TextDecorations = System.Windows.TextDecorations.Strikethrough },
                    '^' => new System.Windows.Documents.Span { BaselineAlignment = System.Windows.BaselineAlignment.Superscript, FontSize = 10.5 },
                    _ when emphasis.DelimiterCount >= 2 => new System.Windows.Documents.Bold(),
                    _ => new System.Windows.Documents.Italic()
                };
                span.Inlines.AddRange(ConvertInlines(emphasis, res, insideLink));
                yield return span;
                break;
            // The task checkbox is a 13×13 rounded box; a checked item gets a glyph from the Segoe
            // MDL2 Assets font centred inside it.
            case Markdig.Extensions.TaskLists.TaskList taskList:
                var checkBrush = GetBrush(res, "MdQuoteBorderBrush", GhLight(216, 218, 222));
                var checkmarkBrush = GetBrush(res, "TextSecondaryBrush", GhLight(103, 108, 120));
                var box = new System.Windows.Controls.Border
                {
                    Width = 13, Height = 13,
                    CornerRadius = new System.Windows.CornerRadius(3),
                    BorderBrush = checkBrush,
                    BorderThickness = new Thickness(1),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Margin = new Thickness(0, 0, 5, 0)
                };
                if (taskList.Checked)
                {
                    box.Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "\uE73E",
                        FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                        FontSize = 9,
                        Foreground = checkmarkBrush,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                }
                yield return new System.Windows.Documents.InlineUIContainer(box) { BaselineAlignment = System.Windows.BaselineAlignment.Center };
                break;
            // Inline code is a TextBlock inside a rounded Border, centred on the baseline and
            // shifted down 2 pixels. The block line height fixes its text line at 13 whatever the
            // font's own metrics are.
            case Markdig.Syntax.Inlines.CodeInline code:
                var codeBg = GetBrush(res, "MdInlineCodeBgBrush", GhLight(242, 243, 245));
                var codeFgBrush = GetBrush(res, "TextPrimaryBrush", GhLight(26, 26, 24));
                var codeText = new System.Windows.Controls.TextBlock
                {
                    Text = code.Content,
                    FontFamily = FontMono,
                    FontSize = 12.5,
                    Foreground = codeFgBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    LineHeight = 13,
                    LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                    Padding = new Thickness(6, 0, 6, 0)
                };
                var codeBorder = new System.Windows.Controls.Border
                {
                    Background = codeBg,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0, 4, 0, 4),
                    Child = codeText,
                    RenderTransform = new System.Windows.Media.TranslateTransform(0, 2),
                };
                yield return new System.Windows.Documents.InlineUIContainer(codeBorder) { BaselineAlignment = System.Windows.BaselineAlignment.Center };
                break;
            // Only absolute http or https image URLs get a picture; anything else renders the
            // alt-text children as ordinary inlines.
            case Markdig.Syntax.Inlines.LinkInline link when link.IsImage:
                System.Windows.Documents.InlineUIContainer? imgContainer = null;
                if (System.Uri.TryCreate(link.Url, System.UriKind.Absolute, out var imgUri)
                    && (imgUri.Scheme == System.Uri.UriSchemeHttp || imgUri.Scheme == System.Uri.UriSchemeHttps))
                {
                    // A thumbnail is an image whose alt text is exactly one literal equal to
                    // ChatTableImages.TableImageAlt. It gets a 64×64 box, a decode capped at 128
                    // px, and the TableRowImageTag. Other images start in a 240×160 box and decode
                    // up to 960 px.
                    var isTableThumb = link.FirstChild is Markdig.Syntax.Inlines.LiteralInline alt
                        && alt.NextSibling == null
                        && string.Equals(alt.Content.ToString(), ChatTableImages.TableImageAlt, StringComparison.Ordinal);
                    var image = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform };
                    var imgBorder = new System.Windows.Controls.Border
                    {
                        Child = image,
                        CornerRadius = new CornerRadius(8),
                        ClipToBounds = true,
                        Margin = new Thickness(0, 4, 0, 4),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Width = isTableThumb ? 64 : 240,
                        Height = isTableThumb ? 64 : 160,
                        Tag = isTableThumb ? TableRowImageTag : null,
                        Background = GetBrush(res, "MdInlineCodeBgBrush", GhLight(242, 243, 245))
                    };
                    // A click previews the image and a right-click opens the menu. Both use the
                    // normalised absolute URI, which is also the cache and live-container key.
                    var openUrl = imgUri.AbsoluteUri;
                    imgBorder.MouseLeftButtonUp += (_, _) => PreviewMarkdownImage(openUrl);
                    imgBorder.ContextMenu = BuildImageContextMenu(openUrl);
                    imgContainer = new System.Windows.Documents.InlineUIContainer(imgBorder) { BaselineAlignment = System.Windows.BaselineAlignment.Bottom };
                    // Loading starts at once. The container is returned immediately with the grey
                    // background and is updated when the load finishes.
                    LoadMarkdownImageAsync(image, imgBorder, imgContainer, openUrl, isTableThumb ? TableThumbMaxEdge : NormalImgMaxEdge);
                }
                if (imgContainer != null)
                    yield return imgContainer;
                else
                    foreach (var linkChild in ConvertInlines(link, res))
                        yield return linkChild;
                break;
            // For Markdig autolinks, TrimSwallowed may shorten the URL. Only the kept part is then
            // linked, and the cut remainder follows as plain text: if two characters are cut,
            // those two characters appear right after the link.
            case Markdig.Syntax.Inlines.LinkInline link:
                var url = link.Url ?? "";
                var trimmed = link.IsAutoLink ? ChatLinkText.TrimSwallowed(url) : url;
                if (link.IsAutoLink && trimmed.Length != url.Length)
                {
                    yield return MakeHyperlink(trimmed, new System.Windows.Documents.Run(trimmed), res);
                    yield return new System.Windows.Documents.Run(url.Substring(trimmed.Length));
                    yield break;
                }
                // A regular link keeps its own inline content as the visible text, with bare-URL
                // splitting turned off inside it.
                var wpfLink = new System.Windows.Documents.Hyperlink();
                wpfLink.Inlines.AddRange(ConvertInlines(link, res, insideLink: true));
                if (System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out var uri))
                    wpfLink.NavigateUri = uri;
                StyleHyperlink(wpfLink, res);
                yield return wpfLink;
                break;
            // Email autolinks point to "mailto:" plus the address but display the address alone.
            case Markdig.Syntax.Inlines.AutolinkInline auto:
                var autourl = auto.IsEmail ? "mailto:" + auto.Url : auto.Url;
                yield return MakeHyperlink(autourl, new System.Windows.Documents.Run(auto.Url), res);
                break;
            // Inline HTML shows as its literal tag text.
            case Markdig.Syntax.Inlines.HtmlInline html:
                var raw = html.Tag.ToString();
                if (!string.IsNullOrEmpty(raw))
                    yield return new System.Windows.Documents.Run(raw);
                break;
            // Hard breaks become line breaks; soft breaks become a space so that wrapped source
            // lines join up.
            case Markdig.Syntax.Inlines.LineBreakInline lb:
                yield return lb.IsHard ? new System.Windows.Documents.LineBreak() : new System.Windows.Documents.Run(" ");
                break;
            // Any other container inline is flattened into its converted children.
            case Markdig.Syntax.Inlines.ContainerInline nested:
                foreach (var wpf in ConvertInlines(nested, res, insideLink))
                    yield return wpf;
                break;
            default:
                // Leaf inlines without their own case are shown through ToString, unless that is
                // empty or starts with "Markdig.", which is what the type name looks like when
                // ToString is not overridden.
                if (inline is Markdig.Syntax.Inlines.LeafInline leaf && !string.IsNullOrEmpty(leaf.ToString()) && !leaf.ToString()!.StartsWith("Markdig.", StringComparison.Ordinal))
                    yield return new System.Windows.Documents.Run(leaf.ToString() ?? string.Empty);
                break;
        }
    }

    // 同时缓存成品与原始字节：换话题 / 回归聊天区重建时只重解码不重下载。
    private static readonly ConcurrentDictionary<string, System.Windows.Media.ImageSource> _imgCache = new();
    /// <summary>
    /// Order in which keys were put into _imgCache; the oldest queued keys are evicted once the
    /// queue passes MaxImgCacheEntries.
    /// </summary>
    private static readonly ConcurrentQueue<string> _imgCacheOrder = new();
    /// <summary>
    /// Raw downloaded or seeded bytes, keyed by absolute URL and shared by decoding, preview and
    /// save.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> _imgBytesCache = new();
    private static readonly ConcurrentQueue<string> _imgBytesCacheOrder = new();
    /// <summary>
    /// For each URL, weak references to every inline image container rendered for it, so a finished
    /// load can update each copy without keeping discarded documents alive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, System.Collections.Generic.List<System.WeakReference<System.Windows.Documents.InlineUIContainer>>> _liveTargets = new();

    /// <summary>
    /// Each cache is capped separately, by the length of its own order queue.
    /// </summary>
    private const int MaxImgCacheEntries = 400;
    /// <summary>
    /// A sentinel compared by reference to mark thumbnail borders.
    /// </summary>
    private static readonly object TableRowImageTag = new();
    private const int TableThumbMaxEdge = 128;
    private const int NormalImgMaxEdge = 960;

    /// <summary>
    /// Stores and enqueues the key. Once the queue passes 400, the oldest queued keys are removed
    /// from the dictionary until the queue is back at 400.
    /// </summary>
    private static void SetImgCache(string key, System.Windows.Media.ImageSource value)
    {
        _imgCache[key] = value;
        _imgCacheOrder.Enqueue(key);
        while (_imgCacheOrder.Count > MaxImgCacheEntries && _imgCacheOrder.TryDequeue(out var evicted))
            _imgCache.TryRemove(evicted, out _);
    }

    /// <summary>
    /// The same FIFO cap, applied to the byte cache.
    /// </summary>
    private static void SetImgBytesCache(string url, byte[] value)
    {
        _imgBytesCache[url] = value;
        _imgBytesCacheOrder.Enqueue(url);
        while (_imgBytesCacheOrder.Count > MaxImgCacheEntries && _imgBytesCacheOrder.TryDequeue(out var evicted))
            _imgBytesCache.TryRemove(evicted, out _);
    }

    // 同一个 URL 的气泡可能被重建了多次（渲染缓存、列表虚拟化），每个气泡的图片要能被单独刷新。
    private static void RegisterLiveContainer(string url, System.Windows.Documents.InlineUIContainer container)
    {
        // GetOrAdd creates one list per URL. The list itself is locked because List is not
        // thread-safe, and dead references are pruned on each add.
        var list = _liveTargets.GetOrAdd(url, _ => new System.Collections.Generic.List<System.WeakReference<System.Windows.Documents.InlineUIContainer>>());
        lock (list)
        {
            list.RemoveAll(w => !w.TryGetTarget(out _));
            list.Add(new System.WeakReference<System.Windows.Documents.InlineUIContainer>(container));
        }
    }

    /// <summary>
    /// Returns a snapshot of the containers still alive, pruning dead ones, so callers can iterate
    /// outside the lock.
    /// </summary>
    private static System.Collections.Generic.List<System.Windows.Documents.InlineUIContainer> LiveContainers(string url)
    {
        var result = new System.Collections.Generic.List<System.Windows.Documents.InlineUIContainer>();
        if (_liveTargets.TryGetValue(url, out var list))
        {
            lock (list)
            {
                list.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in list)
                    if (w.TryGetTarget(out var c)) result.Add(c);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns absolute http/https image URLs in document order, with duplicates kept. Text without
    /// "![" skips parsing entirely. If an exception occurs, whatever was collected before it is
    /// returned.
    /// </summary>
    public static System.Collections.Generic.List<string> ExtractImageUrls(string markdown)
    {
        var urls = new System.Collections.Generic.List<string>();
        if (string.IsNullOrEmpty(markdown)) return urls;
        if (markdown.IndexOf("![", System.StringComparison.Ordinal) < 0) return urls;  // 流式输出时退化为一次扫描，不能每帧整篇解析
        try { CollectImageUrls(Markdig.Markdown.Parse(markdown, Pipeline), urls); }
        catch { }
        return urls;
    }

    /// <summary>
    /// Recurses through container blocks and into each leaf block's inlines.
    /// </summary>
    private static void CollectImageUrls(Markdig.Syntax.Block block, System.Collections.Generic.List<string> urls)
    {
        switch (block)
        {
            case Markdig.Syntax.ContainerBlock container:
                foreach (var child in container) CollectImageUrls(child, urls);
                break;
            case Markdig.Syntax.LeafBlock leaf:
                if (leaf.Inline != null) CollectImageUrls(leaf.Inline, urls);
                break;
        }
    }

    /// <summary>
    /// Image links are themselves containers, so the recursion also reaches images nested in link
    /// text or emphasis.
    /// </summary>
    private static void CollectImageUrls(Markdig.Syntax.Inlines.ContainerInline container, System.Collections.Generic.List<string> urls)
    {
        foreach (var inline in container)
        {
            if (inline is Markdig.Syntax.Inlines.LinkInline link && link.IsImage
                && System.Uri.TryCreate(link.Url, System.UriKind.Absolute, out var uri)
                && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps))
            {
                urls.Add(uri.AbsoluteUri);
            }
            if (inline is Markdig.Syntax.Inlines.ContainerInline nested) CollectImageUrls(nested, urls);
        }
    }

    // 设计中心等会话缓存已拉取的字节，让气泡首次渲染就直接吃到产物
    public static void SeedImageBytes(string url, byte[]? bytes)
    {
        // An empty URL, null or empty bytes, and non-absolute URLs are ignored.
        if (string.IsNullOrEmpty(url) || bytes is null || bytes.Length == 0) return;
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)) return;
        // Keys use the absolute URI form so they match the lookups made by LoadMarkdownImageAsync.
        // TryAdd keeps bytes that are already cached; only a new key is queued and may evict the
        // oldest one.
        if (_imgBytesCache.TryAdd(uri.AbsoluteUri, bytes))
        {
            _imgBytesCacheOrder.Enqueue(uri.AbsoluteUri);
            while (_imgBytesCacheOrder.Count > MaxImgCacheEntries && _imgBytesCacheOrder.TryDequeue(out var evicted))
                _imgBytesCache.TryRemove(evicted, out _);
        }
    }

    /// <summary>
    /// 把图片绑到最初渲染出来的那个 Image 控件上。
    /// </summary>
    private static void LoadMarkdownImageAsync(
        System.Windows.Controls.Image image,
        System.Windows.Controls.Border border,
        System.Windows.Documents.InlineUIContainer container,
        string url,
        int maxEdge = NormalImgMaxEdge)
    {
        // Registered first, so this container also receives the result of a load for the same URL
        // that is already running, and any failure placeholder.
        RegisterLiveContainer(url, container);
        // Decoded images are cached per URL and size cap: "…/a.png|128" and "…/a.png|960" are
        // separate entries built from the same bytes.
        var cacheKey = url + "|" + maxEdge;
        // A cache hit applies the image synchronously on the calling thread and starts no task.
        if (_imgCache.TryGetValue(cacheKey, out var cached))
        {
            ApplyImage(image, border, container, cached);
            return;
        }

        // Fire and forget: download and decode run on the thread pool, and results are sent back
        // through PostToUi.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            if (!_imgBytesCache.TryGetValue(url, out var bytes))
            {
                // 404, 410 and 403 responses show the expired placeholder; any other failure shows
                // the load-failed one. Nothing is cached on failure, so a later render tries
                // again.
                try { bytes = await _imgHttp.GetByteArrayAsync(url); }
                catch (System.Net.Http.HttpRequestException ex) when (ex.StatusCode is System.Net.HttpStatusCode.NotFound
                                                                       or System.Net.HttpStatusCode.Gone
                                                                       or System.Net.HttpStatusCode.Forbidden)
                {
                    PostToUi(() => ApplyToLiveContainers(url, c => ShowImagePlaceholder(c, "图片已失效")));
                    return;
                }
                catch
                {
                    PostToUi(() => ApplyToLiveContainers(url, c => ShowImagePlaceholder(c, "图片加载失败")));
                    return;
                }
                SetImgBytesCache(url, bytes);
            }
            // Any exception while probing or decoding shows the decode-failed placeholder on every
            // live container for the URL.
            try
            {
                int w, h;
                // A frame created with DelayCreation is used only to read the pixel size, before
                // the real decode below.
                using (var probe = new System.IO.MemoryStream(bytes))
                {
                    var frame = System.Windows.Media.Imaging.BitmapFrame.Create(probe,
                        System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                        System.Windows.Media.Imaging.BitmapCacheOption.None);
                    w = frame.PixelWidth;
                    h = frame.PixelHeight;
                }
                var decode = new System.Windows.Media.Imaging.BitmapImage();
                decode.BeginInit();
                // OnLoad decodes fully at EndInit, so the memory stream is not needed afterwards.
                decode.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                decode.StreamSource = new System.IO.MemoryStream(bytes);
                // Images larger than maxEdge on either side decode scaled so the longer side
                // equals maxEdge: 3000×1500 at 960 gives a scale of 0.32 and 960×480. Smaller
                // images decode at full size.
                if (maxEdge > 0 && w > 0 && h > 0 && (w > maxEdge || h > maxEdge))
                {
                    var scaled = (double)maxEdge / System.Math.Max(w, h);
                    // Each side is at least 1: 5000×2 at 960 gives a scale of 0.192, the height
                    // rounds to 0 and is raised to 1.
                    decode.DecodePixelWidth = (int)System.Math.Max(1, System.Math.Round(w * scaled));
                    decode.DecodePixelHeight = (int)System.Math.Max(1, System.Math.Round(h * scaled));
                }
                decode.EndInit();
                // Freezing lets the bitmap, created on a pool thread, be used on the UI thread.
                decode.Freeze();
                SetImgCache(cacheKey, decode);
                // Every live container for the URL receives this decode, whatever size cap it was
                // created with.
                PostToUi(() => ApplyToLiveContainers(url, c => ApplyImageToContainer(c, decode)));
            }
            catch { PostToUi(() => ApplyToLiveContainers(url, c => ShowImagePlaceholder(c, "图片解码失败"))); }
        });
    }

    /// <summary>
    /// Queued at Background priority without waiting; nothing happens when there is no current
    /// Application.
    /// </summary>
    private static void PostToUi(System.Action action) =>
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Background);

    private static void ApplyToLiveContainers(string url, System.Action<System.Windows.Documents.InlineUIContainer> action)
    {
        foreach (var c in LiveContainers(url)) action(c);
    }

    /// <summary>
    /// Acts only while the container still holds a Border with an Image; once a placeholder has
    /// replaced the Image, later results leave the container alone.
    /// </summary>
    private static void ApplyImageToContainer(System.Windows.Documents.InlineUIContainer container, System.Windows.Media.ImageSource src)
    {
        if (container.Child is System.Windows.Controls.Border b && b.Child is System.Windows.Controls.Image img)
            ApplyImage(img, b, container, src);
    }

    /// <summary>
    /// The placeholder replaces whatever the border currently holds.
    /// </summary>
    private static void ShowImagePlaceholder(System.Windows.Documents.InlineUIContainer container, string text)
    {
        if (container.Child is System.Windows.Controls.Border b)
            ShowImagePlaceholder(b, text);
    }

    /// <summary>
    /// One shared client handles all image downloads, each limited to 30 seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _imgHttp = new() { Timeout = System.TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Design-result images are recognised by a path segment in the URL.
    /// </summary>
    private static bool IsDesignResultUrl(string url) => url.Contains("/design-results/");

    /// <summary>
    /// Returns cached bytes, or downloads and caches them. Any failure gives null and caches
    /// nothing.
    /// </summary>
    private static async System.Threading.Tasks.Task<byte[]?> EnsureImageBytesAsync(string url)
    {
        if (_imgBytesCache.TryGetValue(url, out var cached)) return cached;
        try
        {
            var bytes = await _imgHttp.GetByteArrayAsync(url);
            SetImgBytesCache(url, bytes);
            return bytes;
        }
        catch { return null; }
    }

    /// <summary>
    /// PNG is recognised by its four-byte signature; everything else is reported as JPEG.
    /// </summary>
    private static string SniffMime(byte[] b) =>
        b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 ? "image/png" : "image/jpeg";

    /// <summary>
    /// Hooks set by the host, receiving the bytes, MIME type and URL. When PreviewImage is unset, a
    /// click opens the URL through the shell instead; when SaveImage is unset, saving does nothing.
    /// </summary>
    public static System.Action<byte[], string, string>? PreviewImage;
    public static System.Action<byte[], string, string>? SaveImage;
    /// <summary>
    /// Receives the URL. The matching menu item appears only if this hook is set at the moment the
    /// menu is built.
    /// </summary>
    public static System.Action<string>? OpenImageInDesignCenter;

    /// <summary>
    /// The bytes are fetched off the UI thread, and the hook is then invoked synchronously on the
    /// dispatcher. A failed fetch ends silently.
    /// </summary>
    private static void PreviewMarkdownImage(string url)
    {
        if (PreviewImage is null)
        {
            // Shell launch failures are swallowed.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            return;
        }
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var bytes = await EnsureImageBytesAsync(url);
            if (bytes == null) return;
            System.Windows.Application.Current?.Dispatcher.Invoke(() => PreviewImage?.Invoke(bytes, SniffMime(bytes), url));
        });
    }

    private static void SaveMarkdownImage(string url)
    {
        if (SaveImage is null) return;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var bytes = await EnsureImageBytesAsync(url);
            if (bytes == null) return;
            System.Windows.Application.Current?.Dispatcher.Invoke(() => SaveImage?.Invoke(bytes, SniffMime(bytes), url));
        });
    }

    /// <summary>
    /// A new menu is built for each image, with preview and save items, plus a design-centre item
    /// for design-result URLs.
    /// </summary>
    private static System.Windows.Controls.ContextMenu BuildImageContextMenu(string url)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        var preview = new System.Windows.Controls.MenuItem { Header = "查看大图" };
        preview.Click += (_, _) => PreviewMarkdownImage(url);
        menu.Items.Add(preview);
        var save = new System.Windows.Controls.MenuItem { Header = "保存图片…" };
        save.Click += (_, _) => SaveMarkdownImage(url);
        menu.Items.Add(save);
        if (IsDesignResultUrl(url) && OpenImageInDesignCenter is not null)
        {
            var design = new System.Windows.Controls.MenuItem { Header = "在设计中心查看" };
            design.Click += (_, _) => OpenImageInDesignCenter?.Invoke(url);
            menu.Items.Add(design);
        }
        return menu;
    }

    /// <summary>
    /// Replaces the border's content with a centred icon glyph and a message and resets the
    /// background. Brushes come only from application resources or the fallbacks, never from a
    /// theme dictionary.
    /// </summary>
    private static void ShowImagePlaceholder(System.Windows.Controls.Border border, string text)
    {
        var icon = new System.Windows.Controls.TextBlock
        {
            Text = "\uE91B",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = GetBrush(null, "TextSecondaryBrush", Color.FromRgb(138, 144, 153)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        var label = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 12.5,
            Foreground = GetBrush(null, "TextSecondaryBrush", Color.FromRgb(138, 144, 153)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(16, 12, 16, 12),
        };
        panel.Children.Add(icon);
        panel.Children.Add(label);
        border.Background = GetBrush(null, "MdInlineCodeBgBrush", Color.FromRgb(243, 245, 247));
        border.Child = panel;
    }

    /// <summary>
    /// Sizes the image box, then sets the source; if the source is unchanged it returns at once.
    /// Thumbnails stay 64×64. Other images use their pixel size when the source is a bitmap,
    /// otherwise its DIP size, scaled down so the longer side is at most 480: 960×480 becomes
    /// 480×240, while 300×200 stays as it is, because the scale is never above 1.
    /// </summary>
    private static void ApplyImage(System.Windows.Controls.Image image, System.Windows.Controls.Border border, System.Windows.Documents.InlineUIContainer container, System.Windows.Media.ImageSource src)
    {
        if (ReferenceEquals(image.Source, src)) return;
        if (ReferenceEquals(border.Tag, TableRowImageTag))
        {
            border.Width = 64;
            border.Height = 64;
        }
        else
        {
            double srcW = src.Width, srcH = src.Height;
            if (src is System.Windows.Media.Imaging.BitmapSource bs && bs.PixelWidth > 0)
            {
                srcW = bs.PixelWidth;
                srcH = bs.PixelHeight;
            }
            if (srcW > 0 && srcH > 0)
            {
                var scale = System.Math.Min(1d, 480 / System.Math.Max(srcW, srcH));
                border.Width = srcW * scale;
                border.Height = srcH * scale;
            }
        }
        image.Source = src;
        // Clearing the background removes the grey loading tint behind the picture.
        border.Background = null;
        container.Child = null;
        container.Child = border;
    }

    /// <summary>
    /// Lookup order: the given dictionary, then the application resources, then a new brush from
    /// the fallback colour. Only SolidColorBrush values count, so other brush types stored under a
    /// key fall through. A new fallback brush is created on every call.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush GetBrush(System.Windows.ResourceDictionary? res, string key, Color fallback)
    {
        if (res is not null && res.Contains(key) && res[key] is System.Windows.Media.SolidColorBrush b) return b;
        try
        {
            if (System.Windows.Application.Current?.Resources[key] is System.Windows.Media.SolidColorBrush app) return app;
        }
        catch { }
        return new System.Windows.Media.SolidColorBrush(fallback);
    }
}
