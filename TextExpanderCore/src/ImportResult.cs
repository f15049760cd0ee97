namespace TextExpander.Core;

/// <summary>What an import did, for the message box that follows it.</summary>
public sealed record ImportResult(int Added, int Updated, int Unchanged, int Skipped, string TriggerChar);
