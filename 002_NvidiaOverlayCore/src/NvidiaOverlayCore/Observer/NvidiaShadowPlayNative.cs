/*
 * Talks to the ShadowPlay native API through one DLL export and raw vtable slots, and falls back
 * on the CaptureCore log for state and event signals. EnsureFactory loads the library once and
 * caches the factory export; TryCreateClient5Interface then walks client ids and interface
 * versions until the factory returns an interface pointer, whose vtable slots are called with
 * zero-filled, hand-laid structs for status, capture-session parameter 23, callback registration
 * and release. Status and parameter calls that fail on the main handle can be retried on a
 * temporary entry-API client, which is created and released around that single attempt. Callback
 * reads poll the log from a saved offset and queue parsed signals instead of waiting on native
 * callbacks. Failures come back as reason strings joined with " | " rather than as exceptions.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace NvidiaOverlayCore.Observer;

[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Native interface discovery must degrade to unknown when ShadowPlay rejects a probe client.")]
internal sealed class NvidiaShadowPlayNative : INvidiaShadowPlayNative
{
    /// <summary>
    /// These two words go at offset 0 of the factory setup block and the callback-registration
    /// struct; the interface versions below go at offset 4 of the setup block and are tried V2
    /// first.
    /// </summary>
    private const int FactoryArgsVersion = 0x00010018;
    private const int CallbackArgsVersion = 0x00010018;
    private const int InterfaceVersionV2 = 0x00020008;
    private const int InterfaceVersionV1 = 0x00010008;
    /// <summary>
    /// Client ids are written at offset 8 of the factory setup block; TryCreateClient5Interface
    /// tries them in the order OscUi, EntryApi, Overlay.
    /// </summary>
    private const int ClientOscUi = 5;
    private const int ClientOverlay = 7;
    private const int ClientEntryApi = 8;
    /// <summary>
    /// These are vtable indexes: TryGetSlot reads the pointer at index * IntPtr.Size, so on a
    /// 64-bit process slot 16 sits at byte 128 and slot 17 at byte 136.
    /// </summary>
    private const int GetStatusSlot = 5;
    private const int SetCaptureSessionParamSlot = 16;
    private const int RegisterCallbackSlot = 17;
    private const int ReleaseInterfaceSlot = 0;
    /// <summary>
    /// Each is written at offset 0 of the struct or payload it names before the slot is called.
    /// </summary>
    private const int GetStatusStructVersion = 0x00010010;
    private const int SetCaptureSessionParamStructVersion = 0x00010020;
    private const int CaptureSessionParam23PayloadVersion = 0x00010004;
    /// <summary>
    /// Used only when OverlayDirectory is blank or has no CaptureCore.log of its own.
    /// </summary>
    private const string DefaultCaptureCoreLogPath = @"C:\ProgramData\NVIDIA Corporation\ShadowPlay\CaptureCore.log";
    /// <summary>
    /// The runtime hint scans only the last 262144 bytes (256 KiB) of the log, and both hint and
    /// callback reads keep only signals no older than the fresh window.
    /// </summary>
    private const int RuntimeHintTailBytes = 262144;
    private static readonly TimeSpan RuntimeHintFreshWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Matches lines carrying a numeric message id and signed wParam and lParam values, which pass
    /// through to the notification unchanged.
    /// </summary>
    private static readonly Regex CallbackNotificationRegex = new(
        @"Notification Message Id:\s*(?<id>\d+),\s*wParam:\s*(?<wparam>-?\d+),\s*lParam:\s*(?<lparam>-?\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures whatever text sits inside the parentheses after "cmd:" on a CaptureSessionControl
    /// IN line.
    /// </summary>
    private static readonly Regex CaptureSessionControlRegex = new(
        @"CaptureSessionControl:\s*IN.*cmd:\s*\((?<cmd>[^)]+)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex DvrActiveRegex = new(
        @"DVR\s*Active\s*=\s*(?<active>true|false)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The log prefix holds day, hour, minute, second and millisecond but no month or year, so
    /// TryParseCaptureCoreTimestamp has to infer them.
    /// </summary>
    private static readonly Regex CaptureCoreTimestampRegex = new(
        @"^\[(?<day>\d{1,2}):(?<hour>\d{1,2}):(?<minute>\d{1,2}):(?<second>\d{1,2}):(?<millisecond>\d{1,3})\]",
        RegexOptions.Compiled);
    private readonly ObserverOptions _options;
    /// <summary>
    /// Holding each delegate keeps it reachable, so the garbage collector cannot collect it while
    /// native code still holds the function pointer made from it. Entries are dropped per handle in
    /// ReleaseInterface.
    /// </summary>
    private readonly List<(IntPtr Handle, NvidiaShadowPlayCallback Callback)> _registeredCallbacks = [];
    /// <summary>
    /// Guards _captureCoreOffset and _pendingCaptureCoreSignals, which overlapping TryReadCallback
    /// calls would otherwise advance or drain at the same time.
    /// </summary>
    private readonly object _captureCoreReadLock = new();
    /// <summary>
    /// When one read of the log finds several signals, it returns only the first here; the rest
    /// wait for later calls.
    /// </summary>
    private readonly Queue<NvidiaShadowPlayCallbackNotification> _pendingCaptureCoreSignals = new();
    private IntPtr _libraryHandle;
    private CreateFactoryDelegate? _factory;
    /// <summary>
    /// This is set before the load is attempted, so a failed load is never retried; later calls
    /// just report factory-unavailable.
    /// </summary>
    private bool _factoryInitializationAttempted;
    private string? _sourceBuild;
    /// <summary>
    /// _activeClient is set only by TryCreateClient5Interface. _activeInterfaceVersion is set by
    /// every successful creation, temporary clients included. Both show up in GetSourceBuild.
    /// </summary>
    private int? _activeClient;
    private int? _activeInterfaceVersion;
    /// <summary>
    /// Byte position in the log where the next read starts. A value of 0 means "not yet
    /// positioned", and the next read on a non-empty file jumps to its end.
    /// </summary>
    private long _captureCoreOffset;

    public NvidiaShadowPlayNative(ObserverOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Returns the first handle any client and interface-version pair yields. The caller owns that
    /// handle and must pass it to ReleaseInterface. On failure, each client's reason is kept, for
    /// example "client-5:iface-0x20008:... | iface-0x10008:... | client-8:...".
    /// </summary>
    public bool TryCreateClient5Interface(out IntPtr handle, out string failureReason)
    {
        handle = IntPtr.Zero;
        if (!EnsureFactory(out failureReason))
        {
            return false;
        }

        var clients = new[] { ClientOscUi, ClientEntryApi, ClientOverlay };

        var failures = new List<string>();
        foreach (var client in clients)
        {
            if (TryCreateInterfaceForClient(client, out handle, out var clientFailureReason))
            {
                _activeClient = client;
                failureReason = string.Empty;
                return true;
            }

            failures.Add($"client-{client}:{clientFailureReason}");
        }

        failureReason = string.Join(" | ", failures);
        return false;
    }

    /// <summary>
    /// On success, runtimeRunning can still be null when the running code has no mapping. When the
    /// main handle fails, a temporary entry-API client is tried, but only if the active client is
    /// not already that client and the failure is not the known soft status code.
    /// </summary>
    public bool TryGetStatus(IntPtr handle, out bool? runtimeRunning, out string failureReason)
    {
        if (TryGetStatusCore(handle, out runtimeRunning, out failureReason))
        {
            return true;
        }

        if (_activeClient == ClientEntryApi || IsKnownSoftStatusFailure(failureReason))
        {
            return false;
        }

        if (TryGetStatusFromTemporaryClient(ClientEntryApi, out runtimeRunning, out var fallbackFailure))
        {
            failureReason = string.Empty;
            return true;
        }

        // Both reasons are kept, so the caller sees why the main handle and the fallback each
        // failed.
        failureReason = $"{failureReason} | fallback-client-{ClientEntryApi}:{fallbackFailure}";
        return false;
    }

    /// <summary>
    /// The same handle is tried first with the 4-byte payload and then with none. After that comes
    /// a temporary entry-API client, unless the active client already is one or the no-payload
    /// failure matches a known soft code.
    /// </summary>
    public bool TrySetCaptureSessionParam23(IntPtr handle, out string failureReason)
    {
        var failures = new List<string>();
        if (TrySetCaptureSessionParam23Core(handle, true, out failureReason))
        {
            return true;
        }

        failures.Add($"payload:true:{failureReason}");

        if (TrySetCaptureSessionParam23Core(handle, false, out failureReason))
        {
            return true;
        }

        failures.Add($"payload:false:{failureReason}");

        // The soft check looks only at the no-payload attempt's reason, because failureReason was
        // overwritten by that second call.
        if (IsKnownSoftSetParam23Failure(failureReason))
        {
            failureReason = string.Join(" | ", failures);
            return false;
        }

        if (_activeClient != ClientEntryApi
            && TrySetCaptureSessionParam23FromTemporaryClient(ClientEntryApi, out failureReason))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(failureReason))
        {
            failures.Add($"fallback-client-{ClientEntryApi}:{failureReason}");
        }

        failureReason = string.Join(" | ", failures);
        return false;
    }

    /// <summary>
    /// Keeps the last fresh signal in the tail whose id is 3 (running) or 4 (stopped); other ids
    /// leave the state as it was. For example, fresh lines with id 3 and then id 4 give false.
    /// Signals older than five minutes are skipped, and if none qualify the method fails with
    /// runtime-hint-unavailable.
    /// </summary>
    public bool TryGetRuntimeRunningHint(out bool runtimeRunning, out string failureReason)
    {
        runtimeRunning = false;
        var logPath = ResolveCaptureCoreLogPath();
        if (!File.Exists(logPath))
        {
            failureReason = "runtime-hint-log-not-found";
            return false;
        }

        try
        {
            bool? latestState = null;
            var now = DateTimeOffset.UtcNow;
            using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // When the tail starts mid-line, the first partial line is read as a line of its own
            // and normally fails to parse, so it is skipped.
            var startOffset = Math.Max(0, stream.Length - RuntimeHintTailBytes);
            stream.Seek(startOffset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
            {
                if (!TryParseCaptureCoreObserverSignal(line, out var notification))
                {
                    continue;
                }

                if (!IsRuntimeHintFresh(notification.TimestampUtc, now))
                {
                    continue;
                }

                latestState = notification.CallbackId switch
                {
                    3 => true,
                    4 => false,
                    _ => latestState,
                };
            }

            if (latestState.HasValue)
            {
                runtimeRunning = latestState.Value;
                failureReason = string.Empty;
                return true;
            }

            failureReason = "runtime-hint-unavailable";
            return false;
        }
        catch (IOException ex)
        {
            failureReason = $"runtime-hint-read-io:{ex.GetType().Name}";
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            failureReason = $"runtime-hint-read-access:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// Builds a 24-byte registration struct: the version at 0, the callback type at 4, the function
    /// pointer at 8 and the context at 16. A zero status from slot 17 counts as success, and only
    /// then is the delegate stored to keep it alive.
    /// </summary>
    public bool TryRegisterCallback(
        IntPtr handle,
        int callbackType,
        NvidiaShadowPlayCallback callback,
        IntPtr context,
        out string failureReason)
    {
        if (!TryGetSlot(handle, RegisterCallbackSlot, out var registerSlot, out failureReason))
        {
            return false;
        }

        try
        {
            var callbackPointer = Marshal.GetFunctionPointerForDelegate(callback);
            using var buffer = new UnmanagedBuffer(24);
            Marshal.WriteInt32(buffer.Pointer, 0x00, CallbackArgsVersion);
            Marshal.WriteInt32(buffer.Pointer, 0x04, callbackType);
            Marshal.WriteIntPtr(buffer.Pointer, 0x08, callbackPointer);
            Marshal.WriteIntPtr(buffer.Pointer, 0x10, context);

            // The interface pointer goes first, as the receiver of the slot call, and the struct
            // pointer second; the last two arguments are unused by this call and passed as zero.
            var status = registerSlot!(handle, buffer.Pointer, IntPtr.Zero, IntPtr.Zero);
            if (status != 0)
            {
                failureReason = $"register-callback-failed:type-{callbackType}:0x{status:X8}";
                return false;
            }

            lock (_registeredCallbacks)
            {
                _registeredCallbacks.Add((handle, callback));
            }

            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = $"register-callback-exception:type-{callbackType}:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// The handle is not used. Notifications come from polling the CaptureCore log every 50 ms
    /// until a queued signal appears or the deadline passes. A zero timeout still makes exactly one
    /// read attempt, and on timeout the last read's reason is replaced by "timeout".
    /// </summary>
    public bool TryReadCallback(
        IntPtr handle,
        TimeSpan timeout,
        out NvidiaShadowPlayCallbackNotification notification,
        out string failureReason)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            if (TryReadCallbackFromCaptureCore(out notification, out failureReason))
            {
                return true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                break;
            }

            Thread.Sleep(50);
        }

        notification = default;
        failureReason = "timeout";
        return false;
    }

    /// <summary>
    /// Stored callbacks for the handle are dropped first, even for a zero handle. After that, slot
    /// 0 is called on the interface, and any exception is swallowed.
    /// </summary>
    public void ReleaseInterface(IntPtr handle)
    {
        lock (_registeredCallbacks)
        {
            _registeredCallbacks.RemoveAll(entry => entry.Handle == handle);
        }

        if (handle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            if (TryGetSlot(handle, ReleaseInterfaceSlot, out var releaseSlot, out _))
            {
                _ = releaseSlot!(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
        }
        catch (Exception)
        {
            // Release is best-effort. A failed release must not kill observer shutdown.
        }
    }

    /// <summary>
    /// The DLL version string is resolved once and cached. Client and interface details are
    /// appended when known, for example "nvspapi64:&lt;version&gt;;client=5;iface=0x20008".
    /// </summary>
    public string GetSourceBuild()
    {
        _sourceBuild ??= ResolveSourceBuild();

        if (_activeClient.HasValue && _activeInterfaceVersion.HasValue)
        {
            return $"{_sourceBuild};client={_activeClient.Value};iface=0x{_activeInterfaceVersion.Value:X}";
        }

        return _activeClient.HasValue
            ? $"{_sourceBuild};client={_activeClient.Value}"
            : _sourceBuild;
    }

    /// <summary>
    /// The first call loads the DLL and binds the CreateShadowPlayApiInterface export; later calls
    /// only report the cached outcome. A missing DLL, a load failure or a missing export all leave
    /// _factory null for good.
    /// </summary>
    private bool EnsureFactory(out string failureReason)
    {
        if (_factoryInitializationAttempted)
        {
            if (_factory is null)
            {
                failureReason = "factory-unavailable";
                return false;
            }

            failureReason = string.Empty;
            return true;
        }

        _factoryInitializationAttempted = true;

        try
        {
            var dllPath = ResolveDllPath();
            if (string.IsNullOrWhiteSpace(dllPath) || !File.Exists(dllPath))
            {
                failureReason = "dll-not-found";
                return false;
            }

            // NativeLibrary.Load and GetExport throw on failure, and the catch below turns that
            // into a factory-init-failed reason.
            _libraryHandle = NativeLibrary.Load(dllPath);
            var exportPointer = NativeLibrary.GetExport(_libraryHandle, "CreateShadowPlayApiInterface");
            _factory = Marshal.GetDelegateForFunctionPointer<CreateFactoryDelegate>(exportPointer);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = $"factory-init-failed:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// Tries interface V2 and then V1 for one client. It records whichever version succeeded, and
    /// otherwise joins both reasons.
    /// </summary>
    private bool TryCreateInterfaceForClient(int client, out IntPtr handle, out string failureReason)
    {
        var failures = new List<string>();
        foreach (var interfaceVersion in new[] { InterfaceVersionV2, InterfaceVersionV1 })
        {
            if (TryCreateInterfaceForClient(client, interfaceVersion, out handle, out failureReason))
            {
                _activeInterfaceVersion = interfaceVersion;
                return true;
            }

            failures.Add($"iface-0x{interfaceVersion:X}:{failureReason}");
        }

        handle = IntPtr.Zero;
        failureReason = string.Join(" | ", failures);
        return false;
    }

    /// <summary>
    /// The factory writes the interface pointer into the out cell of the setup block. A handle
    /// counts as usable only if the status slot (5) of its vtable is non-empty; if not, the handle
    /// is released before this method returns.
    /// </summary>
    private bool TryCreateInterfaceForClient(int client, int interfaceVersion, out IntPtr handle, out string failureReason)
    {
        handle = IntPtr.Zero;
        try
        {
            // Disposing the setup frees the setup block and the out cell. The interface pointer is
            // read out of the cell before the using scope ends, so it survives.
            using var setup = FactorySetup.Create(client, interfaceVersion);
            var status = _factory!(setup.Arg1, setup.Arg2, setup.Arg3, IntPtr.Zero);
            if (status != 0)
            {
                failureReason = $"factory-failed:0x{status:X8}";
                return false;
            }

            handle = Marshal.ReadIntPtr(setup.OutPointerLocation);
            if (handle == IntPtr.Zero)
            {
                failureReason = "factory-empty";
                return false;
            }

            if (!TryGetSlot(handle, GetStatusSlot, out _, out var slotFailure))
            {
                ReleaseInterface(handle);
                handle = IntPtr.Zero;
                failureReason = $"status-slot-unavailable:{slotFailure}";
                return false;
            }

            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = $"factory-exception:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// The interface pointer is treated as pointing at a vtable pointer: the first pointer-sized
    /// word read from the handle is the table, and slotIndex * IntPtr.Size indexes into it. Any
    /// read fault is caught and reported as that slot's exception.
    /// </summary>
    private bool TryGetSlot(IntPtr handle, int slotIndex, out SlotCallDelegate? slot, out string failureReason)
    {
        slot = null;
        if (handle == IntPtr.Zero)
        {
            failureReason = "interface-handle-empty";
            return false;
        }

        try
        {
            var vtable = Marshal.ReadIntPtr(handle);
            if (vtable == IntPtr.Zero)
            {
                failureReason = "vtable-empty";
                return false;
            }

            var functionPointer = Marshal.ReadIntPtr(vtable, slotIndex * IntPtr.Size);
            if (functionPointer == IntPtr.Zero)
            {
                failureReason = $"slot-{slotIndex}-empty";
                return false;
            }

            slot = Marshal.GetDelegateForFunctionPointer<SlotCallDelegate>(functionPointer);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = $"slot-{slotIndex}-exception:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// Sends a 16-byte struct with its version at offset 0. On a zero result, the ints at 0x04 and
    /// 0x0C are read back and mapped to true, false or null.
    /// </summary>
    private bool TryGetStatusCore(IntPtr handle, out bool? runtimeRunning, out string failureReason)
    {
        runtimeRunning = null;
        if (!TryGetSlot(handle, GetStatusSlot, out var statusSlot, out failureReason))
        {
            return false;
        }

        try
        {
            using var status = new UnmanagedBuffer(0x10);
            Marshal.WriteInt32(status.Pointer, 0x00, GetStatusStructVersion);
            var statusResult = statusSlot!(handle, status.Pointer, IntPtr.Zero, IntPtr.Zero);
            if (statusResult != 0)
            {
                failureReason = $"status-failed:0x{statusResult:X8}";
                return false;
            }

            var enabled = Marshal.ReadInt32(status.Pointer, 0x04);
            var running = Marshal.ReadInt32(status.Pointer, 0x0C);
            runtimeRunning = MapRuntimeRunning(enabled, running);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = $"status-exception:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// The temporary handle is released in the finally block whether the status call succeeds,
    /// fails or throws.
    /// </summary>
    private bool TryGetStatusFromTemporaryClient(int client, out bool? runtimeRunning, out string failureReason)
    {
        runtimeRunning = null;
        if (!TryCreateInterfaceForClient(client, out var temporaryHandle, out failureReason))
        {
            return false;
        }

        try
        {
            return TryGetStatusCore(temporaryHandle, out runtimeRunning, out failureReason);
        }
        finally
        {
            ReleaseInterface(temporaryHandle);
        }
    }

    /// <summary>
    /// Builds a 0x28-byte struct: the version at 0, a 64-bit 0xFFFFFFFF at 8, parameter id 23 at
    /// 0x10, the payload size (4 or 0) at 0x14 and the payload pointer (or zero) at 0x18. The
    /// optional payload is a zeroed 16-byte block carrying its own version word.
    /// </summary>
    private bool TrySetCaptureSessionParam23Core(IntPtr handle, bool includePayload, out string failureReason)
    {
        if (!TryGetSlot(handle, SetCaptureSessionParamSlot, out var slot, out failureReason))
        {
            return false;
        }

        try
        {
            // A using declaration accepts null, so the payload is freed only when it was
            // allocated.
            using var payload = includePayload ? new UnmanagedBuffer(0x10) : null;
            if (payload is not null)
            {
                Marshal.WriteInt32(payload.Pointer, 0x00, CaptureSessionParam23PayloadVersion);
            }

            using var session = new UnmanagedBuffer(0x28);
            Marshal.WriteInt32(session.Pointer, 0x00, SetCaptureSessionParamStructVersion);
            Marshal.WriteInt64(session.Pointer, 0x08, 0xFFFFFFFF);
            Marshal.WriteInt32(session.Pointer, 0x10, 23);
            Marshal.WriteInt32(session.Pointer, 0x14, includePayload ? 4 : 0);
            Marshal.WriteIntPtr(session.Pointer, 0x18, payload?.Pointer ?? IntPtr.Zero);

            var sessionResult = slot!(handle, session.Pointer, IntPtr.Zero, IntPtr.Zero);
            if (sessionResult != 0)
            {
                failureReason = $"set-param23-failed:0x{sessionResult:X8}";
                return false;
            }

            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = $"set-param23-exception:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// The temporary client gets the same with-payload then no-payload sequence as the main handle,
    /// and is released in the finally block either way.
    /// </summary>
    private bool TrySetCaptureSessionParam23FromTemporaryClient(int client, out string failureReason)
    {
        if (!TryCreateInterfaceForClient(client, out var temporaryHandle, out failureReason))
        {
            return false;
        }

        try
        {
            if (TrySetCaptureSessionParam23Core(temporaryHandle, true, out failureReason))
            {
                return true;
            }

            return TrySetCaptureSessionParam23Core(temporaryHandle, false, out failureReason);
        }
        finally
        {
            ReleaseInterface(temporaryHandle);
        }
    }

    /// <summary>
    /// Reads from the saved offset to the end of the file, queues each fresh parsed signal, and
    /// returns one from the queue. Lines already present on the first read are skipped, because the
    /// offset starts at the end of the file.
    /// </summary>
    private bool TryReadCallbackFromCaptureCore(
        out NvidiaShadowPlayCallbackNotification notification,
        out string failureReason)
    {
        notification = default;
        var logPath = ResolveCaptureCoreLogPath();
        if (!File.Exists(logPath))
        {
            failureReason = "capturecore-log-not-found";
            return false;
        }

        try
        {
            lock (_captureCoreReadLock)
            {
                using var stream = new FileStream(
                    logPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);

                // An empty file leaves the offset at 0, so the jump to the end happens on the
                // first read that sees content.
                if (_captureCoreOffset == 0 && stream.Length > 0)
                {
                    _captureCoreOffset = stream.Length;
                }

                // If the log has shrunk below the saved offset, reading resumes at its new end
                // instead of seeking past it.
                if (_captureCoreOffset > stream.Length)
                {
                    _captureCoreOffset = stream.Length;
                }

                stream.Seek(_captureCoreOffset, SeekOrigin.Begin);
                using var reader = new StreamReader(stream);
                while (reader.ReadLine() is { } line)
                {
                    if (TryParseCaptureCoreObserverSignal(line, out var parsed)
                        && IsRuntimeHintFresh(parsed.TimestampUtc, DateTimeOffset.UtcNow))
                    {
                        _pendingCaptureCoreSignals.Enqueue(parsed);
                    }
                }

                // The reader has consumed everything up to the end of the file by now, so the
                // stream position marks where the next call starts.
                _captureCoreOffset = stream.Position;
                // Signals queued by earlier calls come out first, so every call returns the oldest
                // pending signal.
                if (_pendingCaptureCoreSignals.TryDequeue(out notification))
                {
                    failureReason = string.Empty;
                    return true;
                }
            }
        }
        catch (IOException ex)
        {
            failureReason = $"capturecore-read-io:{ex.GetType().Name}";
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            failureReason = $"capturecore-read-access:{ex.GetType().Name}";
            return false;
        }

        failureReason = "no-callback-notification";
        return false;
    }

    /// <summary>
    /// A CaptureCore.log inside the configured overlay directory takes priority, but only if it
    /// exists; otherwise the fixed default path is used, even when that file is absent.
    /// </summary>
    private string ResolveCaptureCoreLogPath()
    {
        if (!string.IsNullOrWhiteSpace(_options.OverlayDirectory))
        {
            var overlayLogPath = Path.Combine(_options.OverlayDirectory, "CaptureCore.log");
            if (File.Exists(overlayLogPath))
            {
                return overlayLogPath;
            }
        }

        return DefaultCaptureCoreLogPath;
    }

    /// <summary>
    /// Tries three line formats in order. Notification messages keep their ids as-is.
    /// CaptureSessionControl commands map by name or digit to ids 1 through 5. A "DVR Active" line
    /// maps true to 3 and false to 4, so it lines up with the runtime-hint switch. wParam and
    /// lParam are 0 except for notification messages.
    /// </summary>
    internal static bool TryParseCaptureCoreObserverSignal(
        string line,
        out NvidiaShadowPlayCallbackNotification notification)
    {
        notification = default;

        if (TryParseNotificationMessage(line, out notification))
        {
            return true;
        }

        var captureSession = CaptureSessionControlRegex.Match(line);
        if (captureSession.Success)
        {
            var timestamp = ParseCaptureCoreTimestampOrNow(line);
            // Trimming and upper-casing make "(ir_start)" and "( IR_START )" both map to 3.
            var command = captureSession.Groups["cmd"].Value.Trim().ToUpperInvariant();
            var callbackId = command switch
            {
                "IR_START" or "3" => 3,
                "IR_STOP" or "4" => 4,
                "MR_START" or "1" => 1,
                "MR_STOP" or "2" => 2,
                "MR_SAVE" or "5" => 5,
                _ => 0,
            };

            // An unknown command does not end parsing; the same line is still checked for a DVR
            // Active match.
            if (callbackId != 0)
            {
                notification = new NvidiaShadowPlayCallbackNotification(callbackId, 0, 0, timestamp);
                return true;
            }
        }

        var dvr = DvrActiveRegex.Match(line);
        if (!dvr.Success)
        {
            return false;
        }

        var active = dvr.Groups["active"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        notification = new NvidiaShadowPlayCallbackNotification(
            active ? 3 : 4,
            0,
            0,
            ParseCaptureCoreTimestampOrNow(line));
        return true;
    }

    private static bool TryParseNotificationMessage(
        string line,
        out NvidiaShadowPlayCallbackNotification notification)
    {
        notification = default;
        var match = CallbackNotificationRegex.Match(line);
        if (!match.Success)
        {
            return false;
        }

        if (!int.TryParse(match.Groups["id"].Value, out var callbackId)
            || !long.TryParse(match.Groups["wparam"].Value, out var wParam)
            || !long.TryParse(match.Groups["lparam"].Value, out var lParam))
        {
            return false;
        }

        notification = new NvidiaShadowPlayCallbackNotification(
            callbackId,
            wParam,
            lParam,
            ParseCaptureCoreTimestampOrNow(line));
        return true;
    }

    /// <summary>
    /// A line without a usable timestamp is stamped with the current UTC time, so it always passes
    /// the freshness check with an age of about zero.
    /// </summary>
    private static DateTimeOffset ParseCaptureCoreTimestampOrNow(string line)
    {
        return TryParseCaptureCoreTimestamp(line, DateTimeOffset.Now, out var timestamp)
            ? timestamp.ToUniversalTime()
            : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The day comes from the line, while the month and year come from the local clock. When the
    /// day exceeds the days in the current month, the previous month is used. Hours or minutes that
    /// are out of range make the DateTime constructor throw, which returns false.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Malformed log timestamps should fall back to observer read time.")]
    private static bool TryParseCaptureCoreTimestamp(string line, DateTimeOffset now, out DateTimeOffset timestamp)
    {
        timestamp = default;
        var match = CaptureCoreTimestampRegex.Match(line);
        if (!match.Success)
        {
            return false;
        }

        if (!int.TryParse(match.Groups["day"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var day)
            || !int.TryParse(match.Groups["hour"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(match.Groups["minute"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var minute)
            || !int.TryParse(match.Groups["second"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var second)
            || !int.TryParse(match.Groups["millisecond"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var millisecond))
        {
            return false;
        }

        try
        {
            var localNow = now.ToLocalTime();
            // For example, if it is now April (30 days), a "[31:...]" line is placed on 31 March.
            var month = day > DateTime.DaysInMonth(localNow.Year, localNow.Month) ? localNow.AddMonths(-1) : localNow;
            var parsed = new DateTime(month.Year, month.Month, day, hour, minute, second, millisecond, DateTimeKind.Local);
            timestamp = new DateTimeOffset(parsed);
            // A stamp up to one minute ahead of now keeps the current month; anything later is
            // moved back a month. For example, at 2 March 10:00, "[28:09:00:00:000]" becomes 28
            // February.
            if (timestamp > localNow.AddMinutes(1))
            {
                timestamp = timestamp.AddMonths(-1);
            }

            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// A signal is fresh when it is between zero and five minutes old, inclusive. A timestamp even
    /// slightly in the future has a negative age and is rejected.
    /// </summary>
    private static bool IsRuntimeHintFresh(DateTimeOffset timestampUtc, DateTimeOffset nowUtc)
    {
        var age = nowUtc - timestampUtc;
        return age >= TimeSpan.Zero && age <= RuntimeHintFreshWindow;
    }

    /// <summary>
    /// A configured ShadowPlayApiPath wins without any existence check here; otherwise the path is
    /// built under Program Files.
    /// </summary>
    private string ResolveDllPath()
    {
        if (!string.IsNullOrWhiteSpace(_options.ShadowPlayApiPath))
        {
            return _options.ShadowPlayApiPath;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Path.Combine(programFiles, "NVIDIA Corporation", "NVIDIA App", "ShadowPlay", "nvspapi64.dll");
    }

    /// <summary>
    /// Uses the product version, then the file version, then "unknown-version", all under the
    /// "nvspapi64:" prefix. A missing file gives its own marker string.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Version resolution is diagnostic only.")]
    private string ResolveSourceBuild()
    {
        var dllPath = ResolveDllPath();
        if (!File.Exists(dllPath))
        {
            return "shadowplay-dll-missing";
        }

        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(dllPath);
            var version = versionInfo.ProductVersion ?? versionInfo.FileVersion ?? "unknown-version";
            return $"nvspapi64:{version}";
        }
        catch (Exception)
        {
            return "nvspapi64:unknown-version";
        }
    }

    /// <summary>
    /// Running codes 2 and 3 mean running and 1 means stopped. Every other code, 0 for example,
    /// gives null, so the caller can tell "unknown" apart from "stopped".
    /// </summary>
    private static bool? MapRuntimeRunning(int enabled, int running)
    {
        if (running is 2 or 3)
        {
            return true;
        }

        return running == 1 ? false : null;
    }

    /// <summary>
    /// Only this status code stops TryGetStatus from retrying on a temporary client. The match is a
    /// substring check on the formatted reason string.
    /// </summary>
    private static bool IsKnownSoftStatusFailure(string failureReason)
    {
        return failureReason.Contains("status-failed:0x80004005", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either of these codes in the no-payload failure stops TrySetCaptureSessionParam23 from
    /// trying a temporary client.
    /// </summary>
    private static bool IsKnownSoftSetParam23Failure(string failureReason)
    {
        return failureReason.Contains("set-param23-failed:0x80004005", StringComparison.OrdinalIgnoreCase)
            || failureReason.Contains("set-param23-failed:0x80070057", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Owns two HGlobal blocks: a zeroed 64-byte setup block and a pointer-sized out cell. The
    /// factory receives the setup block and the out cell as its first two arguments, and the cell's
    /// address is also stored inside the block at 0x10. Dispose frees both blocks.
    /// </summary>
    private sealed class FactorySetup : IDisposable
    {
        private readonly IntPtr _arg1;
        private readonly IntPtr _arg2;

        private FactorySetup(IntPtr arg1, IntPtr arg2)
        {
            _arg1 = arg1;
            _arg2 = arg2;
        }

        public IntPtr Arg1 => _arg1;

        public IntPtr Arg2 => _arg2;

        public IntPtr Arg3 => IntPtr.Zero;

        public IntPtr OutPointerLocation => _arg2;

        public static FactorySetup Create(int client, int interfaceVersion)
        {
            var setup = Marshal.AllocHGlobal(0x40);
            var outPointer = Marshal.AllocHGlobal(IntPtr.Size);
            var zeros = new byte[0x40];
            Marshal.Copy(zeros, 0x00, setup, zeros.Length);
            Marshal.WriteInt32(setup, 0x00, FactoryArgsVersion);
            Marshal.WriteInt32(setup, 0x04, interfaceVersion);
            Marshal.WriteInt32(setup, 0x08, client);
            Marshal.WriteIntPtr(setup, 0x10, outPointer);
            // The out cell is zeroed first, so if the factory returns success without writing to
            // it, the caller reads zero and reports factory-empty.
            Marshal.WriteIntPtr(outPointer, 0x00, IntPtr.Zero);
            return new FactorySetup(setup, outPointer);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_arg1);
            Marshal.FreeHGlobal(_arg2);
        }
    }

    /// <summary>
    /// Zero-fills each block on allocation, so any struct field not written explicitly reads as
    /// zero on the native side. Dispose frees the block with FreeHGlobal.
    /// </summary>
    private sealed class UnmanagedBuffer : IDisposable
    {
        public UnmanagedBuffer(int size)
        {
            Pointer = Marshal.AllocHGlobal(size);
            var zeroBytes = new byte[size];
            Marshal.Copy(zeroBytes, 0, Pointer, size);
        }

        public IntPtr Pointer { get; }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Pointer);
        }
    }

    /// <summary>
    /// Both delegates take four pointer-sized arguments, named after the x64 registers that carry
    /// them, and return an int status where zero means success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CreateFactoryDelegate(IntPtr rcx, IntPtr rdx, IntPtr r8, IntPtr r9);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SlotCallDelegate(IntPtr rcx, IntPtr rdx, IntPtr r8, IntPtr r9);
}
