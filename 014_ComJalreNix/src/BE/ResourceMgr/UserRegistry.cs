using System;
using System.Collections.Generic;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.RestClient;

namespace Com.JalreNix.BE.ResourceMgr
{
  /// <summary>
  /// Manges the present user count (if not handled by external license server) for a Web Service environment
  /// -> We're currently using a very strict policy:
  /// Never register himself again, even if only one remainder user remains.
  /// If one user cancels, because the maximum is already reached, the next one may fail, nevertheless.
  /// No big deal: The license user count should be much higher as the instance count hopefully...
  /// 
  /// Important hint: The registry holds the platform-dependant 'DisplayFQDN', oppossed to the user names name the clients.
  /// </summary>
  public class UserRegistry : RegistryDelegate<string>
  {
    //---------------------------------------------------------------------------
    public UserRegistry(IRegistry<string> myDelegate):base(myDelegate)
    {
      // -1 means there is no local limit, and the delegate supplies the maximum.
      _maxCount = -1;

    }// ctor()


    //---------------------------------------------------------------------------
    public UserRegistry(int localMaxCount):base(null)
    {
      // A negative value means unlimited. 0 rejects every user who is not already registered.
      _maxCount = localMaxCount;
      
    }// ctor()

    
    //---------------------------------------------------------------------------
    // Interface
    public override bool CheckRegistry(string user)
    {
      // Only an internal cache
      if(_Contains(user)) { return true; }

      // ask delegate, if there is one
      if(_delegate != null && !_delegate.CheckRegistry(user)) { return false; }

      // Check internal cache as well: Maybe license known to the external server but not yet 'up to date' internally
      return _GetOrAdd(user);

    }// CheckRegistry()


    //---------------------------------------------------------------------------
    public override int GetRegisteredCount()
    {
      if(_delegate != null)
      {
        int result = _delegate.GetRegisteredCount();
        // A negative count from the delegate falls back to the local list.
        if(result >= 0) { return result; }
      }

      return _currentUsers.Count;

    }// GetRegisteredCount()


    //---------------------------------------------------------------------------
    public override int GetMaximumCount()
    {
      // When a delegate exists, its maximum is used as returned, including negative values, which
      // mean unlimited.
      if(_delegate != null) { return _delegate.GetMaximumCount(); }
        
      return _maxCount;

    }// GetMaximumCount()

    //---------------------------------------------------------------------------
    public void Reset()
    {
      _Clear();

    }// Reset()


    //---------------------------------------------------------------------------
    /// <summary>
    /// user names
    /// </summary>
    public override List<string> Items
    {
      // A copy of the list is returned so callers cannot change the registry or race with the
      // lock.
      get { return _delegate != null ? _delegate.Items : new List<string>(_currentUsers); }
    }


    #region Private data & methods --------------------------------------------

    //---------------------------------------------------------------------------
    private int                   _maxCount;
    private List<string>          _currentUsers = new List<string>();

    private readonly object      _syncObj = new object();


    //---------------------------------------------------------------------------
    private void _Clear()
    {
      lock(_syncObj)
      {
        // Reset replaces the list but does not decrease the PerfMon user counter.
        _currentUsers = new List<string>();
      }
    }


    //---------------------------------------------------------------------------
    private bool _Contains(string user)
    {
      lock(_syncObj) { return _currentUsers.Contains(user); }
    }


    //---------------------------------------------------------------------------
    private bool _GetOrAdd(string user)
    {
      lock(_syncObj)
      {
        // nothing to do
        if(_currentUsers.Contains(user)) { return true; }

        // still space
        int maxCount    = GetMaximumCount();
        int countBefore = _currentUsers.Count;

        // With a maximum of 3 and 3 users registered, a fourth user is rejected. A negative
        // maximum never rejects.
        if(maxCount >= 0 && countBefore >= maxCount)
        {
          Log.DALVIREN.WarnFormat("User registry cache: User '{0}' rejected - {1} of {2} users already registered", user, countBefore, maxCount);
          if(Log.DALVIREN.IsDebugEnabled)
          {
            string allUsers = string.Join(";", _currentUsers);
            Log.DALVIREN.Debug(allUsers);
          }

          return false;
        }

        // ok
        _currentUsers.Add(user);
        // The counter is raised only for newly added users, so repeat checks do not inflate it.
        PerfMon.ValvaNex.CurrentUserCount.Inc();

        return true;
      }
    }


    #endregion Private data & methods

  }//UserRegistry
}//namespace Com.JalreNix.BE.ResourceMgr
