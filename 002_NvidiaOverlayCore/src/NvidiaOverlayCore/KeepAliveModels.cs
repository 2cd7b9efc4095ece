/*
 * Immutable record holding a timestamp plus kind, title and detail strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NvidiaOverlayCore;

/// <summary>
/// Equality compares all four values.
/// </summary>
internal sealed record KeepAliveEventEntry(DateTimeOffset Timestamp, string Kind, string Title, string Detail);
