using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TextExpander.App.Controls;
using TextExpander.App.Native;
using TextExpander.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using WinRT.Interop;
using System.IO;

namespace TextExpander.App;

/// <summary>A popup that collects the values of a snippet's fill-in fields.</summary>
public sealed partial class FillInWindow : Window
{
    // The snippet renders in the browser; the window only grows once the page reports its height.
    private const double ClientWidth = 480;
    private const double MaxClientHeight = 560;
    private const double MinPageHeight = 80;
    // Width of one space, in pixels.
    private const double SpaceWidth = 4;
    // Only this origin is served; navigation anywhere else is blocked.
    private const string PageAddress = "https://fillin.textexpander.example/";

    // Values for the outcomes that insert nothing.
    private static IReadOnlyDictionary<string, string> Empty { get; } = new Dictionary<string, string>();

    private readonly string _template;
    private readonly IReadOnlyList<Placeholder> _placeholders;
    private readonly List<(Placeholder Placeholder, Control Control)> _fields = [];
    private readonly Dictionary<string, List<TextBlock>> _mirrors = [];
    private readonly TaskCompletionSource<FillInResult> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // The page signals once it has laid out and revealed itself. Null in fallback or after showing.
    private TaskCompletionSource? _pageShown;

    // Latest field values reported by the page. Used at insert time when the page is active.
    private IReadOnlyDictionary<string, string> _pageValues = Empty;

    // Whether the page is the live surface. False once fallback rendering has started.
    private bool _pageInUse;

    // The window content is complete and may be activated, resized, inspected.
    private bool _ready;
    private uint _browserProcessId;
    private PointInt32 _anchor;
    private bool _wasActive;

    /// <summary>Creates the window for one snippet.</summary>
    public FillInWindow(string shortcut, string template)
    {
        InitializeComponent();
        _template = template;
        _placeholders = Placeholders.Parse(template);
        ShortcutText.Text = shortcut;
        Title = "Fill in " + shortcut;
        HintText.Text = _placeholders.Count > 1
            ? "Tab moves between fields · Enter inserts · Esc cancels"
            : "Enter inserts · Esc cancels";

        WindowIcon.Apply(this);
        AppWindow.IsShownInSwitchers = false;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            presenter.IsResizable = false;
        }

        Activated += OnActivated;
        Closed += (_, _) =>
        {
            _result.TrySetResult(new FillInResult(FillInOutcome.Cancelled, Empty));
            SnippetView.Close();
        };
    }

    /// <summary>Shows the window, returns its result on one of the protocol’s three outcomes.</summary>
    public Task<FillInResult> ShowAsync(PointInt32 anchor)
    {
        // Size before showing so the window never flashes at its default size.
        _anchor = anchor;
        PopupPlacement.Place(AppWindow, anchor, ClientWidth, 300);
        Activate();
        Foreground.Take(WindowNative.GetWindowHandle(this));
        return _result.Task;
    }

    // The first occurrence of a placeholder becomes a focusable field; later ones mirror its value live.
    private void Add(TemplatePart part)
    {
        if (part is TextPart text)
        {
            AddText(text.Text);
        }
        else if (part is FieldPart { IsFirst: true } field)
        {
            Flow.Children.Add(CreateField(field.Placeholder));
        }
        else if (part is FieldPart mirror)
        {
            Flow.Children.Add(CreateMirror(mirror.Placeholder));
        }
    }

    private void AddText(string textValue)
    {
        var lines = textValue.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                Flow.Children.Add(new FlowBreak());
            }
            var line = lines[i];
            // A line can begin with a space while the text before it ends at a template's or field's edge,
            // where there is no trailing space to draw it.
            var indent = line.Length - line.TrimStart().Length;
            if (indent > 0)
            {
                Flow.Children.Add(new Border { Width = indent * SpaceWidth });
            }
            foreach (Match word in Word().Matches(line))
            {
                Flow.Children.Add(new TextBlock
                {
                    Text = word.Groups[1].Value,
                    Margin = new Thickness(0, 0, word.Groups[2].Length * SpaceWidth, 0),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
        }
    }

    private Control CreateField(Placeholder placeholder)
    {
        Control field;
        switch (placeholder.Kind)
        {
            case PlaceholderKind.Date:
                var datePicker = new CalendarDatePicker
                {
                    Date = DateTimeOffset.Now,
                    PlaceholderText = placeholder.Label,
                    Width = 150,
                };
                datePicker.DateChanged += (_, _) => UpdateMirrors();
                field = datePicker;
                break;
            case PlaceholderKind.Dropdown:
                var list = new ComboBox
                {
                    ItemsSource = placeholder.Options,
                    SelectedIndex = placeholder.Options.Count > 0 ? 0 : -1,
                    PlaceholderText = placeholder.Label,
                    MinWidth = 110,
                };
                list.SelectionChanged += (_, _) => UpdateMirrors();
                field = list;
                break;
            default:
                var textBox = new TextBox
                {
                    PlaceholderText = placeholder.Label,
                    Width = Math.Clamp(placeholder.Label.Length * 7.5 + 36, 100, 240),
                };
                textBox.TextChanged += (_, _) => UpdateMirrors();
                field = textBox;
                break;
        }

        field.Margin = new Thickness(0, 2, 4, 2);
        field.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(field, placeholder.Label);
        AutomationProperties.SetName(field, placeholder.Label);
        _fields.Add((placeholder, field));
        return field;
    }

    private TextBlock CreateMirror(Placeholder placeholder)
    {
        var label = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"],
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (!_mirrors.TryGetValue(placeholder.Key, out var copies))
        {
            _mirrors[placeholder.Key] = copies = [];
        }
        copies.Add(label);
        return label;
    }

    private void UpdateMirrors()
    {
        if (_mirrors.Count == 0)
        {
            return;
        }
        var values = CollectValues(forDisplay: true);
        foreach (var (key, labels) in _mirrors)
        {
            foreach (var label in labels)
            {
                label.Text = values.GetValueOrDefault(key, "");
            }
        }
    }

    // For display, an empty field shows its label in brackets.
    private Dictionary<string, string> CollectValues(bool forDisplay = false)
    {
        var values = new Dictionary<string, string>();
        foreach (var (placeholder, control) in _fields)
        {
            var value = control switch
            {
                TextBox text => text.Text,
                ComboBox list => list.SelectedItem as string ?? "",
                CalendarDatePicker { Date: { } date } => Placeholders.FormatDate(DateOnly.FromDateTime(date.DateTime), CultureInfo.CurrentCulture),
                _ => "",
            };
            values[placeholder.Key] = forDisplay && value.Length == 0 ? "[" + placeholder.Label + "]" : value;
        }
        return values;
    }

    private async void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        if (await ShowPageAsync())
        {
            return;
        }
        // The page is unavailable: render the fields natively.
        SnippetView.Visibility = Visibility.Collapsed;
        FlowScroller.Visibility = Visibility.Visible;
        foreach (var part in FillInLayout.Build(_template))
        {
            Add(part);
        }
        UpdateMirrors();
        Fit();
        _ready = true;
        if (_fields.Count > 0)
        {
            _fields[0].Control.Focus(FocusState.Programmatic);
        }
    }

    // The page is built in memory and served through a virtual host name.
    // Nothing outside it can be served, it cannot navigate anywhere, and it talks only via web messages.
    private async Task<bool> ShowPageAsync()
    {
        try
        {
            await SnippetView.EnsureCoreWebView2Async();
            var core = SnippetView.CoreWebView2;
            _browserProcessId = core.BrowserProcessId;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Editable fields need native cut, copy, and paste, so keep their menu and refuse
            // every other one, including "View source" and "Open link in new window".
            core.ContextMenuRequested += (_, e) =>
            {
                if (!e.ContextMenuTarget.IsEditable)
                {
                    e.Handled = true;
                }
            };
            core.NavigationStarting += (_, e) =>
            {
                if (e.Uri != PageAddress)
                {
                    e.Cancel = true;
                }
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.WebMessageReceived += (_, e) => OnPageMessage(e.WebMessageAsJson);

            var dark = ((FrameworkElement)Content).ActualTheme == ElementTheme.Dark;
            core.Profile.PreferredColorScheme = dark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
            (var accent, var accentText) = ThemeColors.Accent(dark);
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var page = Encoding.UTF8.GetBytes(FillInDocument.Build(_template, dark, accent, accentText, nonce));
            core.AddWebResourceRequestedFilter(PageAddress, CoreWebView2WebResourceContext.Document);
            core.WebResourceRequested += (_, e) => e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(page).AsRandomAccessStream(), 200, "OK", "Content-Type: text/html; charset=utf-8");

            _pageShown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            core.Navigate(PageAddress);
            await _pageShown.Task.WaitAsync(TimeSpan.FromSeconds(5));
            return true;
        }
        catch (Exception)
        {
            _pageShown = null;
            SnippetView.Close();
            return false;
        }
    }

    private void OnPageMessage(string json)
    {
        if (_pageShown is null)
        {
            return;
        }
        FillInMessage? message;
        try
        {
            message = JsonSerializer.Deserialize(json, FillInMessageJson.Default.FillInMessage);
        }
        catch (JsonException)
        {
            return;
        }
        switch (message?.Type)
        {
            case "size":
                FitPage(message.Height);
                if (_pageShown.TrySetResult())
                {
                    _pageInUse = _ready = true;
                    SnippetView.Opacity = 1;
                    SnippetView.Focus(FocusState.Programmatic);
                    SnippetView.CoreWebView2.PostWebMessageAsString("focus");
                }
                break;
            case "values":
                _pageValues = FromPage(message.Values);
                break;
            case "insert":
                Finish(new FillInResult(FillInOutcome.Inserted, FromPage(message.Values)));
                break;
            case "cancel":
                Finish(new FillInResult(FillInOutcome.Cancelled, Empty));
                break;
        }
    }

    // Every placeholder's key is present in every result, even if the page omitted one.
    private Dictionary<string, string> FromPage(Dictionary<string, string>? values)
    {
        var result = new Dictionary<string, string>();
        foreach (var placeholder in _placeholders)
        {
            var text = values?.GetValueOrDefault(placeholder.Key) ?? "";
            if (placeholder.Kind == PlaceholderKind.Date && DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                // The page's picker speaks ISO; the inserted text speaks the culture.
                text = Placeholders.FormatDate(date, CultureInfo.CurrentCulture);
            }
            result[placeholder.Key] = text;
        }
        return result;
    }

    // The page reports its content height. The web view has no height limit, so its content
    // can be larger than the client area: the page scrolls, and the window keeps its maximum
    // instead of growing off a small screen.
    private void FitPage(double contentHeight)
    {
        SnippetView.Height = contentHeight;
        Root.Measure(new Windows.Foundation.Size(ClientWidth, double.PositiveInfinity));
        var overflow = Root.DesiredSize.Height - MaxClientHeight;
        if (overflow > 0)
        {
            SnippetView.Height = Math.Max(MinPageHeight, contentHeight - overflow);
        }
        Fit();
    }

    // Sizes the window to its content, up to the maximum height.
    private void Fit()
    {
        Root.Measure(new Windows.Foundation.Size(ClientWidth, double.PositiveInfinity));
        PopupPlacement.Place(AppWindow, _anchor, ClientWidth, Math.Min(MaxClientHeight, Root.DesiredSize.Height));
    }

    private IReadOnlyDictionary<string, string> CurrentValues() => _pageInUse ? _pageValues : CollectValues();

    // Losing activation abandons the fill-in, unless the foreground window then belongs to this
    // process or to the page's browser process. The check waits a moment for focus to settle.
    private async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            _wasActive = true;
            return;
        }
        if (!_wasActive)
        {
            return;
        }
        await Task.Delay(250);
        Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), out var foreground);
        if (!_result.Task.IsCompleted && foreground != Environment.ProcessId && foreground != _browserProcessId)
        {
            Finish(new FillInResult(FillInOutcome.Abandoned, Empty));
        }
    }

    // Escape anywhere, Enter unless the Cancel button has focus.
    // Enter inside an open dropdown accepts the highlighted option.
    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var focused = FocusManager.GetFocusedElement(Content.XamlRoot);
        if (focused is ComboBox { IsDropDownOpen: true })
        {
            return;
        }
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            Finish(new FillInResult(FillInOutcome.Cancelled, Empty));
        }
        else if (e.Key == Windows.System.VirtualKey.Enter && focused != CancelButton)
        {
            e.Handled = true;
            if (_ready)
            {
                Finish(new FillInResult(FillInOutcome.Inserted, CurrentValues()));
            }
        }
    }

    private void OnInsertClicked(object sender, RoutedEventArgs e)
    {
        if (_ready)
        {
            Finish(new FillInResult(FillInOutcome.Inserted, CurrentValues()));
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e) => Finish(new FillInResult(FillInOutcome.Cancelled, Empty));

    private void Finish(FillInResult result)
    {
        if (_result.TrySetResult(result))
        {
            Close();
        }
    }

    [GeneratedRegex("(\\S+)(\\s*)")]
    private static partial Regex Word();
}
