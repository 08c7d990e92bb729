/*
 * Owns one Runspace created through RunspaceFactory from a host, optionally with connection info
 * or an initial session state, and closes it on request or on disposal. The constructors only
 * create the runspace; opening it is left to the caller. The static Close and CloseAsync helpers
 * work on any runspace and skip those already Closed or Disconnected. They log a warning before
 * closing and log rather than rethrow a failure, so a failed close does not propagate to the
 * caller.
 */
using System;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.PSOp.MelnoDor
{
    public class PSRunspace : IDisposable
    {
        #region Constructors

        public PSRunspace(PSHost host)
        {
            Runspace = RunspaceFactory.CreateRunspace(host);
        }

        public PSRunspace(PSHost host, RunspaceConnectionInfo conInfo)
        {
            Runspace = RunspaceFactory.CreateRunspace(host, conInfo);
        }

        public PSRunspace(PSHost host, InitialSessionState iss)
        {
            Runspace = RunspaceFactory.CreateRunspace(host, iss);
        }

        #endregion Constructors

        #region Properties

        public Runspace Runspace { get; private set; }

        #endregion Properties

        #region Methods

        public void Close()
        {
            if (Runspace != null)
            {
                Close(Runspace);
            }
        }

        public void CloseAsync()
        {
            if (Runspace != null)
            {
                CloseAsync(Runspace);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Closes synchronously in every case, then drops the reference when disposing. After that,
        /// Close and CloseAsync do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Close();
           if (disposing)
            {
                Runspace = null;
            }
        }

        public static void Close(Runspace runspace)
        {
            if (runspace == null)
            {
                return;
            }

            try
            {
                // Disconnected runspaces are left alone as well as closed ones. Any other state,
                // including one never opened, gets Close.
                if (runspace.RunspaceStateInfo.State != RunspaceState.Closed
                    && runspace.RunspaceStateInfo.State != RunspaceState.Disconnected)
                {
                    Log.JobO.WarnFormat("Closing runspace ({0})", runspace.RunspaceStateInfo.State);
                    runspace.Close();
                }
            }
            catch (Exception ex)
            {
                Log.JobO.ErrorFormat(ex, "Runspace Close failed");
            }
        }

        public static void CloseAsync(Runspace runspace)
        {
            if (runspace == null)
            {
                return;
            }

            try
            {
                if (runspace.RunspaceStateInfo.State != RunspaceState.Closed
                    && runspace.RunspaceStateInfo.State != RunspaceState.Disconnected)
                {
                    Log.JobO.WarnFormat("Closing runspace async ({0})", runspace.RunspaceStateInfo.State);
                    // Returns without waiting for the close to finish.
                    runspace.CloseAsync();
                }
            }
            catch (Exception ex)
            {
                Log.JobO.ErrorFormat(ex, "Runspace CloseAsync failed");
            }
        }

        #endregion Methods
    }
}
