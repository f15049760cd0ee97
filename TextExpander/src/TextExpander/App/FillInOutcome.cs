namespace TextExpander.App;

/// <summary>How the fill-in dialog ended.</summary>
public enum FillInOutcome
{
    /// <summary>The user asked for the snippet with the values given.</summary>
    Inserted,

    /// <summary>The user closed the dialog; the abbreviation is given back.</summary>
    Cancelled,

    /// <summary>The user went to another window; nothing is written anywhere.</summary>
    Abandoned,
}
