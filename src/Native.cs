using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RalleTec.Lock;

internal static class Native
{
    // Predefined keys are 32-bit values that 64-bit Windows expects sign-extended.
    public static readonly nuint HKEY_LOCAL_MACHINE = unchecked((nuint)(nint)(int)0x80000002);
    /// <summary>
    /// Example: (int)0x80000003 is negative, so on 64-bit it widens to 0xFFFFFFFF80000003 rather
    /// than 0x0000000080000003.
    /// </summary>
    public static readonly nuint HKEY_USERS = unchecked((nuint)(nint)(int)0x80000003);

    public const int NO_ERROR = 0;
    public const int ERROR_FILE_NOT_FOUND = 2;
    public const uint REG_SZ = 1;
    public const uint REG_DWORD = 4;
    public const int LG_INCLUDE_INDIRECT = 1;

    private const int ERROR_NOT_ALL_ASSIGNED = 1300;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    private const uint TOKEN_QUERY = 0x8;
    private const uint SE_PRIVILEGE_ENABLED = 2;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegOpenKeyExW(nuint hKey, string subKey, uint options, int samDesired, out nuint result);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegCreateKeyExW(nuint hKey, string subKey, int reserved, string? className, uint options,
        int samDesired, nint securityAttributes, out nuint result, out uint disposition);

    /// <summary>
    /// Passing data as null asks only for the size. dataSize is a byte count on the way in and on
    /// the way out.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegQueryValueExW(nuint hKey, string valueName, nint reserved, out uint type, byte[]? data, ref uint dataSize);

    /// <summary>
    /// dataSize is a byte count, not a character count.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegSetValueExW(nuint hKey, string valueName, int reserved, uint type, byte[] data, uint dataSize);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegDeleteValueW(nuint hKey, string valueName);

    [DllImport("advapi32.dll")]
    public static extern int RegCloseKey(nuint hKey);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegLoadKeyW(nuint hKey, string subKey, string file);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegUnLoadKeyW(nuint hKey, string subKey);

    /// <summary>
    /// The descriptor returned here is allocated by the system and must be released with LocalFree.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, uint revision, out nint securityDescriptor, nint size);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessAsUserW(nint token, string? application, string commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TOKEN_PRIVILEGES state, int length, nint previous, nint returnLength);

    /// <summary>
    /// The buffer returned here must be released with NetApiBufferFree, not LocalFree.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetUserGetLocalGroups(string? server, string user, int level, int flags, out nint buffer,
        int maxLength, out int read, out int total);

    [DllImport("netapi32.dll")]
    public static extern int NetApiBufferFree(nint buffer);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafePipeHandle CreateNamedPipeW(string name, uint openMode, uint pipeMode, uint maxInstances,
        uint outBufferSize, uint inBufferSize, uint defaultTimeout, ref SECURITY_ATTRIBUTES securityAttributes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll")]
    public static extern nint LocalFree(nint memory);

    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// The returned token must be closed with CloseHandle by the caller.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint SendMessageTimeoutW(nint hWnd, uint msg, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    /// <summary>
    /// The Reg* imports return their error code directly instead of setting the last error, so
    /// Check takes that return value.
    /// </summary>
    public static void Check(int code, string what)
    {
        if (code != NO_ERROR)
        {
            throw new Win32Exception(code, what);
        }
    }

    /// <summary>
    /// Each name is enabled on its own. The first one that cannot be enabled throws, and privileges
    /// enabled before it stay enabled.
    /// </summary>
    public static void EnablePrivileges(string[] names)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken");
        }

        try
        {
            foreach (var name in names)
            {
                if (!LookupPrivilegeValueW(null, name, out var luid))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "LookupPrivilegeValue " + name);
                }

                // Exactly one privilege per call, matching PrivilegeCount = 1.
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // AdjustTokenPrivileges succeeds even when the token lacks the privilege; only the
                // last error tells.
                var ok = AdjustTokenPrivileges(token, false, ref tp, 0, nint.Zero, nint.Zero);
                // This is read at once, before any other P/Invoke can overwrite the last error.
                var err = Marshal.GetLastWin32Error();
                if (!ok || err == ERROR_NOT_ALL_ASSIGNED)
                {
                    throw new Win32Exception(err, "cannot enable " + name);
                }
            }
        }
        finally
        {
            // The token handle is closed on every path, including when a lookup or adjustment
            // throws.
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Callers must set nLength to the struct size before passing it in.
        /// </summary>
        public int nLength;
        public nint lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// Callers must set cb to the struct size before passing it in.
        /// </summary>
        public int cb;
        public string? reserved;
        public string? desktop;
        public string? title;
        public int x;
        public int y;
        public int xSize;
        public int ySize;
        public int xCountChars;
        public int yCountChars;
        public int fillAttribute;
        public int flags;
        public short showWindow;
        public short reserved2Size;
        public nint reserved2;
        public nint stdInput;
        public nint stdOutput;
        public nint stdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public nint process;
        public nint thread;
        public int processId;
        public int threadId;
    }

    /// <summary>
    /// Pack = 4 puts Luid at offset 4, as in the native layout, where the LUID is two 32-bit
    /// halves. Default packing would place it at 8 and the call would read the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }
}
