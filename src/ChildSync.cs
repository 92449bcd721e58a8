/*
 * Wakes whatever waits on the named event tied to a process id, opening the event just long enough
 * to signal it.
 */
using System;
using System.Runtime.InteropServices;

namespace CallHook
{
    internal static class ChildSync
    {
        private const uint EVENT_MODIFY_STATE = 0x0002;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr OpenEventA(uint desiredAccess, bool inheritHandle, string name);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetEvent(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
        public static void Release(int pid)
        {
            var h = OpenEventA(EVENT_MODIFY_STATE, false, $"Local\\callhook_child_{pid}");
            // A missing or unopenable event is silently ignored.
            if (h == IntPtr.Zero) return;
            // SetEvent's result is ignored; finally still closes the handle.
            try { SetEvent(h); } finally { CloseHandle(h); }
        }
    }
}
