/*
 * Static facade over one lazily created license backend. Initialize stores the license file and
 * mode flags. _GetInstance builds either the fixed-file backend (LicFixed) when LICFIXED is set,
 * or the protector backend configured with version, machine FQDN, file and proxy. SetProxy raises
 * a reset flag so the next access discards the current backend and builds a new one with that
 * proxy. Reading, demo registration and user license checks hold _syncObj, while the counter and
 * period helpers call the backend without it. LicCode defines the backend shape: three abstract
 * members, protector operations that throw NotSupportedException unless overridden, and static
 * helpers that fill expiry, maintenance and feature data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Shared.CredStore;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using LF = Com.JalreNix.Base.ModelData.LicenseFeature;
using LIC = Com.JalreNix.Base.ModelData.LicInfo;


namespace Com.JalreNix.Shared.License
{
  //---------------------------------------------------------------------------
  public class LicenseOperations
  {
    static bool LICFIXED = false;
    static bool LICTEST = false;
    /// <summary>
    /// Stays null until Initialize runs; a backend built before that receives a null license path.
    /// </summary>
    static string LicenseFile;
    static string InternetProxy = null;
    /// <summary>
    /// Set by SetProxy and cleared by the next _GetInstance call, which drops the cached backend.
    /// </summary>
    static bool Reset = false;

    /// <summary>
    /// Serializes ReadLicense, RegisterDemoVersion and CheckUserLicense on the shared backend.
    /// </summary>
    private static readonly object _syncObj = new Object();
    /// <summary>
    /// Created on first use and reused for every later call until a proxy change resets it.
    /// </summary>
    static LicCode _instance = null;

    /// <summary>
    /// Force normalization for serials and username always, regardless of 'length' flag
    /// Intended to debugging only.
    /// </summary>
    internal static bool FORCENORMALIZE { get; private set; }      // DBG only

    /// <summary>
    /// Only stores the settings. An already created backend keeps its old configuration until
    /// something resets and rebuilds it.
    /// </summary>
    internal static void Initialize(string licfile, bool normalize = false, bool usefixed = false, bool lictest = false)
    {
      LicenseFile = licfile;
      FORCENORMALIZE = normalize;
      LICFIXED = usefixed;
      LICTEST = lictest;
    }

    internal static void SetProxy(string proxy)
    {
      InternetProxy = proxy;
      Reset = true;
    }

    internal static LicCode GetInstance()
    {
      return _GetInstance();
    }

    internal static bool RegisterDemoVersion(LIC licData, out string errmsg)
    {
      lock (_syncObj)
      {
        LicCode protector = _GetInstance();
        bool success = protector.RegisterDemo(licData);
        // errmsg is empty on success and carries the backend's LastError on failure.
        errmsg = !success ? protector.LastError : string.Empty;
        return success;
      }
    }

   internal static LIC ReadLicense(out string errmsg, bool withMNT = false)
    {
      lock (_syncObj)
      {
        // withMNT only affects a backend created by this very call; an existing instance is
        // returned as it is, and fixed mode ignores the flag.
        LicCode protector = _GetInstance(withMNT);
        LIC result = protector.ReadLicense();
        // Unlike RegisterDemoVersion, errmsg here is LastError even when reading succeeded.
        errmsg = protector.LastError;
        return result;
      }
    }

    /// <summary>
    /// DBG: Normalize key and username: Might cause problems with strong passwords...
    /// </summary>
    internal static string ToNormalized(string username)
    {
      // Trimming always applies; uppercasing with the current culture only when FORCENORMALIZE is
      // set. Example: " abc " gives "abc", or "ABC" with forcing on.
      string result = username.Trim();

      if(!FORCENORMALIZE) { return result; }
      return result.ToUpper(CultureInfo.CurrentCulture);

    }// ToNormalized()


    internal static bool WouldNormalize(string username)
    {
      username = username.Trim();
      string norm = ToNormalized(username);

      // Compares against the trimmed input, so surrounding whitespace alone never counts. With
      // forcing on, "abc" returns true and "ABC" returns false; with forcing off, it always
      // returns false.
      return !String.Equals(username, norm, StringComparison.Ordinal);
      
    }// WouldNormalize()


    internal static bool CheckUserLicense(LIC currLic, string username, bool enableDeactivated = false)
    {
      // Uses the base license module when no module is given.
      return CheckUserLicense(LicenseModule.licBase, currLic, username, enableDeactivated);
    }

    internal static bool CheckUserLicense(LicenseModule mod, LIC currLic, string username, bool enableDeactivated = false)
    {
      lock (_syncObj)
      {
        return _GetInstance().CheckUserLicense(mod, currLic, username, enableDeactivated);
      }
    }

    /// <summary>
    /// The helpers from here on call the backend without taking _syncObj. On a backend that doesn't
    /// override them they throw NotSupportedException.
    /// </summary>
    public static int GetEndUserItemCount()
    {
      return _GetInstance().GetEndUserItems();
    }

    public static int GetAdminUserItemCount()
    {
      return _GetInstance().GetAdminUserItems();
    }

    internal static bool CanInitEndUserData(string activationKey, out string errorMsg)
    {
      return _GetInstance().CanInitEndUserData(activationKey, out errorMsg);
    }

    internal static int IncEndUserItems()
    {
      return _GetInstance().IncEndUserItems(1);
    }


    internal static int IncAdminUserItems()
    {
      return _GetInstance().IncAdminUserItems(1);
    }

    public static DateTime GetEndUserPeriod()
    {
      return _GetInstance().GetEndUserPeriod();
    }

    public static DateTime GetAdminUserPeriod()
    {
      return _GetInstance().GetAdminUserPeriod();
    }

    public static bool ResetEUL(Func<CItem, bool> reset, CItem item)
    {
      return _GetInstance().ResetEUL(reset, item);
    }

    public static bool ResetAUL(Func<CItem, bool> reset, CItem item)
    {
      return _GetInstance().ResetAUL(reset, item);
    }

    internal static string GetData(string key)
    {
      return _GetInstance().GetData(key);
    }

    private static LicCode _GetInstance(bool withMNT = false)
    {
      if(Reset)
      {
        // The reset is consumed once; the code below then builds a new backend.
        _instance = null;
        Reset = false;
      }

      // The machine FQDN is looked up on every call, even when a cached backend is returned.
      string machine = NetworkInfo.GetMachineNameFQDN();

      if (_instance == null && LICFIXED)
      {
        _instance = new LicFixed(WinHelper.GetVersion(true), machine, LicenseFile);
      }

      if (_instance == null)
      {
        // The version string goes in only when withMNT is requested; otherwise the protector
        // receives null for it.
        _instance = new LicProtector(new LicProtector.ProtectorConfig(
          withMNT ? WinHelper.GetVersion(true).ToString() : null,
          machine, LicenseFile, InternetProxy));
      }

      return _instance;
    }
  }
  /// <summary>
  /// Abstract class for LicProtector and LicFixed
  /// </summary>
  internal abstract class LicCode
  {
    /// <summary>
    /// Errors that may have happened in reading a license
    /// </summary>
    public string LastError { get; protected set; }

    internal string GetLastError()
    {
      return LastError;
    }

    internal abstract LIC ReadLicense();
    internal abstract bool CheckUserLicense(LicenseModule mod, LIC currLic, string username, bool enable = false);
    internal abstract bool ExistUserLicense(LicenseModule mod, LIC currLic, string username);

    #region for LicProtector

    /// <summary>
    /// Base implementations throw NotSupportedException; only backends that override an operation
    /// support it.
    /// </summary>
    internal virtual bool RegisterDemo(LIC fromLic)
    {
      throw new NotSupportedException();
    }

    internal virtual bool ActivateLicense(string activationKey, out bool isReused, LIC fromLic)
    {
      throw new NotSupportedException();
    }

    internal virtual bool ActivateOfflineLicense(string unlockKey, string activationKey, out bool isReused, LIC fromLic)
    {
      throw new NotSupportedException();
    }

    internal virtual string GetLicenseCode(byte id = COPY_PROTECTION_TYPE)
    {
      throw new NotSupportedException();
    }

    internal virtual bool IsSerialNumber(string key)
    {
      throw new NotSupportedException();
    }

    internal virtual bool IsLicenseInitialized()
    {
      throw new NotSupportedException();
    }

    internal virtual bool CheckKeyModules(string[] keys, LicenseModule[] allowedModules)
    {
      throw new NotSupportedException();
    }

    internal virtual bool CheckKeyExpired(string[] keys, bool ignoreUnset = false)
    {
      throw new NotSupportedException();
    }

    internal virtual bool AddActivationKey(string key, out bool isReused)
    {
      throw new NotSupportedException();
    }

    internal virtual bool DeactivateUserLicense(LicenseModule mod, LIC currLic, string username)
    {
      throw new NotSupportedException();
    }

    internal virtual IEnumerable<string> GetActivatedUserLicenses(LicenseModule mod, bool activated = true)
    {
      throw new NotSupportedException();
    }

    internal virtual bool SetData(string name, string value, bool visible = false)
    {
      throw new NotSupportedException();
    }

    internal virtual string GetData(string name)
    {
      throw new NotSupportedException();
    }

    internal virtual int IncEndUserItems(int inc = 1)
    {
      throw new NotSupportedException();
    }

    internal virtual int IncAdminUserItems(int inc = 1)
    {
      throw new NotSupportedException();
    }

    internal virtual bool ResetEndUserItems(bool triggerDBReset = false)
    {
      throw new NotSupportedException();
    }

    internal virtual bool ResetAdminUserItems(bool triggerDBReset = false)
    {
      throw new NotSupportedException();
    }

    internal virtual int GetEndUserItems()
    {
      throw new NotSupportedException();
    }

    internal virtual int GetAdminUserItems()
    {
      throw new NotSupportedException();
    }

    internal virtual bool CanInitEndUserData(string activationKey, out string errorMsg)
    {
      throw new NotSupportedException();
    }

    internal virtual bool ResetEUL(Func<CItem, bool> reset, CItem item)
    {
      throw new NotSupportedException();
    }

    internal virtual bool ResetAUL(Func<CItem, bool> reset, CItem item)
    {
      throw new NotSupportedException();
    }

    internal virtual DateTime GetEndUserPeriod()
    {
      throw new NotSupportedException();
    }

    internal virtual DateTime GetAdminUserPeriod()
    {
      throw new NotSupportedException();
    }
    #endregion

    #region protected common code -------------------------------------------------

    /// <summary>
    /// Default id passed to GetLicenseCode when the caller gives none.
    /// </summary>
    protected const byte COPY_PROTECTION_TYPE = 4;
    // 2^4 -> 16 Lic versions


    protected static void _CopyCustomerData(LIC fromLic, LIC toLic)
    {
      // A null source leaves toLic unchanged. Only non-empty source fields overwrite, so blank
      // fields never erase existing customer data.
      if (fromLic != null)
      {
        toLic.Company = !string.IsNullOrEmpty(fromLic.Company) ? fromLic.Company : toLic.Company;
        toLic.FirstName = !string.IsNullOrEmpty(fromLic.FirstName) ? fromLic.FirstName : toLic.FirstName;
        toLic.LastName = !string.IsNullOrEmpty(fromLic.LastName) ? fromLic.LastName : toLic.LastName;
        toLic.MailAddress = !string.IsNullOrEmpty(fromLic.MailAddress) ? fromLic.MailAddress : toLic.MailAddress;
        toLic.Street = !string.IsNullOrEmpty(fromLic.Street) ? fromLic.Street : toLic.Street;
        toLic.ZIPCode = !string.IsNullOrEmpty(fromLic.ZIPCode) ? fromLic.ZIPCode : toLic.ZIPCode;
        toLic.City = !string.IsNullOrEmpty(fromLic.City) ? fromLic.City : toLic.City;
        toLic.Country = !string.IsNullOrEmpty(fromLic.Country) ? fromLic.Country : toLic.Country;
      }
    }



    //---------------------------------------------------------------------------
    protected static bool _SetExpiry(LicInfo lic, DateTime expireOn)
    {
      // SpecifyKind relabels the value as UTC without shifting its clock time.
      lic.ExpiresOn     = DateTime.SpecifyKind(expireOn, DateTimeKind.Utc);
      lic.RemainingDays = _GetRemainingDays(expireOn);
      // Expiry counts only when the remaining day count is negative, so a license expiring today
      // is still valid.
      bool expired      = lic.RemainingDays < 0;
      lic.Expired       = expired;

      return expired;
    }


    //---------------------------------------------------------------------------
    protected static int _GetRemainingDays(DateTime expiry)
    {
      // MinValue and MaxValue map to fixed sentinels (-1000 and 1000), so MinValue always reads as
      // expired and MaxValue never does.
      if (expiry == DateTime.MinValue) { return -1000; }   // Equivalent to no expiry anymore
      if (expiry == DateTime.MaxValue) { return  1000; }

      // The cast truncates toward zero. Example: an expiry 3.5 days after today gives 3, and one
      // 0.5 days before today gives 0, so it is not yet expired.
      return (int)expiry.Subtract(DateTime.Today).TotalDays;
    }


    protected static void _SetMntUntil(LicFull lic, DateTime until)
    {
      // As with expiry, only the kind changes to UTC; the date value is kept.
      lic.MntUntil  = DateTime.SpecifyKind(until, DateTimeKind.Utc);
    }


    //---------------------------------------------------------------------------
    protected static void _AddLicFeatures(LIC lic)
    {
      // Parses the stored feature string, adds the standard set plus three more features, and
      // writes it back.
      LicFeatures feature = LicFeatures.Create(lic.Features);

      feature.Add(LF.stdFeatures).Add(LF.AutoScript).Add(LF.ScriptUsers).Add(LF.WebService);
      lic.Features = feature.AsFeatureString();
    }


    //---------------------------------------------------------------------------
    protected static void _AddLicFeature(LIC lic, LF feature)
    {
      LicFeatures features = LicFeatures.Create(lic.Features).Add(feature);
      lic.Features = features.AsFeatureString();
    }


    //---------------------------------------------------------------------------
    protected static string _MaxMinor(int minor)
    {
      // Rounds a minor version up to the last value of its group of ten. Example: 23 gives 2*10+9
      // = "29", 5 gives "09", and a negative value gives "0". Values of 100 or more come back
      // unchanged after the debug assert.
      Log.DALVIREN.DbgAssertFormat(minor >= 0 && minor < 100, "Unexpected minor version {0}", minor);
      if(minor < 0) { return "0"; }
      if(minor < 10) { return "09"; }
      if(minor < 100)
      {
        int maxremain = minor/10;
        maxremain = maxremain * 10 + 9;
        return maxremain.ToString();
      }

      return minor.ToString();
    }

    #endregion
  }
}
