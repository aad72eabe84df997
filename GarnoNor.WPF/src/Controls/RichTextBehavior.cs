/*
 * Turns an HTML string into a WPF FlowDocument for a FlowDocumentScrollViewer through the attached
 * Html property. Build parses the markup with HtmlAgilityPack, and AddBlock walks the top-level
 * nodes: block tags become paragraphs, lists, images or video cards, and AddInlines builds nested
 * inline runs. ApplyBlockFormatting and ApplyTextFormatting read inline CSS and legacy attributes
 * onto each element. Links and video cards open outside the document, through the shell or a modal
 * player window. The viewer's inner ScrollViewer is set to stay out of the outer smooth-scrolling
 * behaviour.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HtmlAgilityPack;
using GarnoNor.Infrastructure.Media;

namespace GarnoNor.WPF.Controls;
public static partial class RichTextBehavior
{
    /// <summary>
    /// Defaults to an empty string, so an unset property builds an empty but fully styled document.
    /// Every change rebuilds the whole document.
    /// </summary>
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.RegisterAttached("Html", typeof(string), typeof(RichTextBehavior), new PropertyMetadata(string.Empty, OnHtmlChanged));

    public static string GetHtml(DependencyObject element) => (string)element.GetValue(HtmlProperty);
    public static void SetHtml(DependencyObject element, string value) => element.SetValue(HtmlProperty, value);

    /// <summary>
    /// Only FlowDocumentScrollViewer targets are handled; on any other element, setting Html has no
    /// effect. Each handler is removed before it is added, so setting Html many times leaves
    /// exactly one subscription per event.
    /// </summary>
    private static void OnHtmlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not FlowDocumentScrollViewer viewer) return;
        viewer.IsSelectionEnabled = false;
        viewer.Loaded -= OnViewerLoaded;
        viewer.Loaded += OnViewerLoaded;
        viewer.PreviewMouseLeftButtonDown -= OnViewerPreviewMouseLeftButtonDown;
        viewer.PreviewMouseLeftButtonDown += OnViewerPreviewMouseLeftButtonDown;
        viewer.PreviewMouseLeftButtonUp -= OnViewerPreviewMouseLeftButtonUp;
        viewer.PreviewMouseLeftButtonUp += OnViewerPreviewMouseLeftButtonUp;
        // A null or non-string value reaches Build as null and yields the empty styled document.
        viewer.Document = Build(args.NewValue as string);
        // Called now and again on Loaded, because the inner ScrollViewer exists only after the
        // viewer's template is applied. Before that, this call finds nothing.
        DisableInnerSmoothScroll(viewer);
    }

    /// <summary>
    /// Null, empty or whitespace input returns the base document with no blocks. Markup that parses
    /// to text only goes through AddPlainText, which keeps its line breaks. Otherwise each
    /// top-level node is converted in order.
    /// </summary>
    internal static FlowDocument Build(string? html)
    {
        var document = new FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Justify,
            PagePadding = new Thickness(0),
            FontFamily = Application.Current?.TryFindResource("VazirFont") as FontFamily ?? new FontFamily("Vazirmatn"),
            FontSize = 14,
            LineHeight = 25
        };
        // A resource reference rather than a fixed brush, so the text colour follows the TextBrush
        // resource when it changes.
        document.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        TextOptions.SetTextFormattingMode(document, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(document, TextRenderingMode.ClearType);
        if (string.IsNullOrWhiteSpace(html)) return document;

        var parser = new HtmlDocument();
        parser.LoadHtml(html);
        // Checks every descendant, not only top-level nodes, so an element nested anywhere sends
        // the input down the HTML path.
        var hasElements = parser.DocumentNode.Descendants().Any(node => node.NodeType == HtmlNodeType.Element);
        if (!hasElements)
        {
            AddPlainText(document, parser.DocumentNode.InnerText);
            return document;
        }

        // The same version string goes to every image and video lookup made while building this
        // document.
        var contentVersion = GarnoNor.WPF.Services.ContentPreloadService.DescriptionVersion(html);

        foreach (var node in parser.DocumentNode.ChildNodes)
            AddBlock(document, node, contentVersion);
        return document;
    }

    /// <summary>
    /// Bare text nodes become their own paragraphs, and whitespace-only text between tags is
    /// dropped. Tags without a case are unwrapped and their children handled as blocks, so html,
    /// body, section and similar wrappers flatten into the document.
    /// </summary>
    private static void AddBlock(FlowDocument document, HtmlNode node, string contentVersion)
    {
        if (node.NodeType == HtmlNodeType.Text)
        {
            var text = Clean(node.InnerText);
            if (!string.IsNullOrWhiteSpace(text)) document.Blocks.Add(new Paragraph(new Run(text)));
            return;
        }

        switch (node.Name.ToLowerInvariant())
        {
            case "h1" or "h2" or "h3":
                // The size is chosen from the raw node name: h1 gives 24, h2 gives 20, and
                // anything else reaching this case gives 17.
                Paragraph heading = new() { FontWeight = FontWeights.Bold, FontSize = node.Name == "h1" ? 24 : node.Name == "h2" ? 20 : 17, Margin = new Thickness(0, 18, 0, 8) };
                ApplyBlockFormatting(heading, node);
                AddInlines(heading.Inlines, node);
                // Unlike paragraphs and centered blocks, headings and quotes are added even when
                // they end up with no inlines.
                document.Blocks.Add(heading);
                break;
            case "p" or "div":
                AddParagraph(document, node);
                break;
            case "ul" or "ol":
                AddList(document, node);
                break;
            case "blockquote":
                // The Thickness puts a 3-unit border on the right edge only.
                Paragraph quote = new() { Background = new SolidColorBrush(Color.FromRgb(36, 36, 36)), Padding = new Thickness(14), BorderBrush = new SolidColorBrush(Color.FromRgb(108, 99, 255)), BorderThickness = new Thickness(0,0,3,0) };
                ApplyBlockFormatting(quote, node);
                AddInlines(quote.Inlines, node);
                document.Blocks.Add(quote);
                break;
            case "center":
                Paragraph centered = new() { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 8) };
                ApplyBlockFormatting(centered, node);
                AddInlines(centered.Inlines, node);
                // An empty center element adds no block.
                if (centered.Inlines.Count > 0) document.Blocks.Add(centered);
                break;
            case "img":
                AddImage(document, node.GetAttributeValue("src", string.Empty), TextAlignment.Center, contentVersion);
                break;
            case "video":
                AddVideo(document, node, TextAlignment.Center, contentVersion);
                break;
            case "figure":
                AddFigure(document, node, contentVersion);
                break;
            default:
                // Recursion means block tags inside an unknown wrapper are still recognised at any
                // depth.
                foreach (var child in node.ChildNodes) AddBlock(document, child, contentVersion);
                break;
        }
    }

    /// <summary>
    /// Shared by p and div. An element that yields no inlines, such as an empty div, adds nothing.
    /// </summary>
    private static void AddParagraph(FlowDocument document, HtmlNode node)
    {
        Paragraph paragraph = new() { Margin = new Thickness(0, 4, 0, 8) };
        ApplyBlockFormatting(paragraph, node);
        AddInlines(paragraph.Inlines, node);
        if (paragraph.Inlines.Count > 0) document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Used when the markup has no elements. Entities are decoded, CR characters removed, and each
    /// LF becomes a LineBreak. For example, "a\r\nb\n" splits into ["a","b",""] and gives Run a,
    /// LineBreak, Run b, LineBreak. Empty segments still add breaks, so blank lines survive.
    /// </summary>
    private static void AddPlainText(FlowDocument document, string text)
    {
        Paragraph paragraph = new() { Margin = new Thickness(0, 4, 0, 8) };
        var segments = WebUtility.HtmlDecode(text).Replace("\r", string.Empty).Split('\n');
        for (var i = 0; i < segments.Length; i++)
        {
            // An empty segment adds no Run, but the LineBreak below is still added for it.
            if (segments[i].Length > 0) paragraph.Inlines.Add(new Run(segments[i]));
            if (i < segments.Length - 1) paragraph.Inlines.Add(new LineBreak());
        }
        if (paragraph.Inlines.Count > 0) document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Only direct li children become items; any other child of the list is ignored. A list nested
    /// inside an li has no inline case, so its text is flattened into that item's paragraph.
    /// </summary>
    private static void AddList(FlowDocument document, HtmlNode node)
    {
        List list = new()
        {
            MarkerStyle = node.Name.Equals("ol", StringComparison.OrdinalIgnoreCase) ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            Margin = new Thickness(18, 4, 0, 10)
        };
        // Alignment and styling on the ul or ol apply to the whole List, and each li's own styles
        // then apply to its paragraph.
        ApplyBlockFormatting(list, node);
        foreach (var item in node.Elements("li"))
        {
            var paragraph = new Paragraph();
            ApplyBlockFormatting(paragraph, item);
            AddInlines(paragraph.Inlines, item);
            list.ListItems.Add(new ListItem(paragraph));
        }
        // The list is added even when it has no li children.
        document.Blocks.Add(list);
    }

    /// <summary>
    /// Recursively converts child nodes into inlines inside target. Text uses IsNullOrEmpty rather
    /// than IsNullOrWhiteSpace, so spaces between inline tags are kept. Each formatting tag wraps
    /// its children in a matching Inline, and inline CSS on the tag is applied on top.
    /// </summary>
    private static void AddInlines(InlineCollection target, HtmlNode node)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Text)
            {
                var text = Clean(child.InnerText);
                if (!string.IsNullOrEmpty(text)) target.Add(new Run(text));
                continue;
            }

            switch (child.Name.ToLowerInvariant())
            {
                case "strong" or "b":
                    {
                        Bold bold = new();
                        AddInlines(bold.Inlines, child);
                        ApplyTextFormatting(bold, child);
                        target.Add(bold);
                        // continue skips the generic styled-span fallback below, which would
                        // otherwise process the same child a second time.
                        continue;
                    }
                case "em" or "i":
                    {
                        Italic italic = new();
                        AddInlines(italic.Inlines, child);
                        ApplyTextFormatting(italic, child);
                        target.Add(italic);
                        continue;
                    }
                case "u":
                    {
                        Underline underline = new();
                        AddInlines(underline.Inlines, child);
                        ApplyTextFormatting(underline, child);
                        target.Add(underline);
                        continue;
                    }
                case "strike" or "del" or "s":
                    {
                        Span span = new() { TextDecorations = TextDecorations.Strikethrough };
                        AddInlines(span.Inlines, child);
                        ApplyTextFormatting(span, child);
                        target.Add(span);
                        continue;
                    }
                // br has no children, so no formatting is read from it.
                case "br":
                    target.Add(new LineBreak());
                    continue;
                case "a":
                    var href = child.GetAttributeValue("href", string.Empty);
                    // A null result means an empty href or a non-web scheme. The link's children
                    // are then inlined directly into target, so the text stays but is not
                    // clickable.
                    var uri = ResolveLink(href);
                    if (uri is null)
                    {
                        AddInlines(target, child);
                        continue;
                    }
                    Hyperlink link = new() { NavigateUri = uri, Foreground = new SolidColorBrush(Color.FromRgb(123, 115, 255)), TextDecorations = TextDecorations.Underline, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand, ToolTip = uri.AbsoluteUri };
                    AddInlines(link.Inlines, child);
                    // A link with no visible content shows its raw href, so it never renders as an
                    // empty, unclickable span.
                    if (link.Inlines.Count == 0) link.Inlines.Add(new Run(href));
                    ApplyTextFormatting(link, child);
                    // Two handlers are attached, and the viewer also checks for links on mouse-up.
                    // Each path opens the URI in the external browser and marks its event handled.
                    link.RequestNavigate += OnHyperlinkRequestNavigate;
                    link.PreviewMouseLeftButtonUp += (_, args) =>
                    {
                        OpenExternal(uri);
                        args.Handled = true;
                    };
                    target.Add(link);
                    continue;
                case "code":
                    {
                        Span code = new() { FontFamily = new FontFamily("Consolas"), Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)) };
                        AddInlines(code.Inlines, child);
                        ApplyTextFormatting(code, child);
                        target.Add(code);
                        continue;
                    }
                case "sup" or "sub":
                    {
                        // Both sup and sub use a fixed size of 11 rather than one relative to the
                        // surrounding text.
                        Span script = new() { BaselineAlignment = child.Name.Equals("sup", StringComparison.OrdinalIgnoreCase) ? BaselineAlignment.Superscript : BaselineAlignment.Subscript, FontSize = 11 };
                        AddInlines(script.Inlines, child);
                        ApplyTextFormatting(script, child);
                        target.Add(script);
                        continue;
                    }
            }

            // Tags with no case of their own, such as span or font, only become a Span when they
            // carry a style, a dir attribute or are a font tag. Otherwise they are unwrapped, so
            // their children join target directly.
            if (HasTextFormatting(child))
            {
                Span styled = new();
                AddInlines(styled.Inlines, child);
                ApplyTextFormatting(styled, child);
                target.Add(styled);
            }
            else
            {
                AddInlines(target, child);
            }
        }
    }

    /// <summary>
    /// Applies the inline text styles first, then block-only settings. A CSS text-align overrides
    /// the legacy align attribute, and an unknown value keeps the block's current alignment.
    /// </summary>
    private static void ApplyBlockFormatting(Block block, HtmlNode node)
    {
        ApplyTextFormatting(block, node);
        var styles = CssStyles(node);
        var align = node.GetAttributeValue("align", string.Empty);
        if (styles.TryGetValue("text-align", out var cssAlign)) align = cssAlign;
        block.TextAlignment = align.Trim().ToLowerInvariant() switch
        {
            "left" => TextAlignment.Left,
            "center" => TextAlignment.Center,
            "right" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => block.TextAlignment
        };

        // line-height is resolved against the block's font size and clamped to 10–96. For example,
        // a unitless 1.8 with size 14 gives 25.2.
        if (styles.TryGetValue("line-height", out var lineHeight) && TryCssSize(lineHeight, block.FontSize, out var lineHeightValue))
            block.LineHeight = Math.Clamp(lineHeightValue, 10, 96);
    }

    /// <summary>
    /// Maps inline CSS, and the legacy font tag's attributes, onto a TextElement. Each property is
    /// set only when a value parses, so anything unrecognised leaves the inherited value in place.
    /// </summary>
    private static void ApplyTextFormatting(TextElement element, HtmlNode node)
    {
        var styles = CssStyles(node);
        var color = node.Name.Equals("font", StringComparison.OrdinalIgnoreCase) ? node.GetAttributeValue("color", string.Empty) : string.Empty;
        // When both are present, the CSS color wins over the font tag's color attribute.
        if (styles.TryGetValue("color", out var cssColor)) color = cssColor;
        if (TryBrush(color, out var foreground)) element.Foreground = foreground;

        var background = string.Empty;
        if (styles.TryGetValue("background-color", out var cssBackground)) background = cssBackground;
        else if (styles.TryGetValue("background", out var cssShorthand)) background = cssShorthand.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        if (TryBrush(background, out var backgroundBrush)) element.Background = backgroundBrush;

        var sizeText = styles.GetValueOrDefault("font-size");
        if (string.IsNullOrWhiteSpace(sizeText) && node.Name.Equals("font", StringComparison.OrdinalIgnoreCase))
        {
            // Legacy font sizes 1 to 7 map to fixed pixel values, and any other value is ignored.
            // For example, size="5" becomes "20px".
            sizeText = node.GetAttributeValue("size", string.Empty) switch
            {
                "1" => "10px",
                "2" => "12px",
                "3" => "14px",
                "4" => "16px",
                "5" => "20px",
                "6" => "24px",
                "7" => "30px",
                _ => string.Empty
            };
        }
        // Relative units resolve against the element's current FontSize, and the result is clamped
        // to 8–72. For example, "2em" over 14 gives 28.
        if (TryCssSize(sizeText, element.FontSize, out var size)) element.FontSize = Math.Clamp(size, 8, 72);

        var fontFamily = styles.GetValueOrDefault("font-family")?.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(fontFamily) && node.Name.Equals("font", StringComparison.OrdinalIgnoreCase))
            fontFamily = node.GetAttributeValue("face", string.Empty).Trim();
        // Values longer than 100 characters are ignored. Only the first family in a
        // comma-separated list is used, with its quotes trimmed.
        if (!string.IsNullOrWhiteSpace(fontFamily) && fontFamily.Length <= 100)
            element.FontFamily = new FontFamily(fontFamily.Split(',')[0].Trim().Trim('"', '\''));

        if (styles.TryGetValue("font-weight", out var fontWeight))
        {
            var value = fontWeight.Trim().ToLowerInvariant();
            // Only bold, bolder or a numeric weight of 600 or more give Bold. Every other value,
            // including 500 or lighter, resets the weight to Normal.
            element.FontWeight = value is "bold" or "bolder" || (int.TryParse(value, out var weight) && weight >= 600)
                ? FontWeights.Bold
                : FontWeights.Normal;
        }

        if (styles.TryGetValue("font-style", out var fontStyle))
            element.FontStyle = fontStyle.Contains("italic", StringComparison.OrdinalIgnoreCase) || fontStyle.Contains("oblique", StringComparison.OrdinalIgnoreCase)
                ? FontStyles.Italic
                : FontStyles.Normal;

        // Decorations exist only on Inline, so the rule is skipped for blocks. line-through is
        // checked before underline, so "underline line-through" gives strikethrough only.
        if (styles.TryGetValue("text-decoration", out var decoration) && element is Inline inline)
        {
            if (decoration.Contains("line-through", StringComparison.OrdinalIgnoreCase)) inline.TextDecorations = TextDecorations.Strikethrough;
            else if (decoration.Contains("underline", StringComparison.OrdinalIgnoreCase)) inline.TextDecorations = TextDecorations.Underline;
            else if (decoration.Contains("none", StringComparison.OrdinalIgnoreCase)) inline.TextDecorations = null;
        }

        var direction = node.GetAttributeValue("dir", string.Empty);
        // The CSS direction overrides the dir attribute. Values other than ltr or rtl leave the
        // inherited direction unchanged.
        if (styles.TryGetValue("direction", out var cssDirection)) direction = cssDirection;
        if (direction.Equals("ltr", StringComparison.OrdinalIgnoreCase))
            element.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
        else if (direction.Equals("rtl", StringComparison.OrdinalIgnoreCase))
            element.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.RightToLeft);
    }

    /// <summary>
    /// True when the node may carry formatting worth keeping in its own Span. A style attribute
    /// containing only unknown properties still counts.
    /// </summary>
    private static bool HasTextFormatting(HtmlNode node) =>
        !string.IsNullOrWhiteSpace(node.GetAttributeValue("style", string.Empty)) ||
        !string.IsNullOrWhiteSpace(node.GetAttributeValue("dir", string.Empty)) ||
        node.Name.Equals("font", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on ';' and then on the first ':' only, so values containing colons, such as URLs,
    /// stay whole. Names are case-insensitive, and a later duplicate declaration overwrites an
    /// earlier one.
    /// </summary>
    private static Dictionary<string, string> CssStyles(HtmlNode node)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var declaration in node.GetAttributeValue("style", string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = declaration.IndexOf(':');
            // Skips declarations with no colon or an empty name, such as ":red".
            if (separator <= 0) continue;
            var name = declaration[..separator].Trim();
            var value = declaration[(separator + 1)..].Trim();
            if (name.Length > 0 && value.Length > 0) values[name] = value;
        }
        return values;
    }

    /// <summary>
    /// Converts a CSS length to device-independent pixels. The suffix checks run in order, and
    /// "rem" comes before "em" because every "rem" also ends in "em". rem is fixed at 14 and does
    /// not use inheritedSize.
    /// </summary>
    private static bool TryCssSize(string? value, double inheritedSize, out double size)
    {
        size = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim().ToLowerInvariant();
        var multiplier = 1.0;
        if (text.EndsWith("px")) text = text[..^2];
        else if (text.EndsWith("pt")) { text = text[..^2]; multiplier = 4d / 3d; }
        else if (text.EndsWith("rem")) { text = text[..^3]; multiplier = 14; }
        else if (text.EndsWith("em")) { text = text[..^2]; multiplier = inheritedSize; }
        else if (text.EndsWith('%')) { text = text[..^1]; multiplier = inheritedSize / 100d; }
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var directFactor) && directFactor is > 0 and < 4)
        {
            size = directFactor * inheritedSize;
            return true;
        }

        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return false;
        size = parsed * multiplier;
        // Rejects zero, negative, infinite and NaN results, so callers never apply an unusable
        // size.
        return double.IsFinite(size) && size > 0;
    }

    /// <summary>
    /// ColorConverter accepts named colours and hex forms. Any parse exception becomes false rather
    /// than being thrown. The brush is frozen before it is returned.
    /// </summary>
    private static bool TryBrush(string? value, out SolidColorBrush? brush)
    {
        brush = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        try
        {
            if (ColorConverter.ConvertFromString(value.Trim()) is not Color color) return false;
            brush = new SolidColorBrush(color);
            brush.Freeze();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The alignment comes from substring matches on the class attribute, with media-left checked
    /// before media-right and center as the default. Only direct img, video and figcaption children
    /// are used, added in document order; any other child is ignored.
    /// </summary>
    private static void AddFigure(FlowDocument document, HtmlNode figure, string contentVersion)
    {
        var classes = figure.GetAttributeValue("class", string.Empty);
        var alignment = classes.Contains("media-left", StringComparison.OrdinalIgnoreCase) ? TextAlignment.Left
            : classes.Contains("media-right", StringComparison.OrdinalIgnoreCase) ? TextAlignment.Right
            : TextAlignment.Center;
        foreach (var child in figure.ChildNodes)
        {
            if (child.Name.Equals("img", StringComparison.OrdinalIgnoreCase))
                AddImage(document, child.GetAttributeValue("src", string.Empty), alignment, contentVersion);
            else if (child.Name.Equals("video", StringComparison.OrdinalIgnoreCase))
                AddVideo(document, child, alignment, contentVersion);
            else if (child.Name.Equals("figcaption", StringComparison.OrdinalIgnoreCase))
            {
                var caption = Clean(child.InnerText);
                if (!string.IsNullOrWhiteSpace(caption)) document.Blocks.Add(new Paragraph(new Run(caption)) { TextAlignment = alignment, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(145, 145, 145)), Margin = new Thickness(0, 2, 0, 12) });
            }
        }
    }

    private static void AddImage(FlowDocument document, string? source, TextAlignment alignment, string contentVersion)
    {
        // A null result from the asset cache means the source is missing or unusable, and no block
        // is added.
        var imageUri = AssetCacheService.ResolveForDisplay(source, "rich-images", contentVersion);
        if (imageUri is null) return;
        try
        {
            BitmapImage bitmap = new(imageUri);
            Image image = new()
            {
                Source = bitmap,
                MaxWidth = 760,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 10, 0, 10),
                HorizontalAlignment = ToHorizontalAlignment(alignment)
            };
            // The block's TextAlignment and the image's HorizontalAlignment are both set, so the
            // figure alignment holds either way.
            document.Blocks.Add(new BlockUIContainer(image) { TextAlignment = alignment });
        }
        catch
        {
            // A broken remote image should never block the whole description.
        }
    }

    /// <summary>
    /// Takes the src attribute, or falls back to the src of the first direct source child. A source
    /// that cannot be resolved for playback at build time adds no card.
    /// </summary>
    private static void AddVideo(FlowDocument document, HtmlNode node, TextAlignment alignment, string contentVersion)
    {
        var source = node.GetAttributeValue("src", string.Empty);
        if (string.IsNullOrWhiteSpace(source))
            source = node.SelectSingleNode("./source")?.GetAttributeValue("src", string.Empty) ?? string.Empty;
        if (AssetCacheService.ResolveForPlayback(source, "intro-videos", contentVersion) is null) return;
        var posterUri = AssetCacheService.ResolveForDisplay(node.GetAttributeValue("poster", string.Empty), "intro-posters", contentVersion);

        // The unresolved source string is passed on, so the card resolves it again when clicked.
        document.Blocks.Add(new BlockUIContainer(CreateVideoCard(source, contentVersion, posterUri, alignment)) { TextAlignment = alignment });
    }

    /// <summary>
    /// Grid children stack in the order they are added: poster image, dark overlay, round play
    /// badge, then the caption text at the bottom. Reordering the calls changes which layer sits on
    /// top.
    /// </summary>
    private static FrameworkElement CreateVideoCard(string source, string contentVersion, Uri? poster, TextAlignment alignment)
    {
        Border card = new()
        {
            Width = 760,
            MaxWidth = 760,
            Height = 320,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = Brushes.Black,
            BorderBrush = new SolidColorBrush(Color.FromRgb(72, 66, 120)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = ToHorizontalAlignment(alignment)
        };

        Grid content = new();
        if (poster is not null)
        {
            try
            {
                content.Children.Add(new Image
                {
                    Source = new BitmapImage(poster),
                    Stretch = Stretch.UniformToFill,
                    Opacity = 0.9
                });
            }
            catch
            {
                // Poster is decorative; the play button still opens the trailer.
            }
        }
        content.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)) });
        content.Children.Add(new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(38),
            Background = new SolidColorBrush(Color.FromArgb(225, 108, 99, 255)),
            Child = new TextBlock
            {
                Text = "\uE768",
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 32,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "پخش ویدیوی معرفی",
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 24)
        });
        card.Child = content;

        var button = new Button
        {
            Content = card,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 10, 0, 10),
            HorizontalAlignment = ToHorizontalAlignment(alignment)
        };
        // Playback is resolved again on each click. If it now returns null, the click does
        // nothing.
        button.Click += (_, _) =>
        {
            var playableSource = AssetCacheService.ResolveForPlayback(source, "intro-videos", contentVersion);
            if (playableSource is not null) OpenIntroVideo(playableSource, poster);
        };
        return button;
    }

    /// <summary>
    /// ShowDialog blocks until the window closes. Playback starts on Loaded, so the player is in
    /// the visual tree first, and Closed disposes it on every close path, including Escape.
    /// </summary>
    private static void OpenIntroVideo(Uri source, Uri? poster)
    {
        var player = new RichIntroVideoPlayer(source, poster, true);
        var window = new Window
        {
            Title = "ویدیوی معرفی GARNONOR",
            Content = player,
            Width = 980,
            Height = 620,
            MinWidth = 760,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current?.MainWindow,
            Background = Brushes.Black,
            FlowDirection = FlowDirection.RightToLeft
        };
        window.KeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Escape) window.Close();
        };
        window.Loaded += (_, _) => player.StartAt(TimeSpan.Zero, true);
        window.Closed += (_, _) => player.Dispose();
        window.ShowDialog();
    }

    private static HorizontalAlignment ToHorizontalAlignment(TextAlignment alignment) => alignment switch
    {
        TextAlignment.Left => HorizontalAlignment.Left,
        TextAlignment.Right => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center
    };

    private static Uri? ResolveLink(string? href)
    {
        if (string.IsNullOrWhiteSpace(href)) return null;
        var value = href.Trim();
        if (value.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) value = "https://" + value;
        if (Uri.TryCreate(value, UriKind.Absolute, out var absolute)) return IsWebLink(absolute) ? absolute : null;
        if (Uri.TryCreate(new Uri("https://hub.example/"), value.TrimStart('/'), out var relative) && IsWebLink(relative)) return relative;
        return null;
    }

    private static bool IsWebLink(Uri uri) =>
        uri.IsAbsoluteUri &&
        (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
         uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Walks up from the clicked element to the nearest link URI. When one is found, it opens it
    /// and handles the event so the document does nothing further with the click.
    /// </summary>
    private static void OnViewerPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs args)
    {
        var uri = FindLinkUri(args.OriginalSource as DependencyObject);
        if (uri is null) return;
        OpenExternal(uri);
        args.Handled = true;
    }

    /// <summary>
    /// Each left press tells SmoothScrollBehavior to activate this viewer's inner ScrollViewer, the
    /// one registered as nested in DisableInnerSmoothScroll.
    /// </summary>
    private static void OnViewerPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
    {
        if (sender is not FlowDocumentScrollViewer viewer) return;
        var scrollViewer = FindVisualChild<ScrollViewer>(viewer);
        if (scrollViewer is not null)
            SmoothScrollBehavior.ActivateNestedScrollViewer(scrollViewer);
    }

    private static void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs args)
    {
        OpenExternal(args.Uri);
        args.Handled = true;
    }

    private static void OnViewerLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is FlowDocumentScrollViewer viewer)
            DisableInnerSmoothScroll(viewer);
    }

    /// <summary>
    /// Uses the ScrollViewer that FindVisualChild returns. Smooth scrolling is turned off on it,
    /// and it is registered with SmoothScrollBehavior as a nested viewer. If nothing is found, for
    /// example before the template is applied, nothing happens.
    /// </summary>
    private static void DisableInnerSmoothScroll(DependencyObject root)
    {
        var scrollViewer = FindVisualChild<ScrollViewer>(root);
        if (scrollViewer is not null)
        {
            SmoothScrollBehavior.SetIsEnabled(scrollViewer, false);
            SmoothScrollBehavior.RegisterNestedScrollViewer(scrollViewer);
        }
    }

    /// <summary>
    /// Returns the nearest ancestor's URI: either a FrameworkElement whose Tag is a Uri, or a
    /// Hyperlink with a NavigateUri. It returns null once the chain of parents runs out.
    /// </summary>
    private static Uri? FindLinkUri(DependencyObject? source)
    {
        for (var current = source; current is not null; current = ParentOf(current))
        {
            if (current is FrameworkElement { Tag: Uri tagUri }) return tagUri;
            if (current is Hyperlink { NavigateUri: { } hyperlinkUri }) return hyperlinkUri;
        }
        return null;
    }

    /// <summary>
    /// Mixes the logical and visual trees. FrameworkElements prefer their logical parent, content
    /// elements such as Run and Hyperlink have only a logical parent, and anything else uses its
    /// visual parent.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject current)
    {
        if (current is FrameworkElement element) return element.Parent ?? TryVisualParent(element);
        if (current is FrameworkContentElement contentElement) return contentElement.Parent;
        return TryVisualParent(current);
    }

    /// <summary>
    /// VisualTreeHelper.GetParent throws for objects that are not visuals, so the walk ends with
    /// null instead of an exception.
    /// </summary>
    private static DependencyObject? TryVisualParent(DependencyObject current)
    {
        try { return VisualTreeHelper.GetParent(current); }
        catch { return null; }
    }

    /// <summary>
    /// Tries the shell's handler for the URL first, then explorer.exe with the URL as its argument.
    /// If both fail, the error is swallowed and nothing happens.
    /// </summary>
    private static void OpenExternal(Uri? uri)
    {
        if (uri is null) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", uri.AbsoluteUri) { UseShellExecute = false }); }
            catch { }
        }
    }

    /// <summary>
    /// Decodes HTML entities, drops CR characters and turns each LF into a space, as HTML collapses
    /// source line breaks.
    /// </summary>
    private static string Clean(string text) => WebUtility.HtmlDecode(text).Replace("\r", string.Empty).Replace("\n", " ");
}
