/*
 * Wraps the Win32 calls the service needs: reading, stopping and deleting services through the
 * service control manager, creating and opening the local named pipe that carries requests, tying
 * child processes to a job object, and finding the SID of the interactive desktop user. Each
 * wrapper turns a failed call into a Win32Exception built from the last error, or into a Fault
 * with a code where the failure is reported to callers. Manager, service, process and token
 * handles are released in finally blocks, so a throw does not leave them open. CreatePipe and
 * OpenPipe are the two ends of one pipe: the access mask OpenPipe requests equals the one
 * CreatePipe grants the user SID.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace FendaLor
{
    public static class Native
    {
        /// <summary>
        /// Laid out sequentially to match the native security attributes record. Length must be set
        /// to its marshalled size, and leaving Inherit at zero makes the pipe handle
        /// non-inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        /// <summary>
        /// Nine uint fields in the order QueryServiceStatusEx fills at level 0. Callers pass
        /// Marshal.SizeOf of this struct as the buffer size, so fields must not be added, removed
        /// or reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public uint Type;
            public uint State;
            public uint Controls;
            public uint Win32Exit;
            public uint SpecificExit;
            public uint Checkpoint;
            public uint WaitHint;
            public uint ProcessId;
            public uint Flags;
        }

        /// <summary>
        /// The returned descriptor is allocated natively and must be released with LocalFree, which
        /// CreatePipe does in a finally block.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            string sddl, uint revision, out IntPtr descriptor, out uint size);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr pointer);

        /// <summary>
        /// Returns a SafePipeHandle, so disposing the wrapper closes the handle. On failure the
        /// handle is invalid and the caller reads the last error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafePipeHandle CreateNamedPipe(
            string name, uint open, uint mode, uint instances, uint output, uint input,
            uint timeout, ref SecurityAttributes attributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint id);

        /// <summary>
        /// Returns a SafePipeHandle because OpenPipe uses it only to open the client end of a named
        /// pipe.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafePipeHandle CreateFile(
            string path, uint access, uint share, IntPtr security, uint creation,
            uint flags, IntPtr template);

        /// <summary>
        /// Service handles from these calls are raw IntPtr values and must be closed with
        /// CloseServiceHandle. QueryService and StopDeleteTunnel nest two try/finally blocks, so
        /// the service handle closes before the manager handle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenSCManager(string machine, string database, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenService(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool QueryServiceStatusEx(
            IntPtr service, int level, out ServiceStatus status, int size, out int needed);

        [DllImport("advapi32.dll")]
        public static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ControlService(IntPtr service, uint control, out ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DeleteService(IntPtr service);

        /// <summary>
        /// Returns zero when no shell window exists. Capture reports that case as a Fault rather
        /// than as a Win32 error.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Opens the local manager and the named service with narrow access masks, reads one status
        /// snapshot and returns it by value. A failed step throws a Win32Exception with that step's
        /// last error, so a missing service surfaces as an exception, not as a default status.
        /// </summary>
        public static ServiceStatus QueryService(string name)
        {
            IntPtr manager = OpenSCManager(null, null, 0x0001);
            if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                IntPtr service = OpenService(manager, name, 0x0004);
                if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    ServiceStatus status;
                    int needed;
                    if (!QueryServiceStatusEx(service, 0, out status,
                        Marshal.SizeOf(typeof(ServiceStatus)), out needed))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    return status;
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(manager); }
        }

        /// <summary>
        /// Builds a security descriptor from SDDL for the given SID and creates a single-instance,
        /// duplex, overlapped pipe under \\.\pipe\. Both buffers are Protocol.MaxBytes and the
        /// default timeout is 5000 ms. The caller receives the server handle and owns it from then
        /// on.
        /// </summary>
        public static SafePipeHandle CreatePipe(string name, string userSid)
        {
            const uint overlapped = 0x40000000;
            // With firstInstance and an instance limit of 1, only one server end of this name can
            // exist, so a second CreatePipe for the same name throws a Win32Exception.
            const uint firstInstance = 0x00080000;
            const uint duplex = 0x00000003;
            IntPtr descriptor;
            uint size;
            // The protected DACL denies the network-logon group all access and grants SYSTEM all
            // access. It grants userSid the mask 0x12019b, the same value OpenPipe requests.
            // userSid is concatenated unescaped into the string.
            string sddl = "D:P(D;;GA;;;NU)(A;;GA;;;SY)(A;;0x12019b;;;" + userSid + ")";
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                sddl, 1, out descriptor, out size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The descriptor is needed only during CreateNamedPipe, so it is freed in finally
            // whether creation succeeds or throws.
            try
            {
                var attributes = new SecurityAttributes
                {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    Descriptor = descriptor,
                };
                var handle = CreateNamedPipe(
                    "\\\\.\\pipe\\" + name, overlapped | firstInstance | duplex,
                    0x00000008 /* reject remote clients */, 1, Protocol.MaxBytes,
                    Protocol.MaxBytes, 5000, ref attributes);
                if (handle.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return handle;
            }
            finally { LocalFree(descriptor); }
        }

        /// <summary>
        /// Retries only on errors 2 and 231; any other error throws at once. Once timeoutMs has
        /// elapsed, 231 becomes SERVICE_BUSY and 2 becomes SERVICE_UNAVAILABLE. Each failed attempt
        /// sleeps 50 ms, so the default 5000 ms allows roughly 100 attempts.
        /// </summary>
        public static SafePipeHandle OpenPipe(string name, int timeoutMs = 5000)
        {
            // Equals the mask that CreatePipe's SDDL grants the user SID, so this open stays
            // within what the pipe's descriptor allows.
            const uint access = 0x0012019B;
            const uint existing = 3, flags = 0x00100000 | 0x00020000 | 0x40000000;
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                var handle = CreateFile(
                    "\\\\.\\pipe\\" + name, access, 0,
                    IntPtr.Zero, existing, flags, IntPtr.Zero);
                if (!handle.IsInvalid) return handle;
                int error = Marshal.GetLastWin32Error();
                // The invalid wrapper is disposed before the next attempt, after its error has
                // been read, so failed attempts don't pile up unreleased handles.
                handle.Dispose();
                if (error != 2 && error != 231) throw new Win32Exception(error);
                if (stopwatch.ElapsedMilliseconds >= timeoutMs)
                    throw new Fault(error == 231 ? "SERVICE_BUSY" : "SERVICE_UNAVAILABLE",
                        "Windows is not ready to complete the VPN operation. Please retry shortly.");
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Stops and removes the tunnel service with the fixed name shown. Error 1060 from
        /// OpenService returns without doing anything, 1062 from the stop control is tolerated, and
        /// 1072 from DeleteService is tolerated. Between stop and delete the status is polled every
        /// 200 ms until State is 1. If 15 seconds pass first, it throws TimeoutException and does
        /// not delete.
        /// </summary>
        public static void StopDeleteTunnel()
        {
            IntPtr manager = OpenSCManager(null, null, 0x0001);
            if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                const uint desired = 0x0004 | 0x0020 | 0x00010000;
                IntPtr service = OpenService(manager, "WireGuardTunnel$fendalor", desired);
                if (service == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 1060) return;
                    throw new Win32Exception(error);
                }
                try
                {
                    ServiceStatus status;
                    // Control code 1 is sent once. Its status output is overwritten by the polling
                    // loop below, so only the later query results decide what happens.
                    if (!ControlService(service, 1, out status))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error != 1062) throw new Win32Exception(error);
                    }
                    // The deadline is checked only after a successful query, so at least one
                    // status is read even if the stop control itself was slow.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                    while (true)
                    {
                        int needed;
                        if (!QueryServiceStatusEx(service, 0, out status,
                            Marshal.SizeOf(typeof(ServiceStatus)), out needed))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        if (status.State == 1) break;
                        if (DateTime.UtcNow >= deadline) throw new TimeoutException("Tunnel stop deadline.");
                        System.Threading.Thread.Sleep(200);
                    }
                    // Reached only after State became 1; a timeout throws before this point and
                    // skips deletion.
                    if (!DeleteService(service))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error != 1072) throw new Win32Exception(error);
                    }
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(manager); }
        }
    }

    /// <summary>
    /// Creates an unnamed job object whose extended limits set only flag 0x00002000 in the basic
    /// part. Attach assigns processes to the job, and Dispose closes the job handle. If setting the
    /// limits fails, the handle is disposed before the throw, so the constructor never hands out a
    /// half-built object.
    /// </summary>
    public sealed class ProcessJob : IDisposable
    {
        /// <summary>
        /// BasicLimits, IoCounters and ExtendedLimits mirror the native extended-limit record field
        /// for field, with nuint where the native field is pointer-sized. SetInformationJobObject
        /// receives Marshal.SizeOf(ExtendedLimits) as the length, so the layout must match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits
        {
            public long ProcessTime, JobTime;
            public uint Flags;
            public nuint MinimumWorkingSet, MaximumWorkingSet;
            public uint ActiveProcesses;
            public nuint Affinity;
            public uint Priority, Scheduling;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public BasicLimits Basic;
            public IoCounters Io;
            public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
        }
        private readonly SafeFileHandle handle;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(SafeFileHandle job, int level, ref ExtendedLimits info, uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);
        public ProcessJob()
        {
            handle = CreateJobObject(IntPtr.Zero, null);
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Every field other than Basic.Flags stays zero. The struct is passed at info level 9
            // with its marshalled size.
            var info = new ExtendedLimits { Basic = new BasicLimits { Flags = 0x00002000 } };
            if (!SetInformationJobObject(handle, 9, ref info,
                (uint)Marshal.SizeOf(typeof(ExtendedLimits))))
            {
                // The error is read before Dispose, so closing the handle cannot overwrite the
                // last error.
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }
        }
        /// <summary>
        /// If assignment fails, the process is killed, any failure of the kill is ignored, and the
        /// assignment error is thrown. The caller therefore never keeps a running child that sits
        /// outside the job.
        /// </summary>
        public void Attach(Process process)
        {
            if (!AssignProcessToJobObject(handle, process.Handle))
            {
                int error = Marshal.GetLastWin32Error();
                try { process.Kill(); } catch { }
                throw new Win32Exception(error);
            }
        }
        public void Dispose() { handle.Dispose(); }
    }

    public static class DesktopIdentity
    {
        /// <summary>
        /// Returns the user SID of the process that owns the desktop's shell window, so an
        /// elevated caller running under another account still learns the interactive user.
        /// Both handles are closed on every path.
        /// </summary>
        public static string Capture()
        {
            IntPtr shell = Native.GetShellWindow();
            if (shell == IntPtr.Zero)
                throw new Fault("DESKTOP_SHELL_MISSING", "No interactive desktop shell is running.");
            uint processId;
            // The return value is a thread id and is zero on failure; the process id comes back
            // through the out parameter.
            if (Native.GetWindowThreadProcessId(shell, out processId) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // 0x1000 is limited query information for the process, 0x0008 is query for its token.
            IntPtr process = Native.OpenProcess(0x1000, false, processId);
            if (process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                IntPtr token;
                if (!Native.OpenProcessToken(process, 0x0008, out token))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    // The SID string is taken while the identity is alive. The identity is
                    // disposed before the outer finally closes the raw token.
                    using (var identity = new WindowsIdentity(token))
                    {
                        string sid = identity.User.Value;
                        // A SID that Security.IsUserSid rejects becomes DESKTOP_USER_INVALID
                        // instead of being returned.
                        if (!Security.IsUserSid(sid))
                            throw new Fault("DESKTOP_USER_INVALID", "The desktop does not belong to an enrollable user.");
                        return sid;
                    }
                }
                finally { Native.CloseHandle(token); }
            }
            finally { Native.CloseHandle(process); }
        }
    }
}
