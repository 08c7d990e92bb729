using System;
using System.DirectoryServices.AccountManagement;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.DirectoryServices
{
    /// <summary>
    /// Credential checks against the domain or the local machine through AccountManagement.
    /// </summary>
    public static class Services
    {
        /// <summary>
        /// Simple authentication 
        /// </summary>
        /// <param name="id">username</param>
        /// <param name="secret">password</param>
        /// <param name="useMachine">if true authenticate for local machine user (optional)</param>
        /// <returns></returns>
        public static bool ValidateUser(string id, string secret, bool useMachine)
        {
            bool result = false;

            // The Machine context checks local accounts on this computer; the Domain context uses
            // the domain this machine belongs to.
            ContextType ct = useMachine ? ContextType.Machine : ContextType.Domain;

            try
            {
                using (PrincipalContext pc = new PrincipalContext(ct))
                {
                    // A wrong password and a context that cannot be reached both end with false;
                    // the second case is only visible in the warning log.
                    result = pc.ValidateCredentials(id, secret);
                }
            }
            catch (Exception ex)
            {
                Log.Util.WarnFormat(ex, "Failed on {0} authentication for '{1}'",
                    new object[] { useMachine ? "Machine" : "Domain", id });
            }

            return result;
        }

        /// <summary>
        /// Authentication against domain with error string as result.
        /// </summary>
        /// <param name="id">username</param>
        /// <param name="secret">password</param>
        /// <param name="domain">Domain to authenticate agains, if null the context is reset. (optional)</param>
        /// <param name="domusr">Considered as domain usr, if user and password are given (optional)</param>
        /// <param name="dompwd">Considered as domain password, if user and password are given (optional)</param>
        /// <returns>empty string on success, otherwise error message</returns>
        public static string ValidateDomainUser(string id, string secret, string domain = null, 
            string domusr = null, string dompwd = null)
        {
            string result;

            try
            {
                // Without a domain user, the password is also dropped so the context binds with
                // the current process credentials, never with a password alone.
                if (string.IsNullOrEmpty(domusr))
                {
                    dompwd = null;
                    domusr = null;
                }

                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, domain, domusr, dompwd))
                {
                    // Negotiate lets the server choose Kerberos or NTLM for the check.
                    var success = pc.ValidateCredentials(id, secret, ContextOptions.Negotiate);
                    if (success)
                    {
                        // An empty string means success, so callers must test for emptiness rather
                        // than for null.
                        result = "";
                    }
                    else
                    {
                        result = string.Format("unknown username '{0}' or bad password", id);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("domain '{0}' authentication for '{1}'", domain, id);

                Log.Util.Warn(ex, msg);
                // Connection or bind errors come back as a text built from the exception chain, so
                // a non-empty result does not always mean bad credentials.
                result = ILog.GetInnerExceptionsString(ex, msg, "", true, false);
            }

            return result;
        }
    }
}
