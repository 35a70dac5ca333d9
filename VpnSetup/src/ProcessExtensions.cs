/*
 * Finds the process that started a given one by asking ntdll's NtQueryInformationProcess for its
 * basic information and looking up the parent id recorded there.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VpnSetup
{
    internal static class ProcessExtensions
    {
        /// <summary>
        /// All six fields are pointer-sized, so the size passed below fits both 32- and 64-bit
        /// processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The process that started this one, or null when it can't be found or has ended.
        /// </summary>
        public static Process Parent(this Process process)
        {
            var info = new ProcessBasicInformation();
            int returnLength;
            // Class 0 asks for basic information; any nonzero status is a failure and gives null.
            if (NtQueryInformationProcess(process.Handle, 0, ref info, Marshal.SizeOf(info), out returnLength) != 0)
            {
                return null;
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, such as
                // after the parent has exited.
                return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
