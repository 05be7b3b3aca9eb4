/* CovePlayback: process loopback capture of playback audio for Cove's native screen share
 * (CaptureNative.cs). WASAPI offers it from Windows 10 build 20348. Samples are 48 kHz,
 * 2-channel, 32-bit float, interleaved. Every export is cdecl. */
#define COBJMACROS
#define WIN32_LEAN_AND_MEAN
#include <windows.h>
#include <initguid.h>
#include <mmdeviceapi.h>
#include <audioclient.h>
#include <mmreg.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __declspec(dllexport) __cdecl

/* From audioclientactivationparams.h, which this toolchain lacks. */
typedef enum { ActivationDefault = 0, ActivationProcessLoopback = 1 } ActivationType;
typedef enum { IncludeTargetProcessTree = 0, ExcludeTargetProcessTree = 1 } LoopbackMode;
typedef struct {
    ActivationType type;
    struct { DWORD targetProcessId; LoopbackMode mode; } loopback;
} ActivationParams;

HRESULT WINAPI ActivateAudioInterfaceAsync(LPCWSTR path, REFIID riid, PROPVARIANT *parameters,
                                           IActivateAudioInterfaceCompletionHandler *handler,
                                           IActivateAudioInterfaceAsyncOperation **operation);
NTSYSAPI LONG NTAPI RtlGetVersion(OSVERSIONINFOW *version);

DEFINE_GUID(IID_AgileObject, 0x94ea2b94, 0xe9cc, 0x49e0, 0xc0, 0xff, 0xee, 0x64, 0xca, 0x8f, 0x5b, 0x90);

typedef struct CovePlayback {
    IAudioClient *client;
    IAudioCaptureClient *capture;
} CovePlayback;

/* The completion handler only signals an event; the caller reads the result after the wait. */
typedef struct Completion {
    IActivateAudioInterfaceCompletionHandler handler;
    LONG references;
    HANDLE done;
} Completion;

static HRESULT STDMETHODCALLTYPE CompletionQuery(IActivateAudioInterfaceCompletionHandler *self, REFIID riid, void **result)
{
    if (IsEqualIID(riid, &IID_IUnknown) || IsEqualIID(riid, &IID_IActivateAudioInterfaceCompletionHandler) ||
        IsEqualIID(riid, &IID_AgileObject)) {
        *result = self;
        IActivateAudioInterfaceCompletionHandler_AddRef(self);
        return S_OK;
    }
    *result = NULL;
    return E_NOINTERFACE;
}

static ULONG STDMETHODCALLTYPE CompletionAddRef(IActivateAudioInterfaceCompletionHandler *self)
{
    return InterlockedIncrement(&((Completion *)self)->references);
}

static ULONG STDMETHODCALLTYPE CompletionRelease(IActivateAudioInterfaceCompletionHandler *self)
{
    Completion *completion = (Completion *)self;
    LONG left = InterlockedDecrement(&completion->references);
    if (left == 0) {
        CloseHandle(completion->done);
        free(completion);
    }
    return left;
}

static HRESULT STDMETHODCALLTYPE CompletionDone(IActivateAudioInterfaceCompletionHandler *self,
                                                IActivateAudioInterfaceAsyncOperation *operation)
{
    (void)operation;
    SetEvent(((Completion *)self)->done);
    return S_OK;
}

static IActivateAudioInterfaceCompletionHandlerVtbl CompletionMethods = {
    CompletionQuery, CompletionAddRef, CompletionRelease, CompletionDone
};

EXPORT int CovePlaybackAvailable(void)
{
    OSVERSIONINFOW version;
    memset(&version, 0, sizeof version);
    version.dwOSVersionInfoSize = sizeof version;
    if (RtlGetVersion(&version) != 0) return 0;
    return version.dwMajorVersion > 10 || (version.dwMajorVersion == 10 && version.dwBuildNumber >= 20348);
}

static HRESULT Activate(DWORD processId, IAudioClient **client)
{
    ActivationParams parameters;
    PROPVARIANT blob;
    IActivateAudioInterfaceAsyncOperation *operation = NULL;
    IUnknown *activated = NULL;
    HRESULT result, activation = E_FAIL;
    Completion *completion = calloc(1, sizeof *completion);
    if (completion == NULL) return E_OUTOFMEMORY;
    completion->handler.lpVtbl = &CompletionMethods;
    completion->references = 1;
    completion->done = CreateEventW(NULL, TRUE, FALSE, NULL);
    if (completion->done == NULL) { free(completion); return HRESULT_FROM_WIN32(GetLastError()); }
    /* A display share (0) takes everything but Cove's own process tree. */
    parameters.type = ActivationProcessLoopback;
    parameters.loopback.targetProcessId = processId != 0 ? processId : GetCurrentProcessId();
    parameters.loopback.mode = processId != 0 ? IncludeTargetProcessTree : ExcludeTargetProcessTree;
    PropVariantInit(&blob);
    blob.vt = VT_BLOB;
    blob.blob.cbSize = sizeof parameters;
    blob.blob.pBlobData = (BYTE *)&parameters;
    result = ActivateAudioInterfaceAsync(L"VAD\\Process_Loopback", &IID_IAudioClient, &blob, &completion->handler, &operation);
    if (SUCCEEDED(result)) {
        if (WaitForSingleObject(completion->done, 5000) != WAIT_OBJECT_0) result = HRESULT_FROM_WIN32(ERROR_TIMEOUT);
        else result = IActivateAudioInterfaceAsyncOperation_GetActivateResult(operation, &activation, &activated);
        if (SUCCEEDED(result)) result = activation;
        if (SUCCEEDED(result)) result = IUnknown_QueryInterface(activated, &IID_IAudioClient, (void **)client);
    }
    if (activated != NULL) IUnknown_Release(activated);
    if (operation != NULL) IActivateAudioInterfaceAsyncOperation_Release(operation);
    CompletionRelease(&completion->handler);
    return result;
}

EXPORT HRESULT CovePlaybackStart(uint32_t processId, CovePlayback **result)
{
    WAVEFORMATEX format;
    IAudioClient *client = NULL;
    IAudioCaptureClient *capture = NULL;
    if (result == NULL) return E_POINTER;
    *result = NULL;
    if (!CovePlaybackAvailable()) return E_NOTIMPL;
    HRESULT hr = Activate(processId, &client);
    if (SUCCEEDED(hr)) {
        memset(&format, 0, sizeof format);
        format.wFormatTag = WAVE_FORMAT_IEEE_FLOAT;
        format.nChannels = 2;
        format.nSamplesPerSec = 48000;
        format.wBitsPerSample = 32;
        format.nBlockAlign = format.nChannels * format.wBitsPerSample / 8;
        format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;
        /* One second of buffer, in 100 ns units, so 100 ms reads never fall behind. */
        hr = IAudioClient_Initialize(client, AUDCLNT_SHAREMODE_SHARED,
                                     AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM |
                                     AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY, 10000000, 0, &format, NULL);
    }
    if (SUCCEEDED(hr)) hr = IAudioClient_GetService(client, &IID_IAudioCaptureClient, (void **)&capture);
    if (SUCCEEDED(hr)) hr = IAudioClient_Start(client);
    CovePlayback *session = SUCCEEDED(hr) ? malloc(sizeof *session) : NULL;
    if (SUCCEEDED(hr) && session == NULL) hr = E_OUTOFMEMORY;
    if (FAILED(hr)) {
        if (capture != NULL) IAudioCaptureClient_Release(capture);
        if (client != NULL) IAudioClient_Release(client);
        return hr;
    }
    session->client = client;
    session->capture = capture;
    *result = session;
    return S_OK;
}

EXPORT int CovePlaybackRead(CovePlayback *session, float *samples, int maxFrames)
{
    int written = 0;
    if (session == NULL || samples == NULL || maxFrames < 0) return E_POINTER;
    while (written < maxFrames) {
        UINT32 waiting = 0, frames = 0;
        DWORD flags = 0;
        BYTE *data = NULL;
        HRESULT hr = IAudioCaptureClient_GetNextPacketSize(session->capture, &waiting);
        if (FAILED(hr)) return hr;
        /* A packet that doesn't fit waits for the next read, unless nothing was written yet. */
        if (waiting == 0 || (written > 0 && (int)waiting > maxFrames - written)) break;
        hr = IAudioCaptureClient_GetBuffer(session->capture, &data, &frames, &flags, NULL, NULL);
        if (FAILED(hr)) return hr;
        if (hr == AUDCLNT_S_BUFFER_EMPTY) break;
        int copied = (int)frames < maxFrames - written ? (int)frames : maxFrames - written;
        if (flags & AUDCLNT_BUFFERFLAGS_SILENT) memset(samples + written * 2, 0, (size_t)copied * 2 * sizeof(float));
        else memcpy(samples + written * 2, data, (size_t)copied * 2 * sizeof(float));
        written += copied;
        hr = IAudioCaptureClient_ReleaseBuffer(session->capture, frames);
        if (FAILED(hr)) return hr;
    }
    return written;
}

EXPORT void CovePlaybackStop(CovePlayback *session)
{
    if (session == NULL) return;
    IAudioClient_Stop(session->client);
    IAudioCaptureClient_Release(session->capture);
    IAudioClient_Release(session->client);
    free(session);
}
