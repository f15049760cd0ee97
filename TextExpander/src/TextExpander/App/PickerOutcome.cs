namespace TextExpander.App;

/// <summary>How the snippet picker ended.</summary>
public enum PickerOutcome
{
    /// <summary>A snippet was picked to insert.</summary>
    Chosen,

    /// <summary>The user closed the picker; focus goes back where it was.</summary>
    Cancelled,

    /// <summary>The user went to another window; it is left as it is.</summary>
    Abandoned,
}
