/*
 * Delegate for native callbacks, marshalled with the platform's default calling convention.
 */
using System.Runtime.InteropServices;

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate void NvidiaShadowPlayCallback(int callbackId, long wParam, long lParam);
