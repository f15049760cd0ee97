using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TextExpander.Core;
using Windows.System;

namespace TextExpander.App;

/// <summary>
/// What the dialog reports back: how it ended, and the answers given, keyed by field name.
/// </summary>
public sealed record FillInResult(
    FillInOutcome Outcome,
    IReadOnlyDictionary<string, string>? Values);
