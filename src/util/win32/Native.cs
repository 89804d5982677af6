using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace dramevel.nw.nwbc.util.win32
{
    /// <summary>
    /// Win32 and COM calls used by the browser host and its helper process.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// Flags of SetWindowPos.
        /// </summary>
        [Flags]
        public enum SWP : uint
        {
            NOZORDER = 0x0004,
            NOACTIVATE = 0x0010,
            ASYNCWINDOWPOS = 0x4000
        }

        /// <summary>
        /// SetErrorMode flags: no critical-error message box and no error report dialog.
        /// </summary>
        private const uint SEM_FAILCRITICALERRORS = 0x0001;
        private const uint SEM_NOGPFAULTERRORBOX = 0x0002;

        /// <summary>
        /// Keeps a registered object alive as long as it stays in the Running Object Table.
        /// </summary>
        private const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 0x1;

        [DllImport("user32.dll")]
        public static extern IntPtr GetFocus();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP flags);

        [DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint mode);

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable runningObjectTable);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateFileMoniker(string pathName, out IMoniker moniker);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx bindCtx);

        /// <summary>
        /// Keeps this process from showing an error report or critical-error dialog when it fails
        /// or is ended.
        /// </summary>
        public static void DisableWindowsErrorReporting()
        {
            SetErrorMode(SetErrorMode(0) | SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX);
        }

        /// <summary>
        /// Registers the object in the Running Object Table under a file moniker on a unique name
        /// and returns the moniker's display name. Binding a file moniker looks in the ROT first,
        /// so Marshal.BindToMoniker with that name in another process reaches this object.
        /// </summary>
        public static string GetMonikerNameForRemotableObject(object remotableObject)
        {
            Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out IRunningObjectTable runningObjectTable));
            Marshal.ThrowExceptionForHR(CreateFileMoniker(remotableObject.GetType().Name + "_" + Guid.NewGuid().ToString("N"), out IMoniker moniker));
            runningObjectTable.Register(ROTFLAGS_REGISTRATIONKEEPSALIVE, remotableObject, moniker);

            Marshal.ThrowExceptionForHR(CreateBindCtx(0, out IBindCtx bindCtx));
            moniker.GetDisplayName(bindCtx, null, out string displayName);
            return displayName;
        }
    }
}
