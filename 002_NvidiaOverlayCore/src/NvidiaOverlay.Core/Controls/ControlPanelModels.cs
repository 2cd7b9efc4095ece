/*
 * Immutable records hold instant-replay state, single timestamped readings of it, and a
 * diagnostics snapshot that nests replay state beside recording, microphone and storage data.
 */
using System;
using System.Collections.Generic;

namespace NvidiaOverlayCore;

/// <summary>
/// Configured and runtime states are nullable, so null means unknown; evidence and recent
/// observations default to null when omitted.
/// </summary>
internal sealed record InstantReplaySnapshot(
    bool? ConfiguredEnabled,
    bool? RuntimeRunning,
    bool RuntimeKnown,
    bool RuntimeFresh,
    DateTimeOffset? RuntimeObservedAt,
    string RuntimeSource,
    string StateQuality,
    string StateReason,
    int? BufferLengthSeconds,
    string LastCaptureAction,
    DateTimeOffset? LastCaptureAt,
    RuntimeEvidence? RuntimeEvidence = null,
    IReadOnlyList<InstantReplayRuntimeObservation>? RecentRuntimeObservations = null);

/// <summary>
/// One timestamped reading of whether replay was running, with its source and confidence.
/// </summary>
internal sealed record InstantReplayRuntimeObservation(
    bool RuntimeRunning,
    DateTimeOffset ObservedAt,
    string Source,
    string RawKind,
    double Confidence,
    string? EvidenceId = null,
    string? SourceBuild = null);

internal sealed record OverlayDiagnosticsCompatibilitySnapshot(
    string Kind,
    string Authority,
    InstantReplaySnapshot InstantReplay,
    RecordingSnapshot Recording,
    MicrophoneSnapshot Microphone,
    StorageDiagnosis Storage);
