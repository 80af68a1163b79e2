/*
 * Reports how active the current Windows session is. GetLastInputSeconds subtracts the tick of the
 * last input, read from user32, from the current tick count to get idle seconds. IsUsed treats 60
 * idle seconds or fewer as in use. GetLastLogonTime looks up the current thread principal's user
 * in the domain and returns that user's last logon.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace IrisUserAgent.BLL
{
    public static class WindowsSessionInfo
    {
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public static uint GetLastInputSeconds()
        {
            uint idle_ms = 0;
            LASTINPUTINFO last = new LASTINPUTINFO();
            // GetLastInputInfo needs cbSize set to the struct size before the call.
            last.cbSize = (uint)Marshal.SizeOf(last);
            last.dwTime = 0;
            uint now = (uint)Environment.TickCount;
            if (GetLastInputInfo(ref last))
            {
                uint last_tick = last.dwTime;
                // Unsigned subtraction wraps, so the result stays right across a tick rollover:
                // now=5 and last_tick=4294967291 give 10 ms.
                idle_ms = now - last_tick;
            }
            // idle_ms is unsigned, so this matches only zero; integer division turns 59999 ms into
            // 59 s.
            if (idle_ms <= 0) { return 0; }
            else { return idle_ms / 1000; }
        }

        public static Boolean IsUsed()
        {
            // Starts as true so that a failure reports the session as used.
            Boolean res = true;
            try
            {
                res = GetLastInputSeconds() <= 60;
            }
            catch
            {
            }
            return res;
        }

        public static DateTime? GetLastLogonTime()
        {
            DateTime? res = null;

            try
            {
                // Get a reference to the current logged in user (the context)
                using PrincipalContext pc = new PrincipalContext(ContextType.Domain);
                // Get the underlying .NET model "WindowsPricipal" of WindowsIdentity
                WindowsPrincipal windowsPrincipal = Thread.CurrentPrincipal as WindowsPrincipal;
                // Get the user object that the middleware authorized
                using UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.Name, windowsPrincipal.Identity.Name);
                // Stays null when lookup throws, for example when there is no domain or the thread
                // principal is not a WindowsPrincipal.
                res = user.LastLogon;
            }
            catch { }

            return res;
        }

        private struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }
    }
}
