namespace Murmur.Core;

/// <summary>What a remote text provider is asked to do with a finished dictation.</summary>
public enum TextTransformKind
{
    Polish,
    Translate,
}

/// <summary>How far the provider may rewrite. Preset comes first because it is the settings' default.</summary>
public enum TextTransformStyle
{
    Preset,
    Polish,
    Rewrite,
}
