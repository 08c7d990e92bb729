/*
 * Wraps a credential server connection. It gets a session token through Connect and, when caching
 * is enabled, keeps that token for reuse while its ValidUntil lies more than the configured margin
 * ahead. It also fetches stored items by key. The constructor marks the manager closed when the
 * connector or the server is missing, and Close sets that state later. A failed GetItem marks the
 * cache dirty so the next GetToken reconnects instead of reusing the token. StartStartupTest runs
 * separately after construction: it queries the server in a background task and writes the result
 * into the connector's status text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Shared.CredStore;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.RestClient.CredStore;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.BE.ResourceMgr
{
  /// <summary>
  /// Implementation of the ITokenMgr interface: handles communication with a password-server (Secret-server)
  /// </summary>
  public class TokenMgr : ITokenMgr
  {
    //---------------------------------------------------------------------------
    public TokenMgr(PwdConnect pwd, ICredSrvStore server, TimeSpan cacheDelta, ServiceEventLogger eventlogger)
    {
      _PwdConnector = pwd;
      _Server = server;
      _CacheDelta = cacheDelta;
      _Eventlogger = eventlogger;

      // Every public operation checks _Closed before touching _Server, so a missing connector or
      // server turns them into early returns instead of null dereferences.
      if (pwd == null || server == null) { _Closed = true; }
      else if(_IsTokenCacheEnabled())
      {
        // Logged only when a positive cache margin was passed; zero or negative disables caching
        // entirely.
        Log.DALVIREN.InfoFormat("[{0}] Token cache enabled (limit = {1})", pwd.DisplayName, cacheDelta);
      }

      CredSvrHelper.SetCmdLogging(true);
    }


    //---------------------------------------------------------------------------
    public void Close()
    {
      Log.DALVIREN.Info("Closing...");

      // Setting _Closed makes GetToken return null and GetItem report no password server from now
      // on.
      _Closed = true;
      // Dropping the cached token keeps it from being handed out once the connection is closed.
      _Cache = null;
      if (_Server != null)
      {
        Log.DALVIREN.InfoFormat("Closing '{0}'...", _Server.DisplayName);
        _Server.Close();
      }

    }// Close()


    //---------------------------------------------------------------------------
    // Internal for unit tests !!!
    internal void StartStartupTest(CItem item, CancellationToken initCancelToken)
    {
      // Asynchron Start
      // Achtung: Darf nicht in den Ctor, sonst taucht ein Thread in einem Konstruktor auf, was nicht so gut ist...

      // awaits should not be problem because we're in new created separate thread                                        
      #pragma warning disable CS4014     // Because this call is not awaited, execution of the current method continues...

      if (_Closed || _PwdConnector == null) { return; }
      if (_Server == null)
      {
        _PwdConnector.RT_StatusInfo = AppStrings.NoPasswordServer;
        return;
      }

      // The task below works only with these locals, so it never reads the instance fields once it
      // is running.
      CItem loc_item = CItemSimple.Duplicate(item);
      PwdConnect loc_connector = _PwdConnector;
      ICredSrvStore loc_server = _Server;
      ServiceEventLogger loc_eventlogger = _Eventlogger;

      // Selects the blocking GetStartupInfo inside the task; the async variant runs only when this
      // flag is false.
      bool sync = _exec_sync;

      // Fire-and-forget: the caller returns at once. If initCancelToken is already cancelled, the
      // task does not start at all.
      Task.Run(async () =>
      {
        using (var opstart = new RuntimeLogger(Log.DALVIREN, "[{0}] Startup check", loc_connector.DisplayName))
        {
          try
          {
            string startupInfo;
            if(sync) { startupInfo = loc_server.GetStartupInfo(loc_item, initCancelToken); } 
            else { startupInfo = await loc_server.GetStartupInfoAsync(loc_item, initCancelToken); }
              RuntimeFeedback.SuccessEvent(startupInfo);
            if (loc_eventlogger != null) { loc_eventlogger.IPwdServerSuccess(startupInfo, opstart.Elapsed); }
            // The status text is set last, after the success event and the event log entry.
            loc_connector.RT_StatusInfo = startupInfo;
          }
          catch (Exception ex)
          {
            if (loc_eventlogger != null) { loc_eventlogger.EPwdServerFailed(loc_server.DisplayName, "Error retrieving startup info", ex); }
            // Any failure, including cancellation, leaves the exception chain text as the
            // connector's status instead of startup info.
            loc_connector.RT_StatusInfo = ILog.GetInnerExceptionsString(ex, "Error retrieving startup info", "", false, false);
          }
        }
      }, initCancelToken);

      #pragma warning restore CS4014
    }


    #region ITokenMgr implementation -----------------------------------------

    //---------------------------------------------------------------------------
    public IPwdStore Server
    {
      get { return _Server; }
    }


    //---------------------------------------------------------------------------
    public PwdServer PwdAPI
    {
      // Without a connector this reports PwdServer.None instead of throwing.
      get { return _PwdConnector != null ? _PwdConnector.PwdAPI : PwdServer.None; }
    }


    //---------------------------------------------------------------------------
    public string DisplayName
    {
      get { return _Server != null ? _Server.DisplayName : ""; }
    }


    //---------------------------------------------------------------------------
    public string BaseUri
    {
      get { return _Server != null ? _Server.BaseUri : ""; }
    }


    //---------------------------------------------------------------------------
    public CItem GetToken(CItem item, out string error)
    {
      // A closed manager returns null with an empty error, unlike GetItem, which fills in an error
      // text.
      error = "";
      if (_Closed) { return null; }

      // check cache

      // "Valid Until" currently seems to be delivered with day info only, no time, so cached token might not 
      // be responsive enoug for small WaitSecondsAfterPwd.
      // By extending the params constraint we still have minute resolution for our comparison.
      if (_Server.IsConnected() && _Cache != null && !_IsCacheDirty)
      {
        Log.DALVIREN.DbgAssert(_IsTokenCacheEnabled(), "Internal error: Token cached but cache disabled!");
        Log.DALVIREN.DbgAssert(_IsTokenCacheable(_Cache), "Internal error: Cached token has no ValidUntil!");

        // Example with a 5-minute margin: ValidUntil 10 minutes ahead gives delta 10 > 5, so the
        // token is reused. At 3 minutes ahead it is neither expired nor reused, so a fresh Connect
        // follows.
        DateTime valid = _Cache.ValidUntil;
        TimeSpan delta = valid - DateTime.Now;
        if(valid < DateTime.Now)
        {
          Log.DALVIREN.WarnFormat("Cached token is expired, cleared ({0})", valid);
          _Cache = null;
        }
        else if (delta > _CacheDelta)
        {
          Log.DALVIREN.InfoFormat("Re-use cached token, still valid for {0}", delta);

          return CItemSimple.Duplicate(_Cache);
        }
      }

      error = "";
      string errorinfo = "";
      // Reached on a cache miss, on an expired or too-soon token, or when GetItem has marked the
      // cache dirty.
      CItem newToken = _RetrieveToken(item, out errorinfo);
      if (newToken == null)
      {
        Log.DALVIREN.ErrorFormat("Failed to connect to {0}: {1}", DisplayName, errorinfo);
        // The event log receives no exception object here, only the error text from Connect.
        if (_Eventlogger != null) { _Eventlogger.EPwdServerFailed(DisplayName, errorinfo, null); }
        error = "Failed to connect to the Password Server: " + errorinfo;
      }
      else if(_IsTokenCacheEnabled() && _IsTokenCacheable(newToken))
      {
        // A fresh cacheable token clears the dirty flag and replaces whatever was cached before.
        _IsCacheDirty = false;
        _Cache = newToken;  // Note: Item again duplicated for safety at return
      }
      else
      {
        // Tokens that can't be cached, or all tokens when caching is off, are returned directly
        // and leave _Cache untouched.
        return newToken;
      }

      // Also reached when Connect failed, so the result is then whatever _Cache holds, possibly
      // null, together with the non-empty error.
      return CItemSimple.Duplicate(_Cache);

    }// GetToken()


    //---------------------------------------------------------------------------
    public CItem GetItem(UserCredentials cred, out string error, CItem access, string usage = "")
    {
      if(_Closed) { error = AppStrings.NoPasswordServer; return null; }

      // The key carries the credstore prefix; the server registers objects under the bare path, so
      // the prefix is stripped before the lookup.
      string name = cred.CredManKey;
      CItem result;

      using (var opstart = new RuntimeLogger(Log.DALVIREN, "[{0}] Retrieving '{1}'", _PwdConnector.DisplayName, name))
      {
        if (SlotStrings.IsCREDSTOREV(name))
        {
          // We keep the prefix so that the credstore namespace is clear. Internally the path is needed.
          // A little confusing: on the server the object is just registered with path as slot name and no prefix!
          name = StrHelper.RemovePrefix(name, SlotStrings.PRAEFIX_CREDSTORE_SEPARATOR);
        }
        else
        {
          Log.DALVIREN.DbgAssert(false, "Unexpected missing PwdServer prefix: " + name);
        }

        result = _Server.GetItem(name, out error, access, usage);
      }

      // A failed lookup may mean the session is no longer valid, so the next GetToken skips the
      // cache and reconnects.
      if (result == null) { _IsCacheDirty = true; }
      else if (!string.IsNullOrEmpty(result.UserName)) { cred.Username = result.UserName; }    // Might use a default username stored in the pwd repo as well...
      return result;

    }// GetItem()
    //---------------------------------------------------------------------------

    #endregion ITokenMgr implementation



    #region Private data & methods --------------------------------------------

    private PwdConnect                  _PwdConnector;
    private ICredSrvStore               _Server;
    private TimeSpan                    _CacheDelta;
    private ServiceEventLogger          _Eventlogger;
    private CItem                       _Cache;
    /// <summary>
    /// Set by a failed GetItem and cleared only when GetToken caches a new token.
    /// </summary>
    private bool                        _IsCacheDirty = false;

    private bool                        _Closed = false;
    private bool                        _exec_sync = true;
    /// <summary>
    /// A ValidUntil not after this threshold, such as an unset default DateTime, marks a token as
    /// not cacheable.
    /// </summary>
    private static DateTime             _minTime = new DateTime(2000, 1, 1);


    //---------------------------------------------------------------------------
    private bool _IsTokenCacheEnabled()
    {
      // A zero or negative margin disables caching.
      if (_CacheDelta.CompareTo(TimeSpan.Zero) <= 0) { return false; }

      return true;
    }//_IsTokenCacheEnabled()


    //---------------------------------------------------------------------------
    private bool _IsTokenCacheable(CItem item)
    {
      // Workaround: DSS-Connect does not sen "ValidUntil" on single slot... but on temporaries...?!
      if(item.ValidUntil > _minTime) { return true; }

      return false;
    }// _IsTokenCacheable()


    //---------------------------------------------------------------------------
    private CItem _RetrieveToken(CItem item, out string error)
    {
      using (var opstart = new RuntimeLogger(Log.DALVIREN, "[{0}] Connecting", _PwdConnector.DisplayName))
      {
        using (CItemSimple loc_item = new CItemSimple(item))
        {
          // The connection always authenticates as the connector's CredUser, overriding any user
          // name in the passed item.
          loc_item.UserName = _PwdConnector.CredUser;
          CItem result = _Server.Connect(loc_item, out error);
          return result;
        }
      }

    }// _RetrieveToken()

    #endregion Private data & methods

  }//class TokenMgr
}//namespace Com.JalreNix.BE.ResourceMgr
