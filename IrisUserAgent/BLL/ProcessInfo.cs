using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace IrisUserAgent.BLL
{
    /// <summary>
    /// Administrator membership is checked in two ways: IsUserInAdminGroup also counts an
    /// administrator whose process is not elevated, while IsRunAsAdmin does not.
    /// </summary>
    public static class ProcessInfo
    {
        /// <summary>
        /// Whether the current Windows user is a member of the local administrators group.
        /// </summary>
        public static bool IsUserInAdminGroup()
        {
            // without elevation (user account control) the group is in the process token for deny only
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                || identity.Claims.Any(p => p.Type == ClaimTypes.DenyOnlySid && p.Value == "S-1-5-32-544");
        }

        /// <summary>
        /// Whether the current process runs with administrator rights.
        /// </summary>
        public static bool IsRunAsAdmin()
        {
            // Under user account control a non-elevated administrator gets false here, because the
            // group is deny-only in the token.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
