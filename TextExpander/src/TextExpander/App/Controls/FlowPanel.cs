using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace TextExpander.App.Controls;

/// <summary>
/// Lays its children out in lines, like words of text: each follows the one before until the
/// line is full, then the next line starts. A <see cref="FlowBreak"/> starts a new line.
/// </summary>
public sealed class FlowPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
        {
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        }

        var width = 0.0;
        var height = 0.0;
        Layout(availableSize.Width, (_, rect) =>
        {
            width = Math.Max(width, rect.X + rect.Width);
            height = Math.Max(height, rect.Y + rect.Height);
        });
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, (child, rect) => child.Arrange(rect));
        return finalSize;
    }

    /// <summary>
    /// Places every child by its desired size: <paramref name="place"/> gets each child and its
    /// slot, which is as tall as the child's line, so a child's vertical alignment works within it.
    /// </summary>
    private void Layout(double width, Action<UIElement, Rect> place)
    {
        var line = new List<UIElement>();
        var x = 0.0;
        var y = 0.0;
        var lineHeight = 0.0;
        var lastHeight = 0.0;

        void EndLine()
        {
            // An empty line, between two breaks, is as tall as the line before it.
            var height = line.Count == 0 ? lastHeight : lineHeight;
            var left = 0.0;
            foreach (var child in line)
            {
                place(child, new Rect(left, y, child.DesiredSize.Width, height));
                left += child.DesiredSize.Width;
            }
            y += height;
            lastHeight = height;
            line.Clear();
            x = 0;
            lineHeight = 0;
        }

        foreach (var child in Children)
        {
            if (child is FlowBreak)
            {
                place(child, new Rect(x, y, 0, 0));
                EndLine();
                continue;
            }

            var size = child.DesiredSize;
            if (x > 0 && x + size.Width > width)
            {
                EndLine();
            }
            line.Add(child);
            x += size.Width;
            lineHeight = Math.Max(lineHeight, size.Height);
        }

        if (line.Count > 0)
        {
            EndLine();
        }
    }
}
