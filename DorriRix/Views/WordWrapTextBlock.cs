/*
 * A TextBlock that breaks its text at word boundaries before layout. Measure and arrange record
 * the width left after horizontal padding. CreateTextLayout passes the text through Wrap, which
 * measures candidate lines with FormattedText in the current font and joins the chosen lines with
 * newlines. The style key makes the control use ordinary TextBlock styles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using DorriRix.Core.Text;

namespace DorriRix.Views;

/// <summary>
/// 배치 폭을 재서 어절 단위로 줄을 미리 나누고, 나눠진 줄에는 표준 줄바꿈이 손대지 않게 하는 <see cref="TextBlock"/>.
/// </summary>
public class WordWrapTextBlock : TextBlock
{
    /// <summary>
    /// Stays infinite until the first measure, so Wrap returns text unchanged before then.
    /// </summary>
    private double _wrapWidth = double.PositiveInfinity;

    protected override Type StyleKeyOverride => typeof(TextBlock);

    protected override Size MeasureOverride(Size availableSize)
    {
        // For example, a width of 200 with 8 padding on each side gives 184.
        _wrapWidth = availableSize.Width - Padding.Left - Padding.Right;
        return base.MeasureOverride(availableSize);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _wrapWidth = finalSize.Width - Padding.Left - Padding.Right;
        return base.ArrangeOverride(finalSize);
    }

    protected override TextLayout CreateTextLayout(string? text)
        => base.CreateTextLayout(Wrap(text));

    private string? Wrap(string? text)
    {
        if (string.IsNullOrEmpty(text) || TextWrapping == TextWrapping.NoWrap
            || !double.IsFinite(_wrapWidth) || _wrapWidth <= 0)
        {
            return text;
        }

        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Normalizing CRLF first stops a stray '\r' being measured. Empty paragraphs are kept so
        // blank lines survive the join.
        var paragraphs = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < paragraphs.Length; i++)
        {
            if (paragraphs[i].Length > 0)
            {
                paragraphs[i] = string.Join("\n",
                    WordWrap.Lines(paragraphs[i], _wrapWidth, s => new FormattedText(
                            s, culture, FlowDirection, typeface, FontSize, null).Width));
            }
        }

        return string.Join("\n", paragraphs);
    }
}
