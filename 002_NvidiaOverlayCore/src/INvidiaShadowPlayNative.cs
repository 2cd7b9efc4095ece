/// <summary>
/// Wraps native capture calls in a Try pattern, where each call reports success as a bool and gives
/// a failure reason when it fails. The handle from TryCreateClient5Interface is passed to the
/// status, parameter, callback-registration and callback-read calls, and ReleaseInterface gives it
/// back.
/// </summary>
internal interface INvidiaShadowPlayNative
{
    bool TryCreateClient5Interface(out nint handle, out string failureReason);

    bool TryGetStatus(nint handle, out bool? runtimeRunning, out string failureReason);

    bool TrySetCaptureSessionParam23(nint handle, out string failureReason);

    bool TryGetRuntimeRunningHint(out bool runtimeRunning, out string failureReason);

    bool TryRegisterCallback(
        nint handle,
        int callbackType,
        NvidiaShadowPlayCallback callback,
        nint context,
        out string failureReason);

    bool TryReadCallback(
        nint handle,
        TimeSpan timeout,
        out NvidiaShadowPlayCallbackNotification notification,
        out string failureReason);

    void ReleaseInterface(nint handle);

    string GetSourceBuild();
}
