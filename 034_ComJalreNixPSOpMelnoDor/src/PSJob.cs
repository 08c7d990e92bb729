/*
 * Gathers what a PowerShell job needs from an entity context: the single request, its script
 * parameters, its lower-cased option list and the chain of targets the job must pass through. The
 * constructor reads the request first, then splits its options and walks the final target's
 * via-chain to find the initial hop, any intermediate hops and an impersonation target.
 * Credentials are resolved on demand through a nested store manager, which is built on the first
 * lookup from the request token and an optional password-server connection. The final run-as
 * credential, the credential table and the per-target session options are cached until
 * CleanupInputCache, which Dispose calls, drops them and disposes the store manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Newtonsoft.Json;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.RestClient.CredStore;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Shared.CredStore;

namespace Com.JalreNix.PSOp.MelnoDor
{
  /// <summary>
  /// Instances hold a store manager once any credential has been looked up, so they should be
  /// disposed when the job ends.
  /// </summary>
  internal class PSJob : IDisposable
  {
    /// <summary>
    /// Holds the trimmed, lower-cased entries of the request's optOptions, which is what lets
    /// HasOption compare case-insensitively.
    /// </summary>
    private List<string> _options = null;
    /// <summary>
    /// Holds the final-hop credential, set only after a successful lookup, so a failed lookup is
    /// tried again on the next call.
    /// </summary>
    private PSCredential _mycred = null;
    /// <summary>
    /// Built once by GetSRXCredsAsPSCredentials; CleanupInputCache empties it but keeps the
    /// instance, so later calls return the empty table rather than rebuilding it.
    /// </summary>
    private Hashtable _cachedCreds = null;
    /// <summary>
    /// Parsed session options keyed by target ID, filled lazily by GetPSSessionOptionINI.
    /// </summary>
    private Dictionary<long, IINI> _mypsoptions = new Dictionary<long, IINI>();

    /// <summary>
    /// The request must be read before options and hops, because both come from it; with no request
    /// the option list stays empty and MyViaHops stays null, so the hop properties must not be
    /// used.
    /// </summary>
    public PSJob(EntityContext data, IINI options)
    {
      Ctx = data;
      Options = options;
      Task = _GetRequest(data);
      ScriptParameters = data.GetEntities<SRXParam>(false).ToList();

      _options = new List<string>();
      if (Task != null)
      {
        // The null-conditional plus ToPSArray's blank check gives an empty list for a missing
        // option string; for example " Debug, Verbose" becomes "debug" and "verbose".
        _options.AddRange(ToPSArray(Task.optOptions?.ToLowerInvariant()));
        _InitViaHops();
      }
    }

    public static readonly string debug = "debug";
    public static readonly string verbose = "verbose";
    public static readonly string SRXOutput = "SRXOutput";
    public static readonly string SRXStagedExecution = "SRXStagedExecution";
    public static readonly string SRXSensitive = "SRXSensitive";
    public static readonly string OutStrings = "OutStrings";
    public static readonly string ReportWidthLarge = "ReportWidthLarge";
    public static readonly string ReportSizeLarge = "ReportSizeLarge";

    public EntityContext Ctx { get; private set; }
    public IINI Options { get; private set; }
    public SRXRequest Task { get; private set; }
    public List<SRXParam> ScriptParameters { get; private set; }
    public List<SRXParam> CredParameters
    {
      // Filtered again on each access, so callers get a fresh list every time.
      get { return ScriptParameters.Where(p => p.prmType == ParamType.Cred).ToList();}
    }
    public List<SRXParam> SessionParameters
    {
      get { return ScriptParameters.Where(p => p.prmType == ParamType.SessionDest || p.prmType == ParamType.SessionSource).ToList();}
    }
    /// <summary>
    /// Both sides are lower-cased, so HasOption(SRXOutput) matches a stored "srxoutput".
    /// </summary>
    public bool HasOption(string name)
    {
      return _options.Contains(name.ToLowerInvariant());
    }

    /// <summary>
    /// Exactly one request is expected; other counts only raise a debug assertion, then the first
    /// request or null is returned.
    /// </summary>
    private static SRXRequest _GetRequest(EntityContext reqctx)
    {
      var result = reqctx.GetEntities<SRXRequest>(false);
      Log.JobO.DbgAssertFormat(result.Count() == 1, "Unexpected number {0} of SRXRequest entities!", result.Count());
      return result.FirstOrDefault();
    }

    public SRXParam GetScriptParameter(string name)
    {
      Log.JobO.DbgAssertFormat(!string.IsNullOrEmpty(name), "Unexpected empty parameter name!");
      // Names match ignoring case, and the first of several same-named parameters wins.
      var param = ScriptParameters.Find(p => name.Equals(p.prmName, StringComparison.InvariantCultureIgnoreCase));
      // A missing parameter is replaced by a Text placeholder that has the name but no value, so
      // callers never get null.
      if (param == null)
      {
        Log.JobO.DbgAssertFormat("Unexpected missing script parameter '${0}'", name);
        param = new SRXParam();
        param.prmName = name;
        param.prmType = ParamType.Text;
      }
      return param;
    }
    public string[] Profiles
    {
      get
      {
        // Requires a request; with an empty profile field an empty array is returned without
        // calling the model helper.
        if (string.IsNullOrEmpty(Task.pldSRXProfile))
        {
          return new string[0];
        }
        return ModelHelper.GetStrCollProp(Task, SRXRequest.SchemaProperties.pldSRXProfile, ",").ToArray();
      }
    }
    public string[] ImportsArray
    {
      get
      {
        return ToPSArray(Task.srxSRXImports);
      }
    }
    public string[] SnapInsArray
    {
      get
      {
        return ToPSArray(Task.srxSRXSnapIns);
      }
    }

    static char[] PSARRAYSEP = new char[] { ',' };

    /// <summary>
    /// Blank input gives an empty array, while empty entries survive the split; for example "a,
    /// b,,c" becomes "a", "b", "" and "c".
    /// </summary>
    private static string[] ToPSArray(string option)
    {
      if (string.IsNullOrWhiteSpace(option))
      {
        return new string[] { };
      }
      string[] rc = option.Split(PSARRAYSEP);
      for (int cix = 0; cix < rc.Length; ++cix)
      {
        rc[cix] = rc[cix].Trim();
      }
      return rc;
    }

    private static string Quoted(string value)
    {
      return value;
    }
    #region Remote Target

    /// <summary>
    /// At most one PwdConnect is expected; null means no remote password server is set up.
    /// </summary>
    private PwdConnect _GetServer(EntityContext reqctx)
    {
      var result = reqctx.GetEntities<PwdConnect>(false);
      Log.JobO.DbgAssertFormat(result.Count() <= 1, "Unexpected number {0} of PwdConnect entities!", result.Count());
      return result.FirstOrDefault();
    }

    #endregion

    internal TargetItem MyFinalHop
    {
      get
      {
        // The final hop is the request's effective target, and it is null when there is no
        // request.
        return this.Task?.MyEffectiveTarget;
      }
    }
    /// <summary>
    /// The first target to connect to: the outermost via hop, or the final hop itself when there
    /// are none.
    /// </summary>
    internal TargetItem MyInitialHop { get; private set; }
    /// <summary>
    /// Ordered from the first hop to the last, excluding the final hop.
    /// </summary>
    internal List<Target> MyViaHops { get; private set; }
    internal bool IsMultiHop
    {
      get
      {
        return MyViaHops.Count > 0;
      }
    }
    internal bool IsFinalHopImplicit
    {
      get
      {
        // Only a TargetConnection can use implicit remoting; any other target type, or null,
        // counts as not implicit.
        TargetConnection conn = MyFinalHop as TargetConnection;
        return conn == null ? false : conn.ImplicitRemoting;
      }
    }
    internal bool IsFinalHopService
    {
      get
      {
        return ((MyFinalHop != null) && (MyFinalHop is TargetServices));
      }
    }
    internal TargetItem InitiallyImpersonateTarget { get; private set; }
    internal bool IsInitiallyImpersonate
    {
      get
      {
        return InitiallyImpersonateTarget != null;
      }
    }
    /// <summary>
    /// A null target counts as local, a non-connection target such as a services target does not,
    /// and a connection counts only if it executes locally and is not a loopback.
    /// </summary>
    private static bool _TargetIsLocal(TargetItem target)
    {
      //we treat LocalImpersonation same as Local, we rely on PowerShell providing virtual environment
      //  this is not done for loopback connection!
      TargetConnection conn = target as TargetConnection;
      if (target == null)
      {
        return true;
      }
      if (conn == null)
      {
        return false;
      }
      return conn.IsLocalExecution() && !conn.IsLocalLoopback();
    }
    private static bool _TargetIsImpersonate(TargetItem target)
    {
      TargetConnection conn = target as TargetConnection;
      if (conn == null)
      {
        return false;
      }
      return conn.IsLocalImpersonate();
    }
    internal bool IsDirectLocal
    {
      get
      {
        return (!IsMultiHop && _TargetIsLocal(MyFinalHop));
      }
    }
    internal bool IsFinallyLocal
    {
      get
      {
        // Any chain with via hops is treated as remote; otherwise a direct local target, an
        // implicit-remoting connection or a services target all count as finally local.
        if (IsMultiHop) //only direct remoting
        {
          return false;
        }
        return IsDirectLocal || IsFinalHopImplicit || IsFinalHopService;
      }
    }

    /// <summary>
    /// Walks backward from the final hop until the chain ends or reaches a local run-as or
    /// impersonate target. For example, with final F via B via A, and A via an impersonate target
    /// I, the loop collects B then A and stops at I; the reversed list is A, B, MyInitialHop is A,
    /// and InitiallyImpersonateTarget is I.
    /// </summary>
    private int _InitViaHops()
    {
      List<Target> viahops = new List<Target>();

      Target curtarget = MyFinalHop?.MyViaTarget;
      while (curtarget != null &&
          !curtarget.IsLocalRunAs() && !curtarget.IsLocalImpersonate())
      {
        viahops.Add(curtarget);
        curtarget = (Target)curtarget.MyViaTarget;
      }
      // The walk collects hops from nearest to farthest, so reversing puts them in connection
      // order.
      viahops.Reverse();
      this.MyViaHops = viahops;
      if (viahops.Count > 0)
      {
        this.MyInitialHop = viahops[0];
      }
      else
      {
        this.MyInitialHop = this.MyFinalHop;
      }

      // The loop stopped on a run-as or impersonate target; only the impersonate case is recorded,
      // and a run-as stop leaves InitiallyImpersonateTarget null.
      if (curtarget != null)
      { //first loop = final hop is not local and curtarget != null => otherwise curtarget = MyFinalHop = null
        if (curtarget.IsLocalImpersonate())
        {
          InitiallyImpersonateTarget = curtarget;
        }
      }
      else if (viahops.Count == 0)
      {
        //no impersonate target found yet, check if there is one directly, i.e.: single hop, impersonate
        if (_TargetIsImpersonate(MyInitialHop))
        {
          // With no via hops and no stop target, the final hop itself is checked, which covers a
          // single impersonate hop.
          InitiallyImpersonateTarget = MyInitialHop;
        }
      }

      return viahops.Count;
    }
    /// <summary>
    /// Maps each AuthMethod to the matching PowerShell mechanism; any other value is logged and
    /// falls back to Default.
    /// </summary>
    static public System.Management.Automation.Runspaces.AuthenticationMechanism TranslateAuthMethod(AuthMethod auth)
    {
      System.Management.Automation.Runspaces.AuthenticationMechanism mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Default;
      switch (auth)
      {
        case AuthMethod.Basic:
          mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Basic;
          break;
        case AuthMethod.Digest:
          mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Digest;
          break;
        case AuthMethod.Default:
          mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Default;
          break;
        case AuthMethod.Negotiate:
          mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Negotiate;
          break;
        case AuthMethod.NegotiateWithImplicitCredential:
          mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.NegotiateWithImplicitCredential;
          break;
        case AuthMethod.CredSSP:
          mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Credssp;
          break;
        case AuthMethod.Kerberos:
          mechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Kerberos;
          break;
        default:
          //switch value invalid, should never happen, just in case
          Log.JobO.DbgAssertFormat("Invalid AuthMethod value {0}", auth);
          Log.JobO.ErrorFormat("!!!Error: Invalid AuthMethod value '{0}', using Default.", auth.ToString());
          break;
      }
      return mechanism;
    }

    internal PSCredential PSCredential
    {
      get
      {
        string error;
        // The error text is dropped here, so callers that need it use GetFinalRunAs.
        return GetFinalRunAs(out error);
      }
    }

    /// <summary>
    /// Returns the cached credential when present, otherwise looks up the final hop's credential
    /// and caches it only on success.
    /// </summary>
    internal PSCredential GetFinalRunAs(out string error)
    {
      error = "";
      if (_mycred==null)
      {
        var newcred = GetRunAs(MyFinalHop, out error);
        if (newcred != null)
        {
          _mycred = newcred;
        }
      }
      return _mycred;
    }

    internal PSCredential GetRunAs(TargetItem target, out string error)
    {
      error = "";
      // A target without a credential name gives null with an empty error, which callers treat as
      // no credential, not as a failure.
      if (string.IsNullOrEmpty(target?.SRXRemotingCred))
      {
        return null;
      }

      PSCredential cred = RetrieveCredential(target.SRXRemotingCred, out error);

      if (cred != null)
      {
        string username = cred.UserName;
        if (target is TargetO365 && !string.IsNullOrEmpty(username) && username.Contains("\\"))
        {
          username = StrHelper.GetWinUPN(username);
          Log.JobO.WarnFormat("Azure/O365: rewrite '{0}' as '{1}'...", cred.UserName, username);
          cred = new PSCredential(username, cred.Password.Copy());
        }
      }
      return cred;
    }
    internal IINI GetPSSessionOptionINI(TargetItem tgt)
    {
      IINI resultini = null;
      // A null cached entry is treated as missing and rebuilt.
      if (!_mypsoptions.TryGetValue(tgt.ID, out resultini) || resultini == null)
      {
        resultini = new IINI("", true, '\0'); //do not create new Item
        if (!string.IsNullOrEmpty(tgt.SessionOptionsINI))
        {
          // A section header is put before the stored text so its bare key lines land in the
          // PSSessionOption section.
          string ini = "[PSSessionOption]" + Environment.NewLine + tgt.SessionOptionsINI;
          try
          {
            resultini.DeserializeFromString(ini, "");
          }
          catch (Exception ex)
          {
            // A parse error leaves the empty INI, which is still cached below, so the same bad
            // text is not parsed again for this target.
            Log.JobO.ErrorFormat(ex, "Ignoring invalid SessionOptionsINI entry ({0} chars).", tgt.SessionOptionsINI.Length);
          }
        }
        _mypsoptions[tgt.ID] = resultini;
      }
      return resultini;
    }
    /// <summary>
    /// Builds the table once: credential parameters first, then session parameters, which overwrite
    /// same-named entries. Keys ignore case, so a second credential parameter differing only in
    /// case makes Hashtable.Add throw.
    /// </summary>
    internal Hashtable GetSRXCredsAsPSCredentials(IReport report)
    {
      if (_cachedCreds == null)
      {
        Hashtable creds = new Hashtable(StringComparer.OrdinalIgnoreCase);
        foreach (SRXParam cred in CredParameters)
        {
          if (string.IsNullOrEmpty(cred.prmName) || string.IsNullOrEmpty(cred.prmValue))
          {
            Log.JobO.ErrorFormat("Ignoring invalid PSCredential parameter '${0}'='{1}'.", cred.prmName, cred.prmValue);
            continue;
          }
          string error;
          PSCredential item = RetrieveCredential(cred.prmValue, out error);
          if (item == null)
          {
            Log.JobO.ErrorFormat("Ignoring PSCredential parameter '${0}'='{1}' - failed to retrieve credential: {2}.", cred.prmName, cred.prmValue, error);
            if (report != null)
            {
              report.AppendLine("Ignoring PSCredential parameter '${0}'='{1}' - failed to retrieve credential: {2}.", cred.prmName, cred.prmValue, error);
            }
            continue;
          }
          creds.Add(cred.prmName, item);
        }
        ///Session Credentials override Cred Parameters => read/set after reading cred parameters
        foreach (SRXParam sess in SessionParameters)
        {
          TargetItem tgt = sess.prmTargetValue;
          if (tgt == null)
          {
            Log.JobO.ErrorFormat("Ignoring unspecified session parameter '${0}'='{1}'.", sess.prmName, sess.prmValue);
            if (report != null)
            {
              report.AppendLine("Ignoring unspecified session parameter '${0}'='{1}'.", sess.prmName, sess.prmValue);
            }
            continue;
          }
          string error;
          PSCredential item = GetRunAs(tgt, out error);
          if (item != null)
          {
            creds[sess.prmName] = item;
          }
          else if (!string.IsNullOrEmpty(error))
          {
            Log.JobO.ErrorFormat("Ignoring session parameter '${0}'='{1}' - failed to retrieve target credential: {2}.", sess.prmName, sess.prmValue, error);
            if (report != null)
            {
              report.AppendLine("Ignoring session parameter '${0}'='{1}' - failed to retrieve target credential: {2}.", sess.prmName, sess.prmValue, error);
            }
          }
        }

        _cachedCreds = creds;
      }
      return _cachedCreds;
    }

    /// <summary>
    /// Slot tests are done by WellKnownStrings on the store key string itself, without any store
    /// lookup.
    /// </summary>
    internal bool IsRunAsClientCert(string credmankey)
    {
      return WellKnownStrings.HasSlot(credmankey, "CERT", null);
    }
    internal string GetTargetClientCert(string credmankey)
    {
      return WellKnownStrings.RemoveSlot(credmankey, "CERT");
    }
    internal bool IsRunAsSECM(string credmankey)
    {
      return WellKnownStrings.HasSlot(credmankey, "SECM", null);
    }
    internal bool IsRunAsSSH(string credmankey)
    {
      return WellKnownStrings.HasSlot(credmankey, "SSH0", "SSH1");
    }

    /// <summary>
    /// Returns null with an error for a blank name and null with an empty error for names
    /// MaySlotUseToken rejects; otherwise it reads from the store manager, which is created on the
    /// first lookup.
    /// </summary>
    internal PSCredential RetrieveCredential(string name, out string error)
    {
      if (string.IsNullOrWhiteSpace(name))
      {
        error = "no Item name.";
        return null;
      }
      if (!WellKnownStrings.MaySlotUseToken(name))
      {
        error = "";
        return null;
      }

      if (_ItemMgr == null)
      {
        var pwcred = _GetServer(Ctx);
        _ItemMgr = new ItemMgr(Task, pwcred);
      }

      string errorInfo = "";
      // The item is disposed when the using block ends, including after the credential has been
      // built from its user name and password.
      using (CItem item = _ItemMgr.GetItem(name, out error))
      {
        if (item == null)
        {
          errorInfo = "missing from Store";
        }
        else if (string.IsNullOrEmpty(item.UserName))
        {
          errorInfo = "has empty UserName";
        }
        else if (item.Password == null)
        {
          errorInfo = "with NULL Password";
        }
        else
        {
          return new PSCredential(item.UserName, item.Password);
        }
        // Each failure case reaches this log with its own reason plus the store's error text.
        Log.JobO.ErrorFormat("FATAL: Item '{0}' {1}! {2}", name, errorInfo, error);
        return null;
      }
    }

    internal void CleanupInputCache()
    {
      if (_mycred != null)
      {
        _mycred = null;
      }
      if (_cachedCreds != null)
      {
        _cachedCreds.Clear();
      }
      //Cleanup
      if (_ItemMgr != null)
      {
        _ItemMgr.Dispose();
        _ItemMgr = null;
      }
      if (_mypsoptions != null)
      {
        _mypsoptions.Clear();
      }
    }

    /// <summary>
    /// Wraps the local store built from the request token and, when configured, a remote password
    /// server that uses that same token object.
    /// </summary>
    class ItemMgr: IDisposable
    {
      CItem _Token = null;
      CredManStore _Store = null;    //local store implementation
      ICredSrvStore _Server = null; //remote server, uses _Token
      
      #region Password Store

      internal ItemMgr(SRXRequest task, PwdConnect pwd)
      {
        #region localstore
        CItemImpl localtoken = new CItemImpl(null);
        try
        {
          // The secure token lives only while the local store is created, and the finally block
          // clears srxToken even when deserializing fails, so the token in the request can be read
          // only once.
          using (System.Security.SecureString securetoken = TokenStore.DeserializeItem(task.srxToken, localtoken))
          {
            _Store = new CredManStore(securetoken);
          }
        }
        finally
        {
          task.srxToken = string.Empty;
        }
        #endregion
        #region remotestore
        // Only an active connection sets up the remote server, giving the token the connection's
        // user name first.
        if (pwd != null && pwd.Active)
        {
          localtoken.UserName = pwd.CredUser;
          _Token = localtoken;

          CredSvrParams opt = new CredSvrParams(pwd.HostURI, pwd.WebInstance, pwd.Opt_ClientCert, pwd.Timeout);
          // PwdAPI selects the server class and its options; an unknown value only asserts and
          // leaves _Server null.
          switch (pwd.PwdAPI)
          {
            case PwdServer.Pleasant:
              PleasantStore dialog = new PleasantStore(opt);
              dialog.opt_force_comment = true;
              dialog.opt_get_user = true;
              _Server = dialog;
              break;
            case PwdServer.Thycotic:
              ThycoticStore thycotic = new ThycoticStore(opt);
              _Server = thycotic;
              break;
            case PwdServer.ThycoticWin:
              ThycoticWinStore thywin = new ThycoticWinStore(opt);
              thywin.opt_impersonate = pwd.Opt_Impersonate;
              _Server = thywin;
              break;
            case PwdServer.PwdstateWin:
              PwdstateWinStore pwdwin = new PwdstateWinStore(opt);
              pwdwin.opt_impersonate = pwd.Opt_Impersonate;
              _Server = pwdwin;
              break;
            case PwdServer.CyberArkAIM:
              CyberArkAIMStore cyberark = new CyberArkAIMStore(opt);
              cyberark.opt_impersonate = pwd.Opt_Impersonate;
              cyberark.opt_AppID = pwd.Opt_AIMAppID;
              cyberark.opt_defaultsafe = pwd.Opt_AIMDefaultSafe;
              cyberark.opt_defaultfolder = pwd.Opt_AIMDefaultFolder;
              _Server = cyberark;
              break;
            default:
              Log.JobO.DbgAssertFormat("FATAL: Can't create Password Server Manager for '{0}'", pwd.PwdAPI);
              break;
          }
        }
        #endregion
        bool forceDecrypt = true;
        // Without a server only the local store is usable, and remote names then fail in GetItem.
        if (_Server != null)
        {
          //connect token and server:
          _Server.UseConnected(_Token, forceDecrypt);
        }
        else
        {
          Log.JobO.Warn("No PwdConnect instance.");
        }
      }

      private void _Cleanup()
      {
        _Server = null;
        if (_Store != null)
        {
          _Store.Dispose();
        }
        _Store = null;
        if (_Token != null)
        {
          _Token.Dispose();
        }
        _Token = null;
      }

      /// <summary>
      /// Names that IsCREDSTOREV accepts go to the remote server with their prefix removed; all
      /// others go to the local store. Any failure, including a null item, is caught, logged and
      /// turned into null with the inner exceptions' text as the error, while empty items are still
      /// returned with a warning.
      /// </summary>
      internal CItem GetItem(string name, out string error)
      {
        try
        {
          CItem item = null;
          if (SlotStrings.IsCREDSTOREV(name))
          {//string store - uses _Server
            if (_Server == null || _Token == null)
            {
              throw new Exception("No Password Server connection.");
            }
            Log.JobO.InfoFormat("[{0}] Retrieving '{1}'...", _Server.DisplayName, name);
            string cyberarkName = name.RemovePrefix(SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR);
            item = _Server.GetItem(cyberarkName, out error, _Token, "MelnoDor");
          }
          else
          {//local store - uses _Store
            item = _Store.GetItem(name, out error, null, "MelnoDor");
          }
          if (item == null) throw new Exception(error);
          if (item.IsEmpty())
          {
            Log.JobO.WarnFormat("???Value read from store seems to be empty: {0} = {1}", item.UserName, name);
          }
          return item;
        }
        catch (Exception ex)
        {
          Log.JobO.ErrorFormat(ex, "Failed to read '{0}' from store", name);
          error = Com.JalreNix.Util.Logging.ILog.GetInnerExceptionsString(ex);
          return null;
        }
      }

      #region IDisposable Support
      private bool disposedValue = false;

      /// <summary>
      /// A second call does nothing, because disposedValue is set after the first.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!disposedValue)
        {
          if (disposing)
          {
            _Cleanup();
          }

          disposedValue = true;
        }
      }

      public void Dispose()
      {
        Dispose(true);
      }
      #endregion

      #endregion
    }

    #region IDisposable Support
    private bool disposedValue = false;

    /// <summary>
    /// Disposing only clears the caches and the store manager; the request and context passed in
    /// are left alone.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          CleanupInputCache();
        }
        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
    }



    /// <summary>
    /// Created by the first RetrieveCredential call; CleanupInputCache disposes it and resets it to
    /// null, so a later lookup builds a new one.
    /// </summary>
    private ItemMgr _ItemMgr = null;
    #endregion

  }
}
