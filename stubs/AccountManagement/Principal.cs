// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not ship.
// Only what IrisUserAgent calls; the machine context holds the local accounts of /etc/passwd.
using System;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2,
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            // Any context type other than Machine throws here, even where the real
            // PrincipalContext would contact a domain or directory server.
            if (contextType != ContextType.Machine)
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
            ContextType = contextType;
        }

        public ContextType ContextType { get; private set; }

        public void Dispose() { }

        internal bool HasAccount(string name)
        {
            return File.ReadAllLines("/etc/passwd").Any(p => p.Split(':')[0].Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class Principal : IDisposable
    {
        public string SamAccountName { get; private set; }

        protected Principal(string samAccountName)
        {
            SamAccountName = samAccountName;
        }

        public static Principal FindByIdentity(PrincipalContext context, string identityValue)
        {
            string name = identityValue.Contains("\\") ? identityValue.Substring(identityValue.IndexOf('\\') + 1) : identityValue;
            return context.HasAccount(name) ? new UserPrincipal(name) : null;
        }

        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        internal UserPrincipal(string samAccountName) : base(samAccountName) { }

        /// <summary>
        /// Always null in this stub, whereas the real UserPrincipal.LastLogon gives the account's
        /// last logon time when the store records one.
        /// </summary>
        public DateTime? LastLogon => null;

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Principal.FindByIdentity(context, identityValue) as UserPrincipal;
        }
    }
}
