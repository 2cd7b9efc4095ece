/*
 * Declares immutable records: logged control attempts with their requested state, execution flags,
 * outcome and candidate; timestamped events grouped into cursor-tagged batches; and tallies of
 * observed IPC methods and commands, each with a count, first and last sighting times and a sample
 * string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NvidiaOverlay.Core.Backend;

internal sealed record ControlAttemptRecord(
    Guid Id,
    DateTimeOffset Timestamp,
    string Control,
    string RequestedState,
    bool ExecuteRequested,
    bool ExperimentalWriteEnabled,
    string ExecutionMode,
    bool VerifiedWriteControl,
    bool CanExecute,
    string Outcome,
    string Summary,
    ControlCandidate Candidate);

internal sealed record OverlayEvent(long Cursor, DateTimeOffset Timestamp, string Source, string Level, string Message);

/// <summary>
/// The batch carries its own Cursor next to the Cursor on each event.
/// </summary>
internal sealed record EventBatch(long Cursor, OverlayEvent[] Events);

internal sealed record ObservedIpcMethod(
    string System,
    string Module,
    string Method,
    int Count,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    string Sample);

internal sealed record ObservedCommand(
    string Name,
    string Source,
    int Count,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    string Sample);
