/*
 * Loads native DLLs by path and turns their exports into managed delegates through kernel32.
 * LoadLibrarySafe wraps the module in a SafeLibraryHandle, and LoadFunction looks up exports on
 * that handle. The module is freed when the handle is disposed, through TryFreeLibrary or
 * otherwise, or finalized. Loading and lookup both throw with the Win32 error code when they fail.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;

#pragma warning disable CA1416
namespace Talrovel.Services;

public static class NativeDllLoader
{
    private const string KERNEL32 = "kernel32.dll";

    [DllImport(KERNEL32, SetLastError = true, EntryPoint = ("LoadLibrary"))]
    private static extern nint LoadLibrary(string lpFileName);

    /// <summary>
    /// CharSet.Unicode makes the runtime bind to LoadLibraryExW, so paths pass as UTF-16.
    /// </summary>
    [DllImport(KERNEL32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = ("LoadLibraryEx"))]
    private static extern nint LoadLibraryEx(string lpFileName, nint hFile, LoadLibraryFlags dwFlags);

    [DllImport(KERNEL32, SetLastError = true, EntryPoint = ("FreeLibrary"))]
    private static extern bool FreeLibrary(nint hLiModule);

    /// <summary>
    /// Export names are ANSI strings and GetProcAddress has no wide form, hence CharSet.Ansi.
    /// </summary>
    [DllImport(KERNEL32, SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = ("GetProcAddress"))]
    private static extern nint GetProcAddress(nint hModule, string procName);

    public static T LoadFunction<T>(SafeLibraryHandle moduleHandle, string funcName) where T : Delegate
    {
        if (moduleHandle is null || moduleHandle.IsInvalid)
        {
            throw new ArgumentException($"{nameof(moduleHandle)} is invalid", nameof(moduleHandle));
        }
        else
        {
            // DangerousGetHandle hands over the raw value without taking a reference, so
            // moduleHandle must not be disposed until this call returns.
            nint pfnStartAddr = GetProcAddress(moduleHandle.DangerousGetHandle(), funcName);

            if (pfnStartAddr == 0)
            {
                // SetLastError = true on the import is what lets GetLastWin32Error report
                // GetProcAddress's own error here.
                throw new EntryPointNotFoundException($"Function '{funcName}' not found (GetProcAddress failed with {Marshal.GetLastWin32Error()}).");
            }
            else
            {
                // GetProcAddress 成功
                return Marshal.GetDelegateForFunctionPointer<T>(pfnStartAddr);
            }
        }
    }

    public static SafeLibraryHandle LoadLibrarySafe(string path, LoadLibraryFlags flags = LoadLibraryFlags.None)
    {
        // The 0 is LoadLibraryEx's reserved hFile argument, which must be zero.
        nint handle = LoadLibraryEx(path, 0, flags);

        if (handle == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"LoadLibraryEx failed: {path}");
        }
        else
        {
            // LoadLibraryEx 成功
            return new SafeLibraryHandle(handle);
        }
    }

    /// <summary>
    /// Returns false for a null or invalid handle; otherwise Dispose runs FreeLibrary once. A
    /// second call on the same handle still returns true, because the stored value stays valid, but
    /// it frees nothing more.
    /// </summary>
    public static bool TryFreeLibrary(SafeLibraryHandle? moduleHandle)
    {
        if (moduleHandle is null)
        {
            return false;
        }

        if (moduleHandle.IsInvalid)
        {
            return false;
        }

        moduleHandle.Dispose();
        return true;
    }

    public sealed class SafeLibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// This constructor lets interop create the type when it is a P/Invoke return value.
        /// </summary>
        private SafeLibraryHandle() : base(true) { }
        public SafeLibraryHandle(nint handle) : base(true) { SetHandle(handle); }
        /// <summary>
        /// SafeHandle calls this once, when the last reference is released and the value is neither
        /// 0 nor -1; returning true reports that the module was freed.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return NativeDllLoader.FreeLibrary(handle);
        }
    }

    [Flags]
    public enum LoadLibraryFlags : uint
    {
        None = 0,
        /// <summary>
        /// This is the Win32 LOAD_WITH_ALTERED_SEARCH_PATH value; only this flag and None are
        /// defined here.
        /// </summary>
        LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008,
    }
}
#pragma warning restore CA1416
