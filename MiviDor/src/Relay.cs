/*
 * Wraps a native relay library behind a .NET object. Start converts the stream code, and an
 * optional listen address, to ANSI buffers and calls one of two native start functions, and Stop
 * and Dispose call the native stop. The properties read live status and statistics straight from
 * native getters on every access. A local _started flag lets Start and Stop each take effect once
 * per cycle, while IsRunning asks the native side directly and can disagree with that flag. If
 * DllPath is set before Start, the library at that path is loaded first.
 */
using System;
using System.Runtime.InteropServices;

namespace MiviDor;

public sealed class Relay : IDisposable
{
    private const string DllName = "relay";

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern sbyte StartRelay(IntPtr streamCode);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern sbyte StartRelayWithListen(IntPtr streamCode, IntPtr listenAddr);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void StopRelay();

    [DllImport(DllName, EntryPoint = "IsRunning", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeIsRunning();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetPlaybackURL();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetStreamStats();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetLatency();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetVideoBitrate();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetFps();

    [DllImport(DllName, EntryPoint = "IsLive", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeIsLive();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetResolution();

    [DllImport(DllName, EntryPoint = "IsSignalConnected", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeIsSignalConnected();

    [DllImport(DllName, EntryPoint = "GetSignalStatus", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetSignalStatusPtr();

    [DllImport(DllName, EntryPoint = "IsSignalRetrying", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeIsSignalRetrying();

    public static string? DllPath { get; set; }

    /// <summary>
    /// Each flag is true for any nonzero native result and is queried afresh on every read.
    /// </summary>
    public bool IsRunning => NativeIsRunning() != 0;
    public bool IsLive => NativeIsLive() != 0;
    public bool IsSignalConnected => NativeIsSignalConnected() != 0;
    public bool IsSignalRetrying => NativeIsSignalRetrying() != 0;

    public int StreamSeconds => GetStreamStats();
    public int LatencyMs => GetLatency();
    public int VideoBitrateKbps => GetVideoBitrate();
    public int Fps => GetFps();
    /// <summary>
    /// Falls back to the fixed text 1920x1080 when the native call returns a null pointer or the
    /// string cannot be read.
    /// </summary>
    public string Resolution
    {
        get
        {
            var p = GetResolution();
            return p == IntPtr.Zero ? "1920x1080" : Marshal.PtrToStringAnsi(p) ?? "1920x1080";
        }
    }
    /// <summary>
    /// Unlike the other native strings, this one is decoded as UTF-8; a null pointer yields the
    /// fixed fallback text.
    /// </summary>
    public string SignalStatus
    {
        get
        {
            var p = GetSignalStatusPtr();
            return p == IntPtr.Zero ? "未连接" : Marshal.PtrToStringUTF8(p) ?? "未连接";
        }
    }
    private bool _isDisposed;
    private bool _started;

    public void Start(string streamCode, string? listenAddr = null)
    {
        // A second Start while started returns without error, even with different arguments.
        if (_started) return;

        if (!string.IsNullOrEmpty(DllPath))
            LoadNativeLibrary(DllPath);

        IntPtr streamPtr = Marshal.StringToHGlobalAnsi(streamCode);
        try
        {
            sbyte ret;
            // An empty listen address counts as absent, so the plain start function is used.
            if (!string.IsNullOrEmpty(listenAddr))
            {
                IntPtr addrPtr = Marshal.StringToHGlobalAnsi(listenAddr);
                // The address buffer is freed right after the native call returns, whether it
                // succeeds or throws.
                try { ret = StartRelayWithListen(streamPtr, addrPtr); }
                finally { Marshal.FreeHGlobal(addrPtr); }
            }
            else
            {
                ret = StartRelay(streamPtr);
            }

            // Only negative codes are failures; zero and positive values mark the relay as
            // started. On failure _started stays false, so Start can be retried.
            if (ret < 0)
                throw new InvalidOperationException($"启动失败，错误码: {ret}");

            _started = true;
        }
        finally
        {
            Marshal.FreeHGlobal(streamPtr);
        }
    }

    public void Stop()
    {
        // Does nothing unless a Start on this instance succeeded.
        if (!_started) return;
        StopRelay();
        _started = false;
    }

    public string? GetPlaybackUrl()
    {
        var ptr = GetPlaybackURL();
        // Returns null rather than an empty string when the native side gives no URL.
        return ptr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(ptr);
    }

    private static void LoadNativeLibrary(string dllPath)
    {
        // Throws when the path cannot be loaded. It runs on every Start that gets past the
        // _started check while DllPath is set.
        if (!NativeLibrary.TryLoad(dllPath, out _))
            throw new DllNotFoundException("无法加载 DLL: " + dllPath);
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        // The flag is set before Stop, so a repeated Dispose returns at once.
        _isDisposed = true;
        Stop();
    }
}
