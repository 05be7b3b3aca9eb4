/*
 * Puts a thread to sleep for a given number of microseconds, or until a separate wake handle is
 * signaled, whichever happens first. It uses a high-resolution Windows waitable timer for this. If
 * the timer can't be created or armed, it falls back to a plain millisecond wait on the wake
 * handle.
 */
namespace Cove.Desktop;

using System;
using Microsoft.Win32.SafeHandles;
using System.Threading;

internal sealed class CaptureFrameTimer : WaitHandle {
    private const uint HighResolution = 0x00000002;
    private const uint TimerModifyState = 0x00000002;
    private const uint Synchronize = 0x00100000;
    private readonly WaitHandle[] signals;
    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(nint attributes, nint name, uint flags, uint access);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, nint callback, nint argument, bool resume);
    internal CaptureFrameTimer(WaitHandle wake) {
        SafeWaitHandle = CreateWaitableTimerExW(IntPtr.Zero, IntPtr.Zero, HighResolution, Synchronize | TimerModifyState);
        // The wake handle must stay at index 0, because the fallback path waits on signals[0]
        // alone.
        signals = [wake, this];
    }
    internal void WaitFor(long microseconds) {
        if (microseconds <= 0) return;
        // A negative due time makes the timer relative, counted in 100 ns units, so 16667 µs
        // becomes -166670.
        long due = -microseconds * 10;
        // When the timer isn't usable, the fallback rounds up to whole milliseconds, so 1500 µs
        // waits 2 ms on the wake handle.
        if (!SafeWaitHandle.IsInvalid && SetWaitableTimer(SafeWaitHandle, ref due, 0, IntPtr.Zero, IntPtr.Zero, false)) {
            WaitHandle.WaitAny(signals);
        } else signals[0].WaitOne((int)((microseconds + 999) / 1000));
    }
}
