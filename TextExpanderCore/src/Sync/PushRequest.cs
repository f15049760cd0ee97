namespace TextExpander.Core.Sync;

/// <summary>The body of the push call: the changes to store, oldest first.</summary>
internal sealed record PushRequest(IReadOnlyList<SnippetChange> Changes);
