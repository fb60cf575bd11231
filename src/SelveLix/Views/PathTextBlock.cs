/*
 * Shows a path in monospace and, at each measure, swaps in the longest middle-elided form that
 * fits the offered width. Binary search finds how many characters fit. The tooltip and automation
 * name always carry the full path.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using SelveLix.Foundation;

namespace SelveLix.Views;

/// <summary>A path shortened as the space narrows, keeping both its ends.</summary>
internal sealed class PathTextBlock : Decorator
{
    private readonly TextBlock _text = new() { FontFamily = Ui.Monospace, FontSize = 13 };
    private string _path = "";

    public PathTextBlock() => Child = _text;

    public string Path
    {
        get => _path;
        set
        {
            _path = value ?? "";
            ToolTip.SetTip(this, _path.Length > 0 ? _path : null);
            AutomationProperties.SetName(this, _path);
            _text.Text = _path;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var text = Fit(availableSize.Width);
        if (_text.Text != text) _text.Text = text;
        return base.MeasureOverride(availableSize);
    }

    private string Fit(double width)
    {
        // Unbounded width, paths under 8 characters and paths that already fit are shown whole.
        if (double.IsInfinity(width) || _path.Length < 8 || WidthOf(_path) <= width) return _path;
        int keep = 0, high = _path.Length - 1;
        while (keep < high)
        {
            // Rounding the middle up keeps the search moving when keep and high differ by one; if
            // nothing fits, keep ends at 0 and only "…" is shown.
            int middle = (keep + high + 1) / 2;
            if (WidthOf(Shortened(middle)) <= width) keep = middle; else high = middle - 1;
        }
        return Shortened(keep);
    }

    private string Shortened(int keep)
    {
        // A third goes to the start, the rest to the end: keep 9 on "/home/user/docs/file.txt"
        // gives start 3 and end 6, that is "/ho…le.txt".
        int start = keep / 3, end = keep - start;
        return _path[..start] + "…" + _path[^end..];
    }

    private double WidthOf(string text) =>
        new FormattedText(
            text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
            _text.FontSize, null).WidthIncludingTrailingWhitespace;
}
