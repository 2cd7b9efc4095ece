/*
 * Immutable data records carry parsed IPC method parts, a capture state and mode, a timestamped
 * block of raw lines, capture-session and callback observations, and microphone device settings.
 * None of them hold logic beyond value equality and construction.
 */
using System;

namespace NvidiaOverlay.Core;

internal sealed record ParsedIpcMethod(
    string System,
    string Module,
    string Method,
    string PayloadJson);

internal sealed record ParsedCaptureState(int State, int Mode);

internal sealed record RawBlock(DateTimeOffset Timestamp, string[] Lines);

internal sealed record CaptureSessionObservation(
    DateTimeOffset Timestamp,
    string Operation,
    int Command,
    string? Session,
    int? Pid,
    string Source,
    string Level,
    string Message);

internal sealed record CallbackObservation(
    DateTimeOffset Timestamp,
    int Id,
    long WParam,
    long LParam,
    int Count,
    DateTimeOffset LastSeen,
    string Source,
    string Message);

/// <summary>
/// The hand-written constructor and Deconstruct repeat the shape of a positional record. So `new
/// MicrophoneDevice(...)`, positional deconstruction and `with` expressions all work. Any parameter
/// added must be kept in the same order in both.
/// </summary>
internal sealed record MicrophoneDevice
{
    public MicrophoneDevice(
        int? Index, string Name, string Id, bool? Muted, bool? Enabled,
        int? VolumePercent, int? BoostPercent)
    {
        this.Index = Index;
        this.Name = Name;
        this.Id = Id;
        this.Muted = Muted;
        this.Enabled = Enabled;
        this.VolumePercent = VolumePercent;
        this.BoostPercent = BoostPercent;
    }

    public int? Index { get; init; }
    public string Name { get; init; }
    public string Id { get; init; }
    /// <summary>
    /// A null in these nullable properties means the value is unknown, which differs from false or
    /// zero.
    /// </summary>
    public bool? Muted { get; init; }
    public bool? Enabled { get; init; }
    public int? VolumePercent { get; init; }
    public int? BoostPercent { get; init; }

    public void Deconstruct(
        out int? Index, out string Name, out string Id, out bool? Muted, out bool? Enabled,
        out int? VolumePercent, out int? BoostPercent)
    {
        Index = this.Index;
        Name = this.Name;
        Id = this.Id;
        Muted = this.Muted;
        Enabled = this.Enabled;
        VolumePercent = this.VolumePercent;
        BoostPercent = this.BoostPercent;
    }
}
