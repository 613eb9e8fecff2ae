namespace Murmur.Core;

/// <summary>Where the engine is in one utterance; a new recording starts only from Idle.</summary>
public enum DictationState
{
    Idle,
    Recording,
    Transcribing,
}
