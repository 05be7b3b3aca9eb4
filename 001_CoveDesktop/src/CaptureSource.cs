/*
 * Builds a list of capture sources from the native enumerator's callbacks. Only kinds 1 and 2 are
 * kept, and only when the handle is nonzero and the name is not blank.
 */
namespace Cove.Desktop;

using System;
using System.Collections.Generic;

internal sealed class CaptureSource {
    internal int Kind;
    internal int Width;
    internal int Height;
    internal uint ProcessId;
    internal nint Handle;
    internal string Name;
    internal string? DeviceKey;

    public override string ToString() => Name;

    internal static List<CaptureSource> Enumerate() {
        var sources = new List<CaptureSource>();
        var callback = new CaptureNative.Enumerate((kind, handle, pid, name, width, height, data) => {
            // Silently drops entries the rest of the code can't use, such as kind 0, a zero
            // handle, or a whitespace-only name.
            if ((kind != 1 && kind != 2) || handle == IntPtr.Zero || string.IsNullOrWhiteSpace(name)) return;
            sources.Add(new CaptureSource {
                Kind = kind,
                Handle = handle,
                ProcessId = pid,
                Name = name,
                Width = width,
                Height = height
            });
        });
        CaptureNative.CoveEnumerateSources(callback, IntPtr.Zero);
        // Keeps the callback delegate reachable until the native call has finished, because the
        // function pointer handed to native code does not root it.
        GC.KeepAlive(callback);
        return sources;
    }
}
