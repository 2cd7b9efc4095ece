/*
 * Immutable record of one observer event: its kind, ordering sequence, timestamp, confidence, and
 * an optional runtime flag.
 */
using System;

namespace NvidiaOverlay.Core;

internal sealed record NvidiaObserverEvent(
    string Kind,
    long Sequence,
    DateTimeOffset Timestamp,
    string RawKind,
    double Confidence,
    bool? RuntimeRunning = null,
    string? EvidenceId = null,
    string? SourceBuild = null);
