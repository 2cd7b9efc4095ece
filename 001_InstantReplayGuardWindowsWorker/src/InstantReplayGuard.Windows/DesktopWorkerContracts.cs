/*
 * Declares two groups of string constants, command names and event names, in lowercase hyphenated
 * form, with capture commands under a "capture." prefix.
 */
namespace InstantReplayGuard;

/// <summary>
/// Being const, these values are compiled into referencing assemblies, so a changed value reaches
/// another assembly only once it is rebuilt.
/// </summary>
public static class DesktopWorkerCommands
{
    public const string GetAppStatus = "get-app-status";
    public const string GetHealth = "get-health";
    public const string SetAlwaysOn = "set-always-on";
    public const string SetProcessRules = "set-process-rules";
    public const string SetPollInterval = "set-poll-interval";
    public const string SetStartupMicRecovery = "set-startup-mic-recovery";
    public const string CaptureInstantReplayOn = "capture.instant-replay-on";
    public const string CaptureInstantReplayOff = "capture.instant-replay-off";
    public const string CaptureSaveReplay = "capture.save-replay";
    public const string CaptureRecordingOn = "capture.recording-on";
    public const string CaptureRecordingOff = "capture.recording-off";
}

public static class DesktopWorkerEvents
{
    public const string AppStatusChanged = "app-status-changed";
    public const string RecentActivity = "recent-activity";
    public const string HealthChanged = "health-changed";
    public const string WorkerError = "worker-error";
}
