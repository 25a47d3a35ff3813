/*
 * Fills the notice window at construction from an HTML asset chosen by the current UI language.
 * ParseNoticeHtml splits the HTML into text and image records, and the constructor turns each
 * record into a TextBlock or Image appended to ContentPanel. An exception while reading, parsing
 * or loading an image stops adding blocks and appends a fallback message after whatever was
 * already added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using QuabeVik.App.I18n;

namespace QuabeVik.App.Views;

public partial class WearingNoticeWindow : Window
{
    public WearingNoticeWindow()
    {
        InitializeComponent();

        var lang = Localizer.Instance.Current.Code;
        // "zh" maps to notice_cn.html and any other code to notice_<code>.html, so a language
        // without such an asset ends in the catch below.
        var fileName = "notice_" + (lang == "zh" ? "cn" : lang) + ".html";

        try
        {
            var html = ReadNoticeAsset(fileName);
            foreach (var block in ParseNoticeHtml(html))
            {
                // Bold text gets a larger font and a top margin so it reads as a heading; the
                // discard arm is never reached because the parser yields only the two record
                // types.
                Control control = block switch
                {
                    TextBlockData text => new TextBlock
                    {
                        Text = text.Text,
                        FontWeight = text.Bold ? FontWeight.Bold : FontWeight.Normal,
                        FontSize = text.Bold ? 15 : 13,
                        Foreground = Brushes.WhiteSmoke,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Margin = text.Bold ? new Thickness(0, 10, 0, 0) : new Thickness(0)
                    },
                    ImageBlockData image => new Image
                    {
                        Source = ReadNoticeImage(image.FileName),
                        Stretch = Avalonia.Media.Stretch.Uniform,
                        MaxWidth = 220,
                        Margin = new Thickness(0, 8, 12, 8),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                    },
                    _ => new TextBlock()
                };
                ContentPanel.Children.Add(control);
            }
        }
        catch
        {
            ContentPanel.Children.Add(new TextBlock
            {
                Text = "加载失败",
                Foreground = Brushes.WhiteSmoke
            });
        }

        // Appended on both the success and failure paths, leaving space after the last block.
        ContentPanel.Children.Add(new Border { Height = 16 });
    }

    private static string ReadNoticeAsset(string fileName)
    {
        using var stream = AssetLoader.Open(
            new Uri("avares://QuabeVik.App/Assets/notice/" + fileName));
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static Bitmap ReadNoticeImage(string fileName)
    {
        // Image src values from the HTML are appended to the same notice folder as they stand, so
        // they must be plain asset file names.
        using var stream = AssetLoader.Open(
            new Uri("avares://QuabeVik.App/Assets/notice/" + fileName));
        return new Bitmap(stream);
    }

    private record TextBlockData(string Text, bool Bold);
    private record ImageBlockData(string FileName);

    /// <summary>
    /// Tokenizes the body with one alternation regex and walks the tokens in order. Text collects
    /// in a buffer that FlushText turns into a block whenever an image or a strong boundary
    /// appears, so each text block carries the bold state that held while it was collected.
    /// </summary>
    private static IEnumerable<object> ParseNoticeHtml(string html)
    {
        // The greedy match runs from the first body tag to the last closing one; without a body
        // element the whole string is parsed.
        var bodyMatch = System.Text.RegularExpressions.Regex.Match(html, @"<body[^>]*>(.*)</body>",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var body = bodyMatch.Success ? bodyMatch.Groups[1].Value : html;
        // Removes Wingdings spans together with their content before tokenizing.
        body = System.Text.RegularExpressions.Regex.Replace(body, @"<span[^>]*class=""Wingdings""[^>]*>.*?</span>", "",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // The specific tags come before the catch-all tag alternative, so that alternative only
        // takes unlisted tags, which are then dropped; [^<]+ takes the text runs.
        var pattern = @"<img[^>]*src=""([^""]+)""[^>]*>|<strong>|</strong>|<br\s*/?>|</p>|</div>|<li>|</li>|<[^>]+>|[^<]+";

        var blocks = new List<object>();
        var sb = new System.Text.StringBuilder();
        var bold = false;

        void FlushText()
        {
            var text = System.Net.WebUtility.HtmlDecode(sb.ToString());
            text = System.Text.RegularExpressions.Regex.Replace(text, @"[ \t]+", " ");
            // Entities are decoded, spaces and tabs are collapsed, newline runs are squeezed to
            // one and the ends are trimmed; for example "\n\n a  b \n" becomes "a b". An empty
            // result adds no block.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\n{2,}", "\n").Trim('\n', ' ');
            if (text.Length > 0)
                blocks.Add(new TextBlockData(text, bold));
            sb.Clear();
        }

        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(body, pattern,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            var token = match.Value;

            if (token.StartsWith("<img", StringComparison.OrdinalIgnoreCase))
            {
                FlushText();
                blocks.Add(new ImageBlockData(match.Groups[1].Value));
                continue;
            }

            if (token.Equals("<strong>", StringComparison.OrdinalIgnoreCase))
            {
                FlushText();
                bold = true;
                continue;
            }

            if (token.Equals("</strong>", StringComparison.OrdinalIgnoreCase))
            {
                FlushText();
                bold = false;
                continue;
            }

            // List and line-break tokens only add a newline and do not flush, so list items stay
            // inside the current text block.
            if (token.Equals("<li>", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append('\n');
                continue;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(token, @"^<br\s*/?>$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || token.Equals("</p>", StringComparison.OrdinalIgnoreCase)
                || token.Equals("</div>", StringComparison.OrdinalIgnoreCase)
                || token.Equals("</li>", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append('\n');
                continue;
            }

            if (token.StartsWith("<", StringComparison.Ordinal))
                continue;

            // Whitespace inside text runs, including source newlines, collapses to one space, so
            // only newlines produced by tags survive.
            sb.Append(System.Text.RegularExpressions.Regex.Replace(token, @"\s+", " "));
        }

        // Emits any text left after the last token.
        FlushText();
        return blocks;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
