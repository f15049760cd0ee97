using Interop.UIAutomationClient;

namespace TextExpander.App.Native;

/// <summary>
/// The control that had keyboard focus in the window being typed in, and its selection as UI
/// Automation reports it (null where the control has no text pattern).
/// </summary>
internal readonly record struct EditSelection(
    nint Window, nint Focus, IUIAutomationElement? Element, IUIAutomationTextRange? Range);
