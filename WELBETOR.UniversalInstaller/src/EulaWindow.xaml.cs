/*
 * Turns the lines of an EulaDocument into a read-only FlowDocument. The first line becomes a bold
 * title and short numbered lines become semi-bold headings. Web addresses inside any line become
 * hyperlinks that open through the shell. The checkbox handler enables Accept, and the two button
 * handlers set DialogResult for whoever opened the window.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;
using WELBETOR.UniversalInstaller.Core.Services;
using WELBETOR.UniversalInstaller.Localization;

namespace WELBETOR.UniversalInstaller;

/// <summary>
/// Pre-install EULA dialog.
///
/// Renders the <see cref="EulaDocument"/> as a formatted, selectable
/// document with clickable links. The checkbox in the window gates the
/// Accept button — without it the user can only read or decline, never
/// install. The result is reported via <see cref="Window.DialogResult"/>.
/// </summary>
public partial class EulaWindow : Window
{
    public EulaWindow(EulaDocument document)
    {
        // Checked before InitializeComponent, so no visual tree is built for a null document.
        ArgumentNullException.ThrowIfNull(document);

        InitializeComponent();

        Title = L10n.Get("EulaWindowTitle");
        // The header repeats the already localised window title instead of looking up a second
        // string.
        HeaderText.Text = Title;
        SubtitleText.Text = L10n.Get("EulaSubtitle");
        AuthoritativeNote.Text = L10n.Get("EulaAuthoritativeNote");
        AcceptCheck.Content = L10n.Get("EulaAcceptCheckBox");
        AcceptButton.Content = L10n.Get("EulaAcceptButton");
        DeclineButton.Content = L10n.Get("EulaDeclineButton");

        // The document is built once here; the rendered text does not change if the language
        // changes later.
        AgreementViewer.Document = BuildFlowDocument(document);
    }

    private static FlowDocument BuildFlowDocument(EulaDocument document)
    {
        var flowDocument = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12.5,
            Foreground = (Brush)Application.Current.Resources["Brush.Text"],
            LineHeight = 18,
            PagePadding = new Thickness(0),

            // Keep the content in a single scrolling column.
            ColumnWidth = 100_000
        };

        for (var index = 0; index < document.Lines.Count; index++)
        {
            var line = document.Lines[index];
            // The index is kept only to detect the first line, which gets title styling.
            var isFirst = index == 0;

            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, isFirst ? 0 : 10, 0, 0)
            };

            if (isFirst)
            {
                paragraph.FontSize = 15;
                paragraph.FontWeight = FontWeights.Bold;
                // This replaces the 10-unit top margin set above: the title has no space above it
                // and 6 units below.
                paragraph.Margin = new Thickness(0, 0, 0, 6);
            }
            else if (line.Length <= MaxHeadingLength && SectionHeadingPattern.IsMatch(line))
            {
                // A later line counts as a heading only if it has at most 60 characters and starts
                // with digits, optional whitespace and a period, so "3. Liability" qualifies. A
                // long numbered clause stays at normal weight.
                paragraph.FontWeight = FontWeights.SemiBold;
            }

            AppendTextWithLinks(paragraph, line);

            flowDocument.Blocks.Add(paragraph);
        }

        return flowDocument;
    }

    /// <summary>
    /// The last character of a match cannot be whitespace, '.', ',', ';', ':', ')' or ']'. A URL
    /// that ends a sentence or sits inside parentheses therefore links without that trailing
    /// punctuation.
    /// </summary>
    private static readonly Regex UrlPattern = new(
        @"https?://[^\s)\]]*[^\s.,;:)\]]",
        RegexOptions.Compiled);

    private static readonly Regex SectionHeadingPattern = new(
        @"^\d+\s*\.",
        RegexOptions.Compiled);

    private const int MaxHeadingLength = 60;

    private static void AppendTextWithLinks(Paragraph paragraph, string line)
    {
        // Marks the end of the text already emitted, so the text between links becomes plain Runs
        // in their original order.
        int position = 0;

        foreach (Match match in UrlPattern.Matches(line))
        {
            if (match.Index > position)
                paragraph.Inlines.Add(new Run(line[position..match.Index]));

            var hyperlink = new Hyperlink(new Run(match.Value))
            {
                NavigateUri = new Uri(match.Value),
                ToolTip = match.Value
            };
            // The hyperlink sits in a plain window rather than a navigation host, so this handler
            // has to open it.
            hyperlink.RequestNavigate += OnRequestNavigate;
            paragraph.Inlines.Add(hyperlink);

            position = match.Index + match.Length;
        }

        // Emits the text after the last link, or the whole line when it has no links.
        if (position < line.Length)
            paragraph.Inlines.Add(new Run(line[position..]));
    }

    private static void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute must be true to open a URL with the system's default handler on .NET
            // Core.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Not critical — the user can still read the agreement
            // inline — but we log that the click did not launch a browser.
            App.Log($"EULA: could not open '{e.Uri}': {ex.Message}");
        }

        // Marked handled whether or not a browser started.
        e.Handled = true;
    }

    /// <summary>
    /// IsChecked is a bool?, so an indeterminate (null) state keeps Accept disabled.
    /// </summary>
    private void OnAcceptCheckChanged(object sender, RoutedEventArgs e)
        => AcceptButton.IsEnabled = AcceptCheck.IsChecked == true;

    private void OnAcceptClick(object sender, RoutedEventArgs e)
        => DialogResult = true;

    private void OnDeclineClick(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
