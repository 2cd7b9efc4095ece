/*
 * Carries out overlay commands by pressing NVIDIA's configured global hotkey through the Win32
 * SendInput call. It then polls the overlay state store until NVIDIA's recorded state shows the
 * effect or a timeout passes. The command's meaning picks a shortcut name, and GetStatus looks up
 * that shortcut's binding. ExecuteAsync refuses to press when there is no binding, when the target
 * state already holds, or when Instant Replay's state is not freshly known. Each outcome is
 * reported through BuildResult with a short outcome code and the observed Instant Replay or
 * recording state.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;

namespace NvidiaOverlayCore;

internal sealed class HotkeyOverlayCommandExecutor : IOverlayCommandExecutor
{
    /// <summary>
    /// Win32 INPUT type value for keyboard input, and the keyboard event flag that marks a key
    /// release.
    /// </summary>
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private readonly OverlayStateStore _store;
    private readonly OverlayOptions _options;

    public HotkeyOverlayCommandExecutor(OverlayStateStore store, IOptions<OverlayOptions> options)
    {
        _store = store;
        _options = options.Value;
    }

    public ControlExecutorStatus GetStatus(ControlCandidate candidate)
    {
        // Meanings without a shortcut mapping get a null binding, so they are reported as not
        // executable and the summary names the meaning instead.
        var shortcut = GetShortcutName(candidate);
        var binding = shortcut is null ? null : _store.GetShortcutBinding(shortcut);
        return new ControlExecutorStatus(
            Mode: "hotkey",
            VerifiedWriteControl: binding is not null,
            InternalCommandPathVerified: false,
            CanExecute: binding is not null,
            Summary: binding is null
                ? $"ShareSettings.json has no {shortcut ?? candidate.Meaning} shortcut, so {candidate.Meaning} cannot be sent."
                : $"{candidate.Meaning} is sent as NVIDIA's {shortcut} hotkey {binding.DisplayText}.",
            Notes:
            [
                "Execution presses NVIDIA's configured global hotkey with SendInput.",
                "Each press is verified against the NVIDIA logs afterwards."
            ],
            Hotkey: binding);
    }

    public async Task<ControlExecutionResult> ExecuteAsync(ControlCandidate candidate, CancellationToken cancellationToken)
    {
        var status = GetStatus(candidate);
        if (status.Hotkey is not { } binding)
        {
            return BuildResult(status, false, "blocked-shortcut-missing", $"{status.Summary} No key was pressed.", null);
        }

        // State is reloaded from disk before the baseline is read, so the later comparisons
        // measure change that follows this press rather than older data.
        _store.RefreshFromDisk();
        var before = _store.ReadInstantReplaySnapshot();
        var recordingBefore = _store.ReadRecordingSnapshot();
        var instantReplayKnown = before.RuntimeKnown && before.RuntimeFresh;
        // Target state for the toggles. save-replay gets null and matches neither prefix below, so
        // it skips both precondition checks.
        bool? desired = candidate.Meaning switch
        {
            "instant-replay-start" or "manual-record-start" => true,
            "instant-replay-stop" or "manual-record-stop" => false,
            _ => null
        };
        var isInstantReplay = candidate.Meaning.StartsWith("instant-replay", StringComparison.Ordinal);
        var isRecording = candidate.Meaning.StartsWith("manual-record", StringComparison.Ordinal);

        // A toggle is pressed only when it will move toward the target, because pressing an
        // already-on toggle turns it off. Recording has no freshness check, and a null Active
        // never equals the target, so an unknown recording state still lets the press go ahead.
        if ((isInstantReplay && instantReplayKnown && before.RuntimeRunning == desired) || (isRecording && recordingBefore.Active == desired))
        {
            return BuildResult(status, false, "already-desired", $"{candidate.Meaning} is already in effect, so no key was pressed.", ReadObservedState(isRecording));
        }

        if (isInstantReplay && !instantReplayKnown)
        {
            return BuildResult(status, false, "blocked-state-unknown", "Instant Replay's state must be known before its toggle is pressed, because a toggle on a running buffer throws the replay away. No key was pressed.", ReadObservedState(isRecording));
        }

        try
        {
            // A chord of N keys becomes 2N inputs sent in one SendInput call, which returns how
            // many it inserted; anything fewer than all of them is reported as a failure.
            var inputs = BuildChord(binding.VirtualKeys);
            var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
            if (sent < inputs.Length)
            {
                return BuildResult(status, false, "execution-failed", $"SendInput sent {sent} of {inputs.Length} inputs for {binding.DisplayText}.", ReadObservedState(isRecording));
            }
        }
        catch (Exception ex)
        {
            return BuildResult(status, false, "execution-failed", $"Pressing {binding.DisplayText} failed: {ex.Message}", ReadObservedState(isRecording));
        }

        // The do-while runs at least one check, after one poll interval, even when the timeout is
        // zero or shorter than the interval. Cancellation during the delay throws out of the
        // method instead of returning a result.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(_options.WriteVerificationTimeoutMs);
        do
        {
            await Task.Delay(_options.WriteVerificationPollIntervalMs, cancellationToken);
            _store.RefreshFromDisk();
            var after = _store.ReadInstantReplaySnapshot();
            // Save is confirmed by a capture newer than the baseline, with no earlier capture
            // treated as the earliest time. Recording is confirmed when its active flag reaches
            // the target. Instant Replay is confirmed by a fresh observation, taken after the
            // baseline one, that shows the target state.
            var verified = candidate.Meaning == "save-replay"
                ? after.LastCaptureAt > (before.LastCaptureAt ?? DateTimeOffset.MinValue)
                : isRecording
                    ? _store.ReadRecordingSnapshot().Active == desired
                    : after.RuntimeFresh && after.RuntimeRunning == desired && after.RuntimeObservedAt > (before.RuntimeObservedAt ?? DateTimeOffset.MinValue);
            if (verified)
            {
                return BuildResult(status, true, "executed", $"Pressed {binding.DisplayText} and NVIDIA confirmed {candidate.Meaning}.", ReadObservedState(isRecording));
            }
        }
        while (DateTimeOffset.UtcNow < deadline);

        var lastSeen = _store.ReadInstantReplaySnapshot();
        // Executed is true here because the keys were pressed; only NVIDIA's confirmation is
        // missing, and the not-verified outcome records that.
        return BuildResult(
            status,
            true,
            "not-verified",
            $"Pressed {binding.DisplayText}, but NVIDIA did not confirm {candidate.Meaning} within {_options.WriteVerificationTimeoutMs} ms; last seen: Instant Replay {(lastSeen.RuntimeRunning is { } running ? running ? "on" : "off" : "unknown")}, recording {(_store.ReadRecordingSnapshot().Active is { } active ? active ? "on" : "off" : "unknown")}.",
            ReadObservedState(isRecording));
    }

    /// <summary>
    /// Recording commands get the recording state; every other command, save-replay included, gets
    /// the Instant Replay state.
    /// </summary>
    private object ReadObservedState(bool recording) => recording ? _store.GetRecordingState() : _store.GetInstantReplayState();

    private static ControlExecutionResult BuildResult(ControlExecutorStatus status, bool executed, string outcome, string summary, object? observedState)
    {
        return new ControlExecutionResult(
            Executed: executed,
            VerifiedWriteControl: status.VerifiedWriteControl,
            InternalCommandPathVerified: false,
            CanExecute: status.CanExecute,
            Outcome: outcome,
            Summary: summary,
            ExecutionMode: status.Mode,
            ObservedState: observedState,
            Hotkey: status.Hotkey,
            Notes: status.Notes);
    }

    private static string? GetShortcutName(ControlCandidate candidate)
    {
        return candidate.Meaning switch
        {
            "instant-replay-start" or "instant-replay-stop" => "DVRToggle",
            "manual-record-start" or "manual-record-stop" => "RecordToggle",
            "save-replay" => "DVRSave",
            _ => null
        };
    }

    private static Input[] BuildChord(int[] virtualKeys)
    {
        // Keys are pressed in binding order and released in reverse, so Ctrl, Alt, F10 yields
        // Ctrl, Alt and F10 down, then F10, Alt and Ctrl up. The ushort cast keeps only the low 16
        // bits of each code.
        var down = virtualKeys.Select(key => new Input { Type = InputKeyboard, Keyboard = new KeyboardInput { VirtualKey = (ushort)key } });
        var up = Enumerable.Reverse(virtualKeys).Select(key => new Input { Type = InputKeyboard, Keyboard = new KeyboardInput { VirtualKey = (ushort)key, Flags = KeyEventKeyUp } });
        return down.Concat(up).ToArray();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint inputCount, Input[] inputs, int inputSize);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public KeyboardInput Keyboard;
        /// <summary>
        /// Never read; it only adds size, and Marshal.SizeOf of this struct is what SendInput
        /// receives as the size of one input.
        /// </summary>
        private readonly long _mouseInputPadding;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }
}
