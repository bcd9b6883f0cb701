namespace BloodborneLauncher.Core;

/// <summary>One entry of a list the pages offer: what the player sees, and what is stored.</summary>
public sealed record Choice(string Title, string Value, string? Hint = null);
