/*
 * Turns each request that arrives in a named-pipe envelope into a call on the keep-alive or
 * overlay control services, then wraps the result as a JSON response carrying the request's id.
 * HandleAsync picks the action from the envelope's type string, and the private helpers read
 * payload fields or run a capture action. Each capture command calls the control service with
 * execute set to true, records the outcome as an event on the keep-alive service, and returns the
 * result to the client. Unknown types, missing fields and unserializable results throw instead of
 * producing an error envelope.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class DesktopWorkerCommandHandler
{
    private readonly OverlayStateStore _store;
    private readonly InstantReplayKeepAliveService _keepAlive;
    private readonly OverlayControlService _control;
    private readonly ObserverDiagnosticsStore _observerDiagnostics;
    private readonly OverlayOptions _options;

    public DesktopWorkerCommandHandler(
        OverlayStateStore store,
        InstantReplayKeepAliveService keepAlive,
        OverlayControlService control,
        ObserverDiagnosticsStore observerDiagnostics,
        Microsoft.Extensions.Options.IOptions<OverlayOptions> options)
    {
        _store = store;
        _keepAlive = keepAlive;
        _control = control;
        _observerDiagnostics = observerDiagnostics;
        _options = options.Value;
    }

    /// <summary>
    /// Only the matching arm of the switch runs, so only that command's await happens; every other
    /// arm's service call is skipped. Exceptions are not caught here and reach the caller
    /// unchanged.
    /// </summary>
    public async Task<NamedPipeEnvelope> HandleAsync(NamedPipeEnvelope request, CancellationToken cancellationToken = default)
    {
        object value = request.Type switch
        {
            "get-app-status" => OverlayRuntimeServices.BuildAppStatusPayload(_store, _keepAlive, _observerDiagnostics, _options),
            "get-health" => OverlayRuntimeServices.BuildHealthPayload(_store),
            "set-always-on" => _keepAlive.SetEnabled(ReadRequiredBool(request.Payload, "enabled")),
            "set-poll-interval" => _keepAlive.SetPollingIntervalSeconds(ReadRequiredInt(request.Payload, "seconds")),
            "set-startup-mic-recovery" => _keepAlive.SetStartupMicRecoveryEnabled(ReadRequiredBool(request.Payload, "enabled")),
            "set-process-rules" => ApplyProcessRules(request.Payload),
            "capture.instant-replay-on" => await ExecuteInstantReplayAsync(enable: true, cancellationToken),
            "capture.instant-replay-off" => await ExecuteInstantReplayAsync(enable: false, cancellationToken),
            "capture.recording-on" => await ExecuteRecordingAsync(start: true, cancellationToken),
            "capture.recording-off" => await ExecuteRecordingAsync(start: false, cancellationToken),
            "capture.save-replay" => await SaveReplayAsync(cancellationToken),
            _ => throw new InvalidOperationException($"Unsupported worker command '{request.Type}'.")
        };

        // A request without an id still gets a response, with an empty-string id; the result
        // object is turned into a JsonNode with the IPC serializer options.
        return NamedPipeEnvelope.CreateResponse(request.Id ?? string.Empty, SerializeNode(value));
    }

    /// <summary>
    /// A null payload and a payload that deserializes to null both throw, so SetProcessRules never
    /// sees a missing request; the mode and rules text pass through unchecked.
    /// </summary>
    private object ApplyProcessRules(JsonNode? payload)
    {
        if (payload is null)
        {
            throw new InvalidOperationException("Process rules payload is required.");
        }

        var request = payload.Deserialize<ProcessRulesUpdateRequest>(OverlayStateStore.JsonOptions)
            ?? throw new InvalidOperationException("Process rules payload is invalid.");
        return _keepAlive.SetProcessRules(request.Mode, request.RulesText);
    }

    /// <summary>
    /// "executed" and "already-desired" both count as success, so asking for a state that is
    /// already active still logs a success event. For example, enable true with outcome
    /// "already-desired" records "instant-replay-on" / "Instant Replay turned on", while any other
    /// outcome records "instant-replay-on-failed". The result is returned whatever the outcome.
    /// </summary>
    private async Task<object> ExecuteInstantReplayAsync(bool enable, CancellationToken cancellationToken)
    {
        var result = await _control.PlanInstantReplayAsync(enable, execute: true, cancellationToken);
        _keepAlive.RecordExternalEvent(
            result.Outcome is "executed" or "already-desired"
                ? enable ? "instant-replay-on" : "instant-replay-off"
                : enable ? "instant-replay-on-failed" : "instant-replay-off-failed",
            result.Outcome is "executed" or "already-desired"
                ? enable ? "Instant Replay turned on" : "Instant Replay turned off"
                : enable ? "Instant Replay enable failed" : "Instant Replay disable failed",
            result.Summary);
        return result;
    }

    /// <summary>
    /// Same success rule as the instant-replay path: start false with outcome "executed" records
    /// "recording-off" / "Manual recording stopped"; any outcome other than the two success values
    /// records the matching "-failed" event.
    /// </summary>
    private async Task<object> ExecuteRecordingAsync(bool start, CancellationToken cancellationToken)
    {
        var result = await _control.PlanManualRecordingAsync(start, execute: true, cancellationToken);
        _keepAlive.RecordExternalEvent(
            result.Outcome is "executed" or "already-desired"
                ? start ? "recording-on" : "recording-off"
                : start ? "recording-on-failed" : "recording-off-failed",
            result.Outcome is "executed" or "already-desired"
                ? start ? "Manual recording started" : "Manual recording stopped"
                : start ? "Manual recording start failed" : "Manual recording stop failed",
            result.Summary);
        return result;
    }

    /// <summary>
    /// Only "executed" counts here, since there is no "already-desired" state for a save, so every
    /// other outcome is logged as "save-replay-failed".
    /// </summary>
    private async Task<object> SaveReplayAsync(CancellationToken cancellationToken)
    {
        var result = await _control.PlanSaveReplayAsync(execute: true, cancellationToken);
        _keepAlive.RecordExternalEvent(
            result.Outcome == "executed" ? "save-replay" : "save-replay-failed",
            result.Outcome == "executed" ? "Replay saved" : "Replay save failed",
            result.Summary);
        return result;
    }

    /// <summary>
    /// A null payload and an absent key both reach the throw through the null-conditional chain. A
    /// value present with another JSON type fails inside GetValue rather than with this message.
    /// </summary>
    private static bool ReadRequiredBool(JsonNode? payload, string key)
    {
        return payload?[key]?.GetValue<bool>() ?? throw new InvalidOperationException($"Missing required boolean payload field '{key}'.");
    }

    /// <summary>
    /// Same lookup as ReadRequiredBool; no range check is made on the integer, so any limit on the
    /// seconds value is left to SetPollingIntervalSeconds.
    /// </summary>
    private static int ReadRequiredInt(JsonNode? payload, string key)
    {
        return payload?[key]?.GetValue<int>() ?? throw new InvalidOperationException($"Missing required integer payload field '{key}'.");
    }

    private static JsonNode SerializeNode(object value)
    {
        return JsonSerializer.SerializeToNode(value, OverlayStateStore.IpcJsonOptions)
            ?? throw new InvalidOperationException("Worker command response could not be serialized.");
    }
}
