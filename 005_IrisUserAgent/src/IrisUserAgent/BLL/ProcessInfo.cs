using System.Security.Principal;

namespace IrisUserAgent.BLL
{
    public static class ProcessInfo
    {
        /// <summary>
        /// Whether the current Windows user is a member of the local administrators group.
        /// </summary>
        public static bool IsUserInAdminGroup()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Whether the current process runs with administrator rights.
        /// </summary>
        public static bool IsRunAsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
