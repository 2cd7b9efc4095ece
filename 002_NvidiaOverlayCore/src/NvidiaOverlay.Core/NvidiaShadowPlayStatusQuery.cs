/*
 * Asks the NVIDIA ShadowPlay native library directly whether Instant Replay is running.
 * TryQueryStatus locates and loads the DLL and calls its exported factory with a preferred client
 * value, then again with a fallback value if the first call does not resolve. TryCreateAndQuery
 * fills an unmanaged argument block and reads back an interface pointer. It calls a fixed vtable
 * slot with a small versioned status buffer and maps one field of that buffer to on, off or
 * unresolved. Failures come back as results carrying a reason code; exceptions from loading or
 * calling are caught and logged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NvidiaOverlay.Core;

internal sealed class NvidiaShadowPlayStatusQuery : IShadowPlayStatusQuery
{
    private const int FactoryArgsVersion = 0x10018;
    private const int InterfaceVersion = 0x20008;
    private const int PreferredClient = 0x8;
    private const int FallbackClient = 0x5;
    /// <summary>
    /// Vtable index: the slot pointer is read at GetStatusSlot * IntPtr.Size bytes, which is 40 on
    /// a 64-bit process.
    /// </summary>
    private const int GetStatusSlot = 5;
    private const int GetStatusStructVersion = 0x10010;
    private readonly OverlayOptions _options;
    private readonly ILogger<NvidiaShadowPlayStatusQuery> _logger;

    public NvidiaShadowPlayStatusQuery(IOptions<OverlayOptions> options, ILogger<NvidiaShadowPlayStatusQuery> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public ShadowPlayStatusQueryResult TryQueryStatus()
    {
        var dllPath = ResolveDllPath();
        // A missing DLL is the only outcome that sets the first result flag to false; every later
        // failure sets it to true.
        if (!File.Exists(dllPath))
        {
            return new ShadowPlayStatusQueryResult(false, false, null, "dll-not-found", $"The NVIDIA ShadowPlay API library was not found at {dllPath}.");
        }

        try
        {
            // Load and GetExport throw if the file cannot be loaded or lacks the export, and the
            // catch below turns that into query-failed.
            var library = NativeLibrary.Load(dllPath);
            var factory = Marshal.GetDelegateForFunctionPointer<CreateFactoryDelegate>(NativeLibrary.GetExport(library, "CreateShadowPlayApiInterface"));
            var result = TryCreateAndQuery(factory, PreferredClient);
            // The fallback runs on any unresolved result, including factory or status failures,
            // and its result is returned even if it fails too.
            return result.Resolved ? result : TryCreateAndQuery(factory, FallbackClient);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Live NVIDIA status query failed.");
            return new ShadowPlayStatusQueryResult(true, false, null, "query-failed", $"Live NVIDIA status query failed: {ex.Message}");
        }
    }

    private ShadowPlayStatusQueryResult TryCreateAndQuery(CreateFactoryDelegate factory, int client)
    {
        // The using declaration frees both unmanaged blocks when this method returns, which is
        // after the interface pointer has been read out of them.
        using var setup = FactorySetup.Create(client);
        // Any nonzero return counts as failure; the value is logged in hexadecimal, for example
        // 0x80004005.
        var hr = factory(setup.Arg1, setup.Arg2, setup.Arg3, IntPtr.Zero);
        if (hr != 0)
        {
            _logger.LogDebug("ShadowPlay API factory call failed for client {Client} with HRESULT-like code 0x{Hr:X8}.", client, hr);
            return new ShadowPlayStatusQueryResult(true, false, null, "factory-failed", $"ShadowPlay API factory failed for client {client} with 0x{hr:X8}.");
        }

        // The out slot was zeroed beforehand, so a factory that succeeds without writing to it
        // leaves zero and produces factory-empty.
        var interfacePtr = Marshal.ReadIntPtr(setup.OutPointerLocation);
        if (interfacePtr == IntPtr.Zero)
        {
            return new ShadowPlayStatusQueryResult(true, false, null, "factory-empty", $"ShadowPlay API factory returned no interface for client {client}.");
        }

        // The first pointer-sized word of the interface object is read as its vtable address.
        var vtable = Marshal.ReadIntPtr(interfacePtr);
        if (vtable == IntPtr.Zero)
        {
            return new ShadowPlayStatusQueryResult(true, false, null, "vtable-empty", $"ShadowPlay API interface was invalid for client {client}.");
        }

        var slotPtr = Marshal.ReadIntPtr(vtable, GetStatusSlot * IntPtr.Size);
        if (slotPtr == IntPtr.Zero)
        {
            return new ShadowPlayStatusQueryResult(true, false, null, "slot-empty", $"ShadowPlay API GetStatus slot was unavailable for client {client}.");
        }

        var callSlot = Marshal.GetDelegateForFunctionPointer<SlotCallDelegate>(slotPtr);
        // Sixteen zeroed bytes: the struct version goes at offset 0, and Int32 values are read
        // back from offsets 4 and 12.
        using var buffer = new UnmanagedBuffer(16);
        Marshal.WriteInt32(buffer.Pointer, 0, GetStatusStructVersion);

        // The interface pointer is passed first, as the object the vtable function is called on.
        var statusHr = callSlot(interfacePtr, buffer.Pointer, IntPtr.Zero, IntPtr.Zero);
        if (statusHr != 0)
        {
            _logger.LogDebug("ShadowPlay GetStatus failed for client {Client} with HRESULT-like code 0x{Hr:X8}.", client, statusHr);
            return new ShadowPlayStatusQueryResult(true, false, null, "status-failed", $"Live NVIDIA status query failed with 0x{statusHr:X8} for client {client}.");
        }

        // Only running decides the outcome; enabled appears only in the log and in the message.
        var enabled = Marshal.ReadInt32(buffer.Pointer, 4);
        var running = Marshal.ReadInt32(buffer.Pointer, 12);
        var runtimeRunning = MapRuntimeRunning(enabled, running);
        if (runtimeRunning is null)
        {
            _logger.LogDebug("ShadowPlay GetStatus returned unresolved state for client {Client}: Enabled={Enabled} Running={Running}.", client, enabled, running);
            return new ShadowPlayStatusQueryResult(true, false, null, "status-unresolved", $"Live NVIDIA status query returned unresolved status (enabled={enabled}, running={running}).");
        }

        return new ShadowPlayStatusQueryResult(
            true,
            true,
            runtimeRunning,
            runtimeRunning.Value ? "status-on" : "status-off",
            runtimeRunning.Value
                ? "A live NVIDIA status query resolved Instant Replay as on."
                : "A live NVIDIA status query resolved Instant Replay as off.");
    }

    /// <summary>
    /// A non-blank configured path wins; otherwise the default location under Program Files is
    /// used, even if nothing is installed there.
    /// </summary>
    private string ResolveDllPath()
    {
        if (!string.IsNullOrWhiteSpace(_options.ShadowPlayApiPath))
        {
            return _options.ShadowPlayApiPath;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Path.Combine(
            programFiles,
            "NVIDIA Corporation",
            "NVIDIA App",
            "ShadowPlay",
            "nvspapi64.dll");
    }

    /// <summary>
    /// A running value of 2 or 3 gives true and 1 gives false. Any other value, including 0 from a
    /// buffer the call left untouched, gives null. The enabled value is ignored.
    /// </summary>
    private static bool? MapRuntimeRunning(int enabled, int running)
    {
        if (running is 2 or 3)
        {
            return true;
        }

        if (running == 1)
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// Owns the two unmanaged blocks handed to the factory: a 64-byte argument block and a
    /// pointer-sized out slot. Both are freed on Dispose.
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

        public static FactorySetup Create(int client)
        {
            // Layout written below: args version at offset 0, interface version at 4, client at 8
            // and the out slot address at 16. All other bytes stay zero.
            var arg1 = Marshal.AllocHGlobal(64);
            var outPtr = Marshal.AllocHGlobal(IntPtr.Size);
            var zeros = new byte[64];
            Marshal.Copy(zeros, 0, arg1, zeros.Length);
            Marshal.WriteInt32(arg1, 0, FactoryArgsVersion);
            Marshal.WriteInt32(arg1, 4, InterfaceVersion);
            Marshal.WriteInt32(arg1, 8, client);
            Marshal.WriteIntPtr(arg1, 16, outPtr);
            // Zeroing the out slot lets TryCreateAndQuery detect a factory that returned no
            // interface.
            Marshal.WriteIntPtr(outPtr, IntPtr.Zero);
            return new FactorySetup(arg1, outPtr);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_arg1);
            Marshal.FreeHGlobal(_arg2);
        }
    }

    /// <summary>
    /// Zero-filled unmanaged buffer of the requested size, freed on Dispose.
    /// </summary>
    private sealed class UnmanagedBuffer : IDisposable
    {
        public UnmanagedBuffer(int size)
        {
            Pointer = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, Pointer, size);
        }

        public IntPtr Pointer { get; }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Pointer);
        }
    }

    /// <summary>
    /// Both native entry points take four pointer-sized arguments, named after the x64 Windows
    /// registers that carry the first four integer arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CreateFactoryDelegate(IntPtr rcx, IntPtr rdx, IntPtr r8, IntPtr r9);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SlotCallDelegate(IntPtr rcx, IntPtr rdx, IntPtr r8, IntPtr r9);
}
