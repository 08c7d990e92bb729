/*
 * Reads, lists, writes and deletes the current user's generic credentials through the Credentials
 * interop calls, turning each CREDENTIAL into a CItemImpl with target, user name and blob. Reads
 * report failure as null plus an error text. Writes and deletes report failure as a non-empty
 * error string, and an empty string means success. Error texts come from the thread's last
 * P/Invoke error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Com.JalreNix.Util.Logging;
using Stubs.Win32;

namespace Com.JalreNix.Util.DotNet.CredStore
{
  /// <summary>
  /// Generic credentials of the current user in the Windows Credential Manager. Items carry the
  /// stored blob as it is (CItemImpl.Blob); converting it to a password is up to the caller.
  /// </summary>
  public class CredMan : ICredStore
  {
    public CItem Prepare(CItem item)
    {
      // Wraps any item as a CItemImpl, the form that SetItem's ExtractImpl can take.
      return new CItemImpl(item);
    }

    public CItem GetItem(string id, CItem access = null, string usage = "")
    {
      string error;
      return GetItem(id, out error, access, usage);
    }

    public CItem GetItem(string id, out string error, CItem access = null, string usage = "")
    {
      error = "";
      CREDENTIAL cred;
      // Only GENERIC credentials are read; on failure the result is null and error carries the
      // Win32 message.
      if (!Credentials.CredRead(id, CRED_TYPE.GENERIC, 0, out cred))
      {
        error = _Error("CredRead", id);
        return null;
      }
      return _ToItem(cred);
    }

    /// <summary>
    /// filter: a target prefix ending with '*'; empty lists all. No match gives an empty list.
    /// </summary>
    public IEnumerable<CItem> GetItems(CItem access = null, string filter = "")
    {
      CREDENTIAL[] creds;
      // A null or empty filter is passed as null, which enumerates every credential of the user.
      if (!Credentials.CredEnumerate(string.IsNullOrEmpty(filter) ? null : filter, 0, out creds))
      {
        int err = Marshal.GetLastPInvokeError();
        // ERROR_NOT_FOUND only means that nothing matched, so it is not logged.
        if (err != Credentials.ERROR_NOT_FOUND)
          Log.Util.ErrorFormat("CredEnumerate '{0}' failed: {1}", filter, new Win32Exception(err).Message);
        return new List<CItem>();
      }
      return creds.Where(c => c.Type == CRED_TYPE.GENERIC).Select(c => (CItem)_ToItem(c)).ToList();
    }

    public string SetItem(CItem item, CItem access = null, string usage = "")
    {
      string error;
      CItemImpl impl = CItemImpl.ExtractImpl(item, out error);
      if (impl == null) return error;
      // LOCAL_MACHINE persistence keeps the credential beyond the current logon session on this
      // machine, and the usage text is stored as its comment.
      var cred = new CREDENTIAL
      {
        Type = CRED_TYPE.GENERIC,
        TargetName = impl.TargetName,
        UserName = impl.UserName,
        CredentialBlob = impl.Blob,
        Comment = usage,
        Persist = CRED_PERSIST.LOCAL_MACHINE
      };
      return Credentials.CredWrite(cred, 0) ? "" : _Error("CredWrite", impl.TargetName);
    }

    public string DeleteItem(string id, CItem access = null, string usage = "")
    {
      return Credentials.CredDelete(id, CRED_TYPE.GENERIC, 0) ? "" : _Error("CredDelete", id);
    }

    private static CItemImpl _ToItem(CREDENTIAL cred)
    {
      var item = new CItemImpl(cred.TargetName, cred.UserName);
      item.Blob = cred.CredentialBlob;
      return item;
    }

    private static string _Error(string call, string target)
    {
      // Must run right after the failed call, before any other P/Invoke can replace the last
      // error.
      return String.Format("{0} '{1}' failed: {2}", call, target, new Win32Exception(Marshal.GetLastPInvokeError()).Message);
    }
  }
}
