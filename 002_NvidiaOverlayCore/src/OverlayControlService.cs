using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

sealed class OverlayControlService
{
    private readonly OverlayStateStore _store;
    private readonly OverlayOptions _options;
    private readonly IOverlayCommandExecutor _executor;
    private readonly object _gate = new();
    private readonly Queue<ControlAttemptRecord> _attempts = [];

    public OverlayControlService(OverlayStateStore store, IOptions<OverlayOptions> options, IOverlayCommandExecutor executor)
    {
        _store = store;
        _options = options.Value;
        _executor = executor;
    }

    public ControlStatus GetStatus()
    {
        var instantReplayCandidate = BuildInstantReplayCandidate(enable: true);
        var recordingCandidate = BuildManualRecordCandidate(start: true);
        var replaySaveCandidate = BuildSaveReplayCandidate();
        var instantReplayExecutor = _executor.GetStatus(instantReplayCandidate);
        var recordingExecutor = _executor.GetStatus(recordingCandidate);
        var replaySaveExecutor = _executor.GetStatus(replaySaveCandidate);
        var forceDryRun = _options.ForceDryRunExecution;

        var notes = new List<string>
        {
            "This backend still exposes the inferred internal CaptureSessionControl command mapping.",
            "Actual API execution for Instant Replay, replay save, and manual recording is implemented through NVIDIA's configured global hotkeys.",
            "The internal NVIDIA IPC path is disabled for runtime use because it is not stable enough across real machine states."
        };
        if (forceDryRun)
        {
            notes.Add("Execution is currently forced to dry-run mode. Requests with execute=true will be blocked before sending input.");
        }

        return new ControlStatus(
            _options.EnableExperimentalWrite,
            instantReplayExecutor.Mode,
            instantReplayExecutor.VerifiedWriteControl,
            instantReplayExecutor.InternalCommandPathVerified,
            new
            {
                InternalModel = true,
                CommandObserved = true,
                ExperimentalWriteEnabled = _options.EnableExperimentalWrite && !forceDryRun && instantReplayExecutor.CanExecute,
                ExecutionMode = instantReplayExecutor.Mode,
                VerifiedWriteControl = instantReplayExecutor.VerifiedWriteControl,
                InternalCommandPathVerified = instantReplayExecutor.InternalCommandPathVerified,
                Hotkey = instantReplayExecutor.Hotkey,
                EnableCandidate = instantReplayCandidate,
                DisableCandidate = BuildInstantReplayCandidate(enable: false),
                Notes = instantReplayExecutor.Notes
            },
            new
            {
                InternalModel = true,
                CommandObserved = true,
                ExperimentalWriteEnabled = _options.EnableExperimentalWrite && !forceDryRun && recordingExecutor.CanExecute,
                ExecutionMode = recordingExecutor.Mode,
                VerifiedWriteControl = recordingExecutor.VerifiedWriteControl,
                InternalCommandPathVerified = recordingExecutor.InternalCommandPathVerified,
                Hotkey = recordingExecutor.Hotkey,
                EnableCandidate = recordingCandidate,
                DisableCandidate = BuildManualRecordCandidate(start: false),
                Notes = recordingExecutor.Notes
            },
            new
            {
                InternalModel = true,
                CommandObserved = true,
                ExperimentalWriteEnabled = _options.EnableExperimentalWrite && !forceDryRun && replaySaveExecutor.CanExecute,
                ExecutionMode = replaySaveExecutor.Mode,
                VerifiedWriteControl = replaySaveExecutor.VerifiedWriteControl,
                InternalCommandPathVerified = replaySaveExecutor.InternalCommandPathVerified,
                Hotkey = replaySaveExecutor.Hotkey,
                Candidate = replaySaveCandidate,
                Notes = replaySaveExecutor.Notes
            },
            notes.ToArray());
    }

    public async Task<InstantReplayControlPlan> PlanInstantReplayAsync(bool enable, bool execute, CancellationToken cancellationToken)
    {
        var candidate = BuildInstantReplayCandidate(enable);
        var executorStatus = _executor.GetStatus(candidate);
        var currentState = SerializeNode(_store.GetInstantReplayState());
        var requestedState = enable ? "on" : "off";
        var experimentalEnabled = _options.EnableExperimentalWrite;
        var execution = await BuildExecutionResultAsync(candidate, execute, experimentalEnabled, cancellationToken);
        var attempt = RecordAttempt("instant-replay", requestedState, execute, execution, candidate);

        return new InstantReplayControlPlan(
            AttemptId: attempt.Id,
            Timestamp: attempt.Timestamp,
            RequestedState: requestedState,
            ExecuteRequested: execute,
            ExperimentalWriteEnabled: experimentalEnabled,
            ExecutionMode: execution.ExecutionMode,
            VerifiedWriteControl: execution.VerifiedWriteControl,
            InternalCommandPathVerified: execution.InternalCommandPathVerified,
            CanExecute: execution.CanExecute,
            Outcome: execution.Outcome,
            Summary: execution.Summary,
            CurrentObservedState: currentState,
            ObservedState: execution.ObservedState,
            Candidate: candidate,
            Hotkey: execution.Hotkey ?? executorStatus.Hotkey,
            Confirmation: executorStatus.InternalCommandPathVerified
                ?
                [
                    "Run the API inside the interactive Windows session that owns the overlay.",
                    "Keep the NVIDIA App and ShadowPlay services running normally.",
                    "Confirm CaptureCore.log records IR_START or IR_STOP after execution."
                ]
                :
                [
                    "Keep DVRToggle bound in NVIDIA's shortcut settings.",
                    "Run the API inside the interactive Windows session that owns the overlay.",
                    "Confirm /state/instant-replay reflects the requested state after execution."
                ],
            Notes: execution.Notes);
    }

    public async Task<CaptureActionPlan> PlanManualRecordingAsync(bool start, bool execute, CancellationToken cancellationToken)
    {
        var candidate = BuildManualRecordCandidate(start);
        var executorStatus = _executor.GetStatus(candidate);
        var currentState = SerializeNode(_store.GetRecordingState());
        var requestedState = start ? "on" : "off";
        var experimentalEnabled = _options.EnableExperimentalWrite;
        var execution = await BuildExecutionResultAsync(candidate, execute, experimentalEnabled, cancellationToken);
        var attempt = RecordAttempt("manual-recording", requestedState, execute, execution, candidate);

        return new CaptureActionPlan(
            AttemptId: attempt.Id,
            Timestamp: attempt.Timestamp,
            Control: "manual-recording",
            RequestedState: requestedState,
            ExecuteRequested: execute,
            ExperimentalWriteEnabled: experimentalEnabled,
            ExecutionMode: execution.ExecutionMode,
            VerifiedWriteControl: execution.VerifiedWriteControl,
            InternalCommandPathVerified: execution.InternalCommandPathVerified,
            CanExecute: execution.CanExecute,
            Outcome: execution.Outcome,
            Summary: execution.Summary,
            CurrentObservedState: currentState,
            ObservedState: execution.ObservedState,
            Candidate: candidate,
            Hotkey: execution.Hotkey ?? executorStatus.Hotkey,
            Confirmation:
            [
                "Keep RecordToggle bound in NVIDIA's shortcut settings.",
                "Run the API inside the interactive Windows session that owns the overlay.",
                "Confirm /state/recording reflects the requested state after execution."
            ],
            Notes: execution.Notes);
    }

    public async Task<CaptureActionPlan> PlanSaveReplayAsync(bool execute, CancellationToken cancellationToken)
    {
        var candidate = BuildSaveReplayCandidate();
        var executorStatus = _executor.GetStatus(candidate);
        var currentState = SerializeNode(_store.GetInstantReplayState());
        var experimentalEnabled = _options.EnableExperimentalWrite;
        var execution = await BuildExecutionResultAsync(candidate, execute, experimentalEnabled, cancellationToken);
        var attempt = RecordAttempt("save-replay", "save", execute, execution, candidate);

        return new CaptureActionPlan(
            AttemptId: attempt.Id,
            Timestamp: attempt.Timestamp,
            Control: "save-replay",
            RequestedState: "save",
            ExecuteRequested: execute,
            ExperimentalWriteEnabled: experimentalEnabled,
            ExecutionMode: execution.ExecutionMode,
            VerifiedWriteControl: execution.VerifiedWriteControl,
            InternalCommandPathVerified: execution.InternalCommandPathVerified,
            CanExecute: execution.CanExecute,
            Outcome: execution.Outcome,
            Summary: execution.Summary,
            CurrentObservedState: currentState,
            ObservedState: execution.ObservedState,
            Candidate: candidate,
            Hotkey: execution.Hotkey ?? executorStatus.Hotkey,
            Confirmation:
            [
                "Keep DVRSave bound in NVIDIA's shortcut settings.",
                "Run the API inside the interactive Windows session that owns the overlay.",
                "Instant Replay must be on for replay save to succeed."
            ],
            Notes: execution.Notes);
    }

    public IReadOnlyList<ControlAttemptRecord> GetRecentAttempts(int take)
    {
        lock (_gate)
        {
            var clampedTake = Math.Max(1, take);
            return _attempts.TakeLast(clampedTake).ToArray();
        }
    }

    private ControlCandidate BuildInstantReplayCandidate(bool enable)
    {
        var cmd = enable ? 0x03 : 0x04;
        return new ControlCandidate(
            "CaptureSessionControl",
            cmd,
            enable ? "instant-replay-start" : "instant-replay-stop",
            "high",
            _store.HasObservedCaptureSessionCommand("CaptureSessionControl", cmd),
            enable
                ? ["cmd 3 is followed by CaptureState 68 then 1, Mode 1", "telemetry correlates with IRStart"]
                : ["cmd 4 is followed by CaptureState 69, Mode 1", "telemetry correlates with IRStop"]);
    }

    private ControlCandidate BuildManualRecordCandidate(bool start)
    {
        var cmd = start ? 0x01 : 0x02;
        return new ControlCandidate(
            "CaptureSessionControl",
            cmd,
            start ? "manual-record-start" : "manual-record-stop",
            "high",
            _store.HasObservedCaptureSessionCommand("CaptureSessionControl", cmd),
            start
                ? ["cmd 1 is followed by CaptureState 1, Mode 0"]
                : ["cmd 2 is followed by CaptureState 0, Mode 0", "often adjacent to capture-saved notifications"]);
    }

    private ControlCandidate BuildSaveReplayCandidate()
    {
        return new ControlCandidate(
            "CaptureSessionControl",
            0x05,
            "save-replay",
            "medium",
            _store.HasObservedCaptureSessionCommand("CaptureSessionControl", 0x05),
            [
                "cmd 5 is observed while Instant Replay is active",
                "often adjacent to capture-saved notifications"
            ]);
    }

    private static JsonNode? SerializeNode(object value) => System.Text.Json.JsonSerializer.SerializeToNode(value, OverlayStateStore.JsonOptions);

    private async Task<ControlExecutionResult> BuildExecutionResultAsync(
        ControlCandidate candidate,
        bool execute,
        bool experimentalEnabled,
        CancellationToken cancellationToken)
    {
        var executorStatus = _executor.GetStatus(candidate);
        if (!execute)
        {
            return new ControlExecutionResult(
                Executed: false,
                VerifiedWriteControl: executorStatus.VerifiedWriteControl,
                InternalCommandPathVerified: executorStatus.InternalCommandPathVerified,
                CanExecute: experimentalEnabled && executorStatus.CanExecute,
                Outcome: "dry-run",
                Summary: executorStatus.Summary,
                ExecutionMode: executorStatus.Mode,
                ObservedState: null,
                Hotkey: executorStatus.Hotkey,
                Notes: CombineNotes("No NVIDIA command is executed during dry-run mode.", executorStatus.Notes));
        }

        if (!experimentalEnabled)
        {
            return new ControlExecutionResult(
                Executed: false,
                VerifiedWriteControl: executorStatus.VerifiedWriteControl,
                InternalCommandPathVerified: executorStatus.InternalCommandPathVerified,
                CanExecute: false,
                Outcome: "blocked-disabled",
                Summary: "Execution was requested, but experimental write mode is disabled.",
                ExecutionMode: executorStatus.Mode,
                ObservedState: null,
                Hotkey: executorStatus.Hotkey,
                Notes: CombineNotes(
                    [
                        "Set Overlay:EnableExperimentalWrite to true to allow live control calls.",
                        "No NVIDIA command was issued."
                    ],
                    executorStatus.Notes));
        }

        if (_options.ForceDryRunExecution)
        {
            return new ControlExecutionResult(
                Executed: false,
                VerifiedWriteControl: executorStatus.VerifiedWriteControl,
                InternalCommandPathVerified: executorStatus.InternalCommandPathVerified,
                CanExecute: false,
                Outcome: "blocked-force-dry-run",
                Summary: "Execution was requested, but force dry-run safety mode is enabled.",
                ExecutionMode: executorStatus.Mode,
                ObservedState: null,
                Hotkey: executorStatus.Hotkey,
                Notes: CombineNotes(
                    [
                        "Set Overlay:ForceDryRunExecution to false to allow live input simulation.",
                        "No NVIDIA command was issued."
                    ],
                    executorStatus.Notes));
        }

        return await _executor.ExecuteAsync(candidate, cancellationToken);
    }

    private ControlAttemptRecord RecordAttempt(
        string control,
        string requestedState,
        bool executeRequested,
        ControlExecutionResult execution,
        ControlCandidate candidate)
    {
        var record = new ControlAttemptRecord(
            Id: Guid.NewGuid(),
            Timestamp: DateTimeOffset.Now,
            Control: control,
            RequestedState: requestedState,
            ExecuteRequested: executeRequested,
            ExperimentalWriteEnabled: _options.EnableExperimentalWrite,
            ExecutionMode: execution.ExecutionMode,
            VerifiedWriteControl: execution.VerifiedWriteControl,
            CanExecute: execution.CanExecute,
            Outcome: execution.Outcome,
            Summary: execution.Summary,
            Candidate: candidate);

        lock (_gate)
        {
            _attempts.Enqueue(record);
            while (_attempts.Count > 100)
            {
                _attempts.Dequeue();
            }
        }

        return record;
    }

    private static string[] CombineNotes(string first, IEnumerable<string> rest) => [first, .. rest];

    private static string[] CombineNotes(IEnumerable<string> first, IEnumerable<string> rest) => [.. first, .. rest];
}
