using System;

namespace Dalmevel.Utilities
{
    /// <summary>
    /// Names of user accounts.
    /// </summary>
    public static class UserAccounts
    {
        /// <summary>
        /// The DOMAIN\user name of the user this process runs as.
        /// </summary>
        public static string GetCurrentProcessUserName()
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }

        /// <summary>
        /// The user name without its DOMAIN\ prefix and surrounding white space; the case stays.
        /// </summary>
        public static string GetCleanUserName(string userName)
        {
            return userName.Substring(userName.LastIndexOf('\\') + 1).Trim();
        }
    }
}
