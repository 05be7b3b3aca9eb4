/* CoveCapture: window and monitor capture for Cove's native screen share (CaptureNative.cs).
 * GDI is the capture path: PrintWindow with full content for windows, BitBlt from the screen
 * for monitors. Every export is cdecl and returns an HRESULT unless noted. */
#define WIN32_LEAN_AND_MEAN
#include <windows.h>
#include <dwmapi.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __declspec(dllexport) __cdecl

typedef void(__cdecl *CoveSourceCallback)(int kind, intptr_t handle, uint32_t pid, const wchar_t *name,
                                          int width, int height, intptr_t data);

typedef struct CoveCapture {
    int kind;          /* 1 window, 2 monitor */
    HWND window;
    HMONITOR monitor;
    DWORD pid;
    int refresh;       /* the next read gives a frame even if nothing changed */
    uint64_t last;     /* hash of the last frame given */
    int lastWidth, lastHeight;
} CoveCapture;

typedef struct Enumeration {
    CoveSourceCallback callback;
    intptr_t data;
    int monitors;
} Enumeration;

static const HRESULT NoSource = (HRESULT)0x80070578; /* HRESULT_FROM_WIN32(ERROR_INVALID_WINDOW_HANDLE) */
static const HRESULT NoMoreRoom = (HRESULT)0x8007007A; /* HRESULT_FROM_WIN32(ERROR_INSUFFICIENT_BUFFER) */

EXPORT int CoveCaptureSupported(void)
{
    HDC screen = GetDC(NULL);
    if (screen == NULL) return 0;
    int bits = GetDeviceCaps(screen, BITSPIXEL);
    ReleaseDC(NULL, screen);
    return bits > 0;
}

/* A window counts when it is a visible, unowned, titled application window of another process
 * that DWM doesn't hide. */
static BOOL CALLBACK EnumerateWindow(HWND window, LPARAM context)
{
    Enumeration *state = (Enumeration *)context;
    DWORD pid = 0, cloaked = 0;
    RECT bounds;
    wchar_t title[512];
    if (!IsWindowVisible(window) || GetWindow(window, GW_OWNER) != NULL) return TRUE;
    if (GetWindowLongPtrW(window, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) return TRUE;
    GetWindowThreadProcessId(window, &pid);
    if (pid == 0 || pid == GetCurrentProcessId()) return TRUE;
    if (SUCCEEDED(DwmGetWindowAttribute(window, DWMWA_CLOAKED, &cloaked, sizeof cloaked)) && cloaked) return TRUE;
    if (GetWindowTextW(window, title, 512) <= 0 || !GetWindowRect(window, &bounds)) return TRUE;
    if (bounds.right - bounds.left <= 0 || bounds.bottom - bounds.top <= 0) return TRUE;
    state->callback(1, (intptr_t)window, pid, title, bounds.right - bounds.left, bounds.bottom - bounds.top, state->data);
    return TRUE;
}

static BOOL CALLBACK EnumerateMonitor(HMONITOR monitor, HDC dc, LPRECT area, LPARAM context)
{
    Enumeration *state = (Enumeration *)context;
    MONITORINFOEXW info;
    wchar_t name[64];
    (void)dc; (void)area;
    info.cbSize = sizeof info;
    if (!GetMonitorInfoW(monitor, (MONITORINFO *)&info)) return TRUE;
    state->monitors++;
    wsprintfW(name, (info.dwFlags & MONITORINFOF_PRIMARY) ? L"Screen %d (main)" : L"Screen %d", state->monitors);
    state->callback(2, (intptr_t)monitor, 0, name, info.rcMonitor.right - info.rcMonitor.left,
                    info.rcMonitor.bottom - info.rcMonitor.top, state->data);
    return TRUE;
}

EXPORT HRESULT CoveEnumerateSources(CoveSourceCallback callback, intptr_t data)
{
    Enumeration state = { callback, data, 0 };
    if (callback == NULL) return E_POINTER;
    if (!EnumWindows(EnumerateWindow, (LPARAM)&state)) return HRESULT_FROM_WIN32(GetLastError());
    if (!EnumDisplayMonitors(NULL, NULL, EnumerateMonitor, (LPARAM)&state)) return E_FAIL;
    return S_OK;
}

/* The window must still exist and belong to the expected process; a monitor must still be
 * attached. */
static int Present(const CoveCapture *capture, RECT *bounds)
{
    if (capture->kind == 1) {
        DWORD pid = 0;
        if (!IsWindow(capture->window)) return 0;
        GetWindowThreadProcessId(capture->window, &pid);
        return pid == capture->pid && GetWindowRect(capture->window, bounds);
    }
    MONITORINFO info;
    info.cbSize = sizeof info;
    if (!GetMonitorInfoW(capture->monitor, &info)) return 0;
    *bounds = info.rcMonitor;
    return 1;
}

EXPORT HRESULT CoveStartCapture(int kind, intptr_t handle, uint32_t expectedPid, CoveCapture **result)
{
    RECT bounds;
    CoveCapture probe = { 0 };
    if (result == NULL) return E_POINTER;
    *result = NULL;
    if (kind != 1 && kind != 2) return E_INVALIDARG;
    probe.kind = kind;
    probe.window = kind == 1 ? (HWND)handle : NULL;
    probe.monitor = kind == 2 ? (HMONITOR)handle : NULL;
    probe.pid = expectedPid;
    probe.refresh = 1;
    if (!Present(&probe, &bounds)) return NoSource;
    CoveCapture *capture = malloc(sizeof *capture);
    if (capture == NULL) return E_OUTOFMEMORY;
    *capture = probe;
    *result = capture;
    return S_OK;
}

static uint64_t Hash(const uint8_t *bytes, size_t count)
{
    uint64_t hash = 14695981039346656037ULL; /* FNV-1a */
    for (size_t index = 0; index < count; index++) hash = (hash ^ bytes[index]) * 1099511628211ULL;
    return hash;
}

/* Draws the source into a top-down 32-bit DIB of the source's size. */
static int Grab(const CoveCapture *capture, HDC target, const RECT *bounds)
{
    int width = bounds->right - bounds->left, height = bounds->bottom - bounds->top;
    if (capture->kind == 1) return PrintWindow(capture->window, target, 2 /* PW_RENDERFULLCONTENT */);
    HDC screen = GetDC(NULL);
    if (screen == NULL) return 0;
    BOOL copied = BitBlt(target, 0, 0, width, height, screen, bounds->left, bounds->top, SRCCOPY | CAPTUREBLT);
    ReleaseDC(NULL, screen);
    return copied;
}

static HBITMAP Surface(HDC dc, int width, int height, void **bits)
{
    BITMAPINFO info;
    memset(&info, 0, sizeof info);
    info.bmiHeader.biSize = sizeof info.bmiHeader;
    info.bmiHeader.biWidth = width;
    info.bmiHeader.biHeight = -height;
    info.bmiHeader.biPlanes = 1;
    info.bmiHeader.biBitCount = 32;
    info.bmiHeader.biCompression = BI_RGB;
    return CreateDIBSection(dc, &info, DIB_RGB_COLORS, bits, NULL, 0);
}

EXPORT HRESULT CoveReadFrame(CoveCapture *capture, uint8_t *pixels, int capacity, int maxWidth, int maxHeight,
                             int *width, int *height)
{
    RECT bounds;
    HRESULT result = S_OK;
    if (capture == NULL || width == NULL || height == NULL) return E_POINTER;
    *width = *height = 0;
    if (!Present(capture, &bounds)) return NoSource;
    if (capture->kind == 1 && IsIconic(capture->window)) return S_FALSE;
    int sourceWidth = bounds.right - bounds.left, sourceHeight = bounds.bottom - bounds.top;
    if (sourceWidth <= 0 || sourceHeight <= 0) return S_FALSE;
    /* Scaled down to fit, aspect kept, never enlarged; a zero bound leaves that side free. */
    double scale = 1.0;
    if (maxWidth > 0 && (double)maxWidth / sourceWidth < scale) scale = (double)maxWidth / sourceWidth;
    if (maxHeight > 0 && (double)maxHeight / sourceHeight < scale) scale = (double)maxHeight / sourceHeight;
    int outWidth = (int)(sourceWidth * scale), outHeight = (int)(sourceHeight * scale);
    if (outWidth < 1) outWidth = 1;
    if (outHeight < 1) outHeight = 1;
    *width = outWidth;
    *height = outHeight;
    if (pixels == NULL || capacity < 0 || (int64_t)capacity < (int64_t)outWidth * outHeight * 4) return NoMoreRoom;

    HDC screen = GetDC(NULL);
    HDC full = CreateCompatibleDC(screen), scaled = CreateCompatibleDC(screen);
    void *fullBits = NULL, *scaledBits = NULL;
    HBITMAP fullSurface = Surface(screen, sourceWidth, sourceHeight, &fullBits);
    HBITMAP scaledSurface = Surface(screen, outWidth, outHeight, &scaledBits);
    if (full == NULL || scaled == NULL || fullSurface == NULL || scaledSurface == NULL) result = E_OUTOFMEMORY;
    else {
        HGDIOBJ oldFull = SelectObject(full, fullSurface), oldScaled = SelectObject(scaled, scaledSurface);
        if (!Grab(capture, full, &bounds)) result = Present(capture, &bounds) ? S_FALSE : NoSource;
        else {
            SetStretchBltMode(scaled, HALFTONE);
            SetBrushOrgEx(scaled, 0, 0, NULL);
            if (!StretchBlt(scaled, 0, 0, outWidth, outHeight, full, 0, 0, sourceWidth, sourceHeight, SRCCOPY)) result = E_FAIL;
            else {
                GdiFlush();
                size_t bytes = (size_t)outWidth * outHeight * 4;
                uint8_t *source = scaledBits;
                /* GDI leaves alpha undefined; frames are opaque BGRA. */
                for (size_t index = 3; index < bytes; index += 4) source[index] = 255;
                uint64_t hash = Hash(source, bytes);
                if (!capture->refresh && hash == capture->last && outWidth == capture->lastWidth &&
                    outHeight == capture->lastHeight) result = S_FALSE;
                else {
                    memcpy(pixels, source, bytes);
                    capture->last = hash;
                    capture->lastWidth = outWidth;
                    capture->lastHeight = outHeight;
                    capture->refresh = 0;
                }
            }
        }
        SelectObject(full, oldFull);
        SelectObject(scaled, oldScaled);
    }
    if (fullSurface != NULL) DeleteObject(fullSurface);
    if (scaledSurface != NULL) DeleteObject(scaledSurface);
    if (full != NULL) DeleteDC(full);
    if (scaled != NULL) DeleteDC(scaled);
    if (screen != NULL) ReleaseDC(NULL, screen);
    return result;
}

EXPORT void CoveRefreshCapture(CoveCapture *capture)
{
    if (capture != NULL) capture->refresh = 1;
}

/* The caller paces its reads; GDI capture takes a frame per read, so the rate needs no state. */
EXPORT void CoveSetCaptureRate(CoveCapture *capture, int fps)
{
    (void)capture;
    (void)fps;
}

EXPORT void CoveStopCapture(CoveCapture *capture)
{
    free(capture);
}
