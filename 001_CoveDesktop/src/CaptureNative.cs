/*
 * Declares the Cdecl P/Invoke entry points of two native libraries: CoveCapture for enumerating
 * sources and capturing frames from them, and CovePlayback, opened per process id. Handles from
 * the start calls are plain nint values that must be passed back to the matching read, refresh,
 * rate and stop calls. The int results of the enumerate, start and read calls are returned to
 * callers unchanged.
 */
namespace Cove.Desktop;

using System;
using System.Runtime.InteropServices;

internal static class CaptureNative {
    private const CallingConvention Convention = CallingConvention.Cdecl;

    [DllImport("CoveCapture", CallingConvention = Convention)]
    internal static extern int CoveCaptureSupported();

    /// <summary>
    /// The native enumerator calls this once per source, with the name marshaled as UTF-16. The
    /// delegate must stay reachable until the native call returns, which is why
    /// CaptureSource.Enumerate keeps it alive.
    /// </summary>
    [UnmanagedFunctionPointer(Convention, CharSet = CharSet.Unicode)]
    internal delegate void Enumerate(
        int kind,
        nint handle,
        uint pid,
        [MarshalAs(UnmanagedType.LPWStr)] string name,
        int width,
        int height,
        nint data);

    [DllImport("CoveCapture", CallingConvention = Convention)]
    internal static extern int CoveEnumerateSources(Enumerate callback, nint data);

    [DllImport("CoveCapture", CallingConvention = Convention)]
    internal static extern int CoveStartCapture(int kind, nint handle, uint expectedPid, out nint capture);

    /// <summary>
    /// The caller supplies the pixel buffer along with its capacity and the maximum frame size; the
    /// native side reports the actual frame width and height through the out parameters.
    /// </summary>
    [DllImport("CoveCapture", CallingConvention = Convention)]
    internal static extern int CoveReadFrame(
        nint capture,
        nint pixels,
        int capacity,
        int maxWidth,
        int maxHeight,
        out int width,
        out int height);

    [DllImport("CoveCapture", CallingConvention = Convention)]
    internal static extern void CoveStopCapture(nint capture);

    [DllImport("CoveCapture", CallingConvention = Convention)]
    internal static extern void CoveRefreshCapture(nint capture);

    [DllImport("CoveCapture", CallingConvention = Convention)]
    internal static extern void CoveSetCaptureRate(nint capture, int fps);

    [DllImport("CovePlayback", CallingConvention = Convention)]
    internal static extern int CovePlaybackAvailable();

    [DllImport("CovePlayback", CallingConvention = Convention)]
    internal static extern int CovePlaybackStart(uint processId, out nint session);

    [DllImport("CovePlayback", CallingConvention = Convention)]
    internal static extern int CovePlaybackRead(nint session, nint samples, int maxFrames);

    [DllImport("CovePlayback", CallingConvention = Convention)]
    internal static extern void CovePlaybackStop(nint session);

    /// <summary>
    /// A missing CovePlayback library or entry point is treated as no support and returns false.
    /// Any other exception still propagates to the caller.
    /// </summary>
    internal static bool CanCaptureAudio() {
        try {
            return CovePlaybackAvailable() != 0;
        } catch (DllNotFoundException) {
            return false;
        } catch (EntryPointNotFoundException) {
            return false;
        }
    }
}
