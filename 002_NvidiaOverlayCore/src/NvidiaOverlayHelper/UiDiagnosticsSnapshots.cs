/*
 * Declares four immutable positional records holding recording, microphone, storage and hotkey
 * state; as records they compare by value and can be copied with with-expressions.
 */
namespace NvidiaOverlayHelper;

internal sealed record RecordingSnapshot(
    bool? Active,
    string? LastRecordingState,
    string? LastCaptureAction,
    DateTimeOffset? LastCaptureAt);

internal sealed record MicrophoneSnapshot(
    string Mode,
    int? CurrentIndex,
    int DeviceCount,
    int EnabledDeviceCount,
    string? SelectedName,
    string? SelectedId,
    bool Initialized,
    string? InitializationReason,
    int? SettingsErrorCode,
    string? SettingsErrorMessage,
    int? SettingsRequestIndex,
    DateTimeOffset? LastEventAt,
    DateTimeOffset? LastSettingsErrorAt);

internal sealed record StorageDiagnosis(
    string CaptureDirectory,
    string DriveRoot,
    string PathSource,
    long? FreeBytes,
    long? TotalBytes,
    double? FreeGiB,
    bool Warning,
    bool Blocking,
    bool SuspectedDiskFull,
    string Reason,
    DateTimeOffset? LastStorageEventAt,
    string? LastStorageEventMessage);

/// <summary>
/// Record equality compares VirtualKeys by array reference, so two bindings with identical key
/// codes held in separate arrays are not equal.
/// </summary>
internal sealed record HotkeyBinding(
    string Name,
    int[] VirtualKeys,
    string DisplayText);
