/*
 * Detects whether the process runs with a package identity, and launches another executable whose
 * process tree breaks away from that package. IsPackaged asks the system once and caches the
 * answer. StartOutside builds a one-entry attribute list holding the desktop-app breakaway policy,
 * passes it with a custom Unicode environment block to CreateProcess, and frees its unmanaged
 * buffers in the finally block whether or not the launch worked.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DeskTwin.Core
{
    public static class Packaged
    {
        /// <summary>
        /// Null until IsPackaged is first read, then fixed for the life of the process.
        /// </summary>
        static bool? _is;
        public static bool IsPackaged
        {
            get
            {
                if (_is != null) return _is.Value;
                // With a zero-length buffer, an unpackaged process gets 15700 (no package) and a
                // packaged one gets another code, such as insufficient buffer; if the function
                // cannot be called at all, the process counts as unpackaged.
                try { int n = 0; _is = GetCurrentPackageFullName(ref n, null) != 15700; } catch { _is = false; }
                return _is.Value;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern int GetCurrentPackageFullName(ref int len, StringBuilder name);

        const int EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        const int CREATE_UNICODE_ENVIRONMENT   = 0x00000400;
        const int BREAKAWAY_ENABLE_PROCESS_TREE = 1;

        [DllImport("kernel32.dll", SetLastError = true)] static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attr, IntPtr value, IntPtr size, IntPtr prev, IntPtr retSize);
        [DllImport("kernel32.dll")] static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcess(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, int flags, IntPtr env, string dir, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        [StructLayout(LayoutKind.Sequential)] struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO { public int cb; public string lpReserved, lpDesktop, lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError; }
        [StructLayout(LayoutKind.Sequential)] struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }

        static readonly IntPtr PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY = (IntPtr)0x00020012;

        public static void StartOutside(string exe, string args, string workDir, StringDictionary env)
        {
            IntPtr attrSize = IntPtr.Zero;
            // Size query: with a null list the call fails by design and only writes the bytes
            // needed for one attribute into attrSize.
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref attrSize);
            IntPtr attrList = Marshal.AllocHGlobal(attrSize);
            IntPtr val = Marshal.AllocHGlobal(4);
            IntPtr eb = IntPtr.Zero;
            try
            {
                if (!InitializeProcThreadAttributeList(attrList, 1, 0, ref attrSize)) throw new Win32Exception();
                // UpdateProcThreadAttribute takes a pointer to the value, so this 4-byte buffer
                // must stay allocated until CreateProcess has run.
                Marshal.WriteInt32(val, BREAKAWAY_ENABLE_PROCESS_TREE);
                if (!UpdateProcThreadAttribute(attrList, 0, PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY, val, (IntPtr)4, IntPtr.Zero, IntPtr.Zero)) throw new Win32Exception();

                var block = new StringBuilder();
                // Each entry is key=value plus a null, and the extra null ends the block, so an
                // empty dictionary yields just the terminator; env must not be null.
                foreach (string k in env.Keys) block.Append(k).Append('=').Append(env[k]).Append('\0');
                block.Append('\0');
                eb = Marshal.StringToHGlobalUni(block.ToString());

                var si = new STARTUPINFOEX();
                si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
                si.lpAttributeList = attrList;

                // Quoting keeps a path with spaces as one argument: exe C:\A B\t.exe with args --x
                // gives "C:\A B\t.exe" --x. CreateProcess may write into this buffer, hence a
                // StringBuilder.
                var cmd = new StringBuilder("\"" + exe + "\" " + args);
                PROCESS_INFORMATION pi;
                if (!CreateProcess(exe, cmd, IntPtr.Zero, IntPtr.Zero, false, EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT, eb, workDir, ref si, out pi))
                    throw new Win32Exception();
                // The child is not waited on and its id is discarded.
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
            }
            finally
            {
                DeleteProcThreadAttributeList(attrList);
                Marshal.FreeHGlobal(attrList); Marshal.FreeHGlobal(val);
                if (eb != IntPtr.Zero) Marshal.FreeHGlobal(eb);
            }
        }
    }
}
