namespace Murmur.Core.Cursor;

/// <summary>How a spoken name fared against a catalog of skills or workspace files.</summary>
public enum CatalogMatchStatus
{
    NoMatch,
    Resolved,
    Ambiguous,
}

/// <summary>How a dictated utterance fared as a Cursor command; NotACommand is typed as plain dictation.</summary>
public enum CursorResolutionStatus
{
    NotACommand,
    Resolved,
    Unresolved,
    Ambiguous,
}

/// <summary>Which kind of leading cue an utterance starts with.</summary>
public enum CursorCueKind
{
    None,
    Skill,
    File,
}
