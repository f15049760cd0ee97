using Microsoft.UI.Xaml;

namespace TextExpander.App.Controls;

/// <summary>In a <see cref="FlowPanel"/>, ends the line: what follows starts on the next one.</summary>
public sealed class FlowBreak : FrameworkElement
{
}
