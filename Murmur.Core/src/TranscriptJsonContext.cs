using System.Text.Json.Serialization;

namespace Murmur.Core;

/// <summary>
/// Source-generated (AOT-safe) JSON metadata for transcript history records and the dictionary
/// corrections applied to them.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(TranscriptRecord))]
[JsonSerializable(typeof(Murmur.Dictionary.AppliedCorrection))]
public sealed partial class TranscriptJsonContext : JsonSerializerContext;
