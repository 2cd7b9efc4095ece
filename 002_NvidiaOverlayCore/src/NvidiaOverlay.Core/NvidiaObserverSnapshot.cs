/*
 * Immutable records describing the observer's current state: health, runtime flag, recovery
 * permission, last sequence and timestamps, plus provenance for the event that produced it.
 */
using System;

namespace NvidiaOverlay.Core;

internal sealed record NvidiaObserverSnapshot(
    string State,
    string ObserverHealth,
    bool? RuntimeRunning,
    bool AllowRecovery,
    long LastSequence,
    DateTimeOffset? LastEventAt,
    DateTimeOffset? LastConfirmedAt,
    string? LastRawKind = null,
    string? LastEvidenceId = null,
    string? SourceBuild = null,
    RuntimeEvidence? LastRuntimeEvidence = null);

/// <summary>
/// Source is "observer:" plus the event kind, for example "observer:ir-off".
/// </summary>
internal sealed record RuntimeEvidence(
    string Source,
    string RawKind,
    double Confidence,
    string? EvidenceId,
    string? SourceBuild);
