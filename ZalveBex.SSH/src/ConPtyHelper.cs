/*
 * Runs a command line attached to a Windows pseudoconsole and exposes the two pipe ends the caller
 * uses to talk to it. Start creates two anonymous pipes and gives the child-side ends to
 * CreatePseudoConsole. It wraps the parent-side ends in FileStreams, builds a one-entry process
 * attribute list carrying the pseudoconsole handle, and launches the command with CreateProcessW.
 * Callers write keystrokes to InputWriter, read VT output from OutputReader and call Resize as the
 * view changes size. The pseudoconsole handle, both streams and the process handle stay in fields
 * from Start until Dispose releases them, streams before pseudoconsole.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;

namespace ZalveBex.SSH;

/// <summary>
/// Windows Console Pseudoconsole (ConPTY) helper class for Windows 10 build 17763+.
/// Allows running SSH natively within our embedded terminal view, including password inputs.
/// </summary>
public class ConPtyHelper : IDisposable
{
    /// <summary>
    /// Attribute key given to UpdateProcThreadAttribute so the new process is attached to the
    /// pseudoconsole instead of getting a console of its own.
    /// </summary>
    private const uint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;
    /// <summary>
    /// Creation flag telling CreateProcessW that the startup block is the extended STARTUPINFOEX
    /// form, so its attribute list is read.
    /// </summary>
    private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;

    /// <summary>
    /// Console size in character cells, passed by value to CreatePseudoConsole and
    /// ResizePseudoConsole; X is columns and Y is rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COORD
    {
        public short X;
        public short Y;

        public COORD(short x, short y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Returns an HRESULT rather than a BOOL, so Start tests for a non-zero result and passes it
    /// straight to Win32Exception instead of reading the last error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int CreatePseudoConsole(
        COORD size,
        SafeFileHandle hInput,
        SafeFileHandle hOutput,
        uint dwFlags,
        out nint phPC);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int ResizePseudoConsole(nint hPC, COORD size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int ClosePseudoConsole(nint hPC);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(
        out SafeFileHandle hReadPipe,
        out SafeFileHandle hWritePipe,
        ref SECURITY_ATTRIBUTES lpPipeAttributes,
        int nSize);

    /// <summary>
    /// Start calls this twice: first with a null list only to learn the byte size needed, then with
    /// the allocated buffer to initialize it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(
        nint lpAttributeList,
        int dwAttributeCount,
        int dwFlags,
        ref nint lpSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(
        nint lpAttributeList,
        uint dwFlags,
        nint attribute,
        nint lpValue,
        nint cbSize,
        nint lpPreviousValue,
        nint lpReturnSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeleteProcThreadAttributeList(nint lpAttributeList);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(
        string? lpApplicationName,
        string lpCommandLine,
        nint lpProcessAttributes,
        nint lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        nint lpEnvironment,
        string? lpCurrentDirectory,
        [In] ref STARTUPINFOEX lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public nint lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    /// <summary>
    /// Extended startup block: the plain STARTUPINFO followed by a pointer to the attribute list;
    /// its cb field must hold the size of this whole struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    /// <summary>
    /// Pseudoconsole handle; zero means none was created or it has already been closed, which
    /// Resize and Dispose both check.
    /// </summary>
    private nint _hPC = nint.Zero;

    public FileStream? InputWriter => _inWriter;
    public FileStream? OutputReader => _outReader;
    /// <summary>
    /// Set only after CreateProcessW succeeds; stays zero before Start or when launching failed.
    /// </summary>
    public int ProcessId { get; private set; }

    /// <summary>
    /// Checks if ConPTY is supported on this operating system.
    /// </summary>
    public static bool IsConPtySupported()
    {
        // ConPTY requires Windows 10 build 17763 or later.
        var version = Environment.OSVersion.Version;
        // Example: Windows 10 reporting build 19045 passes; build 17134 fails, and the caller must
        // run the command another way.
        return OperatingSystem.IsWindows() && version.Major >= 10 && version.Build >= 17763;
    }

    /// <summary>
    /// Starts a custom command using a new Windows Console Pseudoconsole (ConPTY).
    /// </summary>
    public void Start(string commandLine, int columns, int rows, string? workingDir = null)
    {
        // The pipe handles are created non-inheritable; the child reaches them only through the
        // pseudoconsole, not by handle inheritance.
        SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES
        {
            nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
            bInheritHandle = false,
            lpSecurityDescriptor = nint.Zero
        };

        // 1. Create pipes for input and output synchronization
        if (!CreatePipe(out SafeFileHandle hPtyInputRead, out SafeFileHandle hPtyInputWrite, ref sa, 0))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to create input pipe.");
        }
        if (!CreatePipe(out SafeFileHandle hPtyOutputRead, out SafeFileHandle hPtyOutputWrite, ref sa, 0))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to create output pipe.");
        }

        // 2. Create the pseudoconsole with the hPtyInputRead (OpenSSH stdin) and hPtyOutputWrite (OpenSSH stdout)
        COORD coord = new COORD((short)columns, (short)rows);
        // Columns and rows are cast to short, so values above 32767 wrap (40000 becomes -25536)
        // before reaching the API.
        int hr = CreatePseudoConsole(coord, hPtyInputRead, hPtyOutputWrite, 0, out _hPC);

        if (hr != 0)
        {
            throw new Win32Exception(hr, "Failed to create PseudoConsole.");
        }

        // 3. Now that PseudoConsole is created, we can close the child ends of the pipes in our process
        hPtyInputRead.Dispose();
        // The pseudoconsole holds its own references to these ends; the parent's copies are closed
        // so the output reader can reach end of stream once the console closes.
        hPtyOutputWrite.Dispose();

        // 4. Wrap the parent ends of the pipes in Streams for ViewModel interaction
        _inWriter = new FileStream(hPtyInputWrite, FileAccess.Write, 4096, false);
        // These streams own their handles, so disposing them in Dispose closes the parent pipe
        // ends; 4096 is the stream buffer size and false marks the handles as synchronous.
        _outReader = new FileStream(hPtyOutputRead, FileAccess.Read, 4096, false);

        // 5. Setup STARTUPINFOEX to point to our PseudoConsole HANDLE
        STARTUPINFOEX startupInfo = new STARTUPINFOEX();
        startupInfo.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();

        nint attrListSize = nint.Zero;
        // This sizing call reports an insufficient buffer by design, so its result is ignored and
        // only attrListSize is used.
        InitializeProcThreadAttributeList(nint.Zero, 1, 0, ref attrListSize);

        // Unmanaged memory because the API writes into it; the finally block below deletes and
        // frees it whatever happens after this point.
        startupInfo.lpAttributeList = Marshal.AllocHGlobal(attrListSize);
        try
        {
            if (!InitializeProcThreadAttributeList(startupInfo.lpAttributeList, 1, 0, ref attrListSize))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to init proc thread attribute list.");
            }

            // The handle value itself is passed as lpValue with size nint.Size, which is how the
            // pseudoconsole attribute is supplied.
            if (!UpdateProcThreadAttribute(
                startupInfo.lpAttributeList,
                0,
                (nint)PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE,
                _hPC,
                nint.Size,
                nint.Zero,
                nint.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to update proc thread attribute for pseudo-console.");
            }

            // 6. Launch the SSH process
            bool success = CreateProcessW(
                null,
                commandLine,
                nint.Zero,
                nint.Zero,
                false,
                EXTENDED_STARTUPINFO_PRESENT,
                nint.Zero,
                workingDir,
                ref startupInfo,
                out PROCESS_INFORMATION pInfo);

            if (!success)
            {
                // The full command line is included in the message, so it appears wherever the
                // exception is logged.
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Failed to create process with command: {commandLine}");
            }

            ProcessId = pInfo.dwProcessId;

            // Keep the process handle and close the thread handle
            _hProcess = new SafeFileHandle(pInfo.hProcess, true);
            // The thread handle is not needed after launch and is closed at once; the process
            // handle is wrapped in an owning SafeFileHandle and released in Dispose.
            CloseHandle(pInfo.hThread);
        }
        finally
        {
            // Runs on success and on every exception raised inside the try; the list is only
            // needed while CreateProcessW reads it, so it is freed before Start returns.
            if (startupInfo.lpAttributeList != nint.Zero)
            {
                DeleteProcThreadAttributeList(startupInfo.lpAttributeList);
                Marshal.FreeHGlobal(startupInfo.lpAttributeList);
            }
        }
    }

    /// <summary>
    /// Resizes the active ConPTY pseudoconsole dimensions.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        // Does nothing before Start or after Dispose; the HRESULT from ResizePseudoConsole is not
        // checked.
        if (_hPC != nint.Zero)
        {
            COORD coord = new COORD((short)columns, (short)rows);
            ResizePseudoConsole(_hPC, coord);
        }
    }

    private SafeFileHandle? _hProcess;
    private FileStream? _inWriter;
    private FileStream? _outReader;
    private bool _disposed;

    /// <summary>
    /// Closes all handles and destroys the pseudoconsole.
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once, so nothing is released twice.
        if (_disposed) return;
        _disposed = true;

        // Each release swallows its own exception, so one failing step does not skip the ones
        // after it.
        try { _inWriter?.Dispose(); } catch { }
        try { _outReader?.Dispose(); } catch { }

        if (_hPC != nint.Zero)
        {
            try
            {
                ClosePseudoConsole(_hPC);
            }
            catch { }
            // Zeroed so that a later Resize becomes a no-op.
            _hPC = nint.Zero;
        }

        try
        {
            // Releasing this handle only drops this process's reference to the child; nothing here
            // terminates it.
            _hProcess?.Dispose();
        }
        catch { }
    }
}
