/*
 * Implements LicCode for tests by keeping license entities in an XML entity file opened through an
 * IEntityXMLStreamProvider. _Init loads that file into an EntityContext and builds a handler
 * around it, and ReadLic and WriteLic depend on both. Reading creates and saves a 30-day demo
 * license when none exists, then picks the full or demo license by expiry. Activation branches on
 * the key's prefix: it extends maintenance, adds the web or SQL connector, or otherwise replaces
 * the license with a full one, then saves. User checks always pass and the license code is a
 * constant.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Shared.CredStore;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.LicProtector;
using Com.JalreNix.Util.Util;
using System;
using System.Linq;

namespace Com.JalreNix.Shared.License
{
    class LicTest : LicCode
    {
        #region Constants ---------------------------------------------------------------------------------------------------------

        private static readonly string _licfilename = "lictest.testlic";

        #endregion

        #region Members ------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Replaced on every _Init, so changes not yet saved in the previous context are dropped
        /// when ReadLicense runs.
        /// </summary>
        private EntityContext _licctx;

        private readonly IEntityXMLStreamProvider _provider;
        private readonly string _testlic;

        /// <summary>
        /// Bound to the current _licctx, so it is rebuilt together with it; saves then go to the
        /// context that was loaded last.
        /// </summary>
        private EntityXMLHandler _handler;

        #endregion

        #region Public Methods -----------------------------------------------------------------------------------------------------

        /// <summary>
        /// Only the directory of path is kept. For example, "C:\app\tool.exe" gives
        /// "C:\app\lictest.testlic". A blank path uses the bare file name, which is resolved
        /// against the current directory.
        /// </summary>
        public LicTest(string path="")
        {
            _provider = new EntityXMLFileStreamProvider();
            if (!string.IsNullOrWhiteSpace(path))
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                _testlic = System.IO.Path.Combine(dir, _licfilename);
            }
            else
            {
                _testlic = _licfilename;
            }
            _Init();

        }

        /// <summary>
        /// The provider decides how the fixed file name is opened and saved.
        /// </summary>
        public LicTest(IEntityXMLStreamProvider provider)
        {
            _provider = provider;
            _testlic = _licfilename;
            _Init();
        }

        public LicInfo TEST_ReadLicense()
        {
            return ReadLicense();   
        }

        public bool TEST_ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic)
        {
            return ActivateLicense(activationKey, out isReused, fromLic);
        }



        #endregion

        #region Internal Methods ---------------------------------------------------------------------------------------------------

        /// <summary>
        /// Reloads the file before reading, so each call sees what was stored last rather than
        /// earlier state held in memory.
        /// </summary>
        internal override LicInfo ReadLicense()
        {
            _Init();
            return ReadLic();
        }
       
        /// <summary>
        /// Saves once before making any change; if that save fails, activation stops and LastError
        /// holds the exception message. fromLic defaults to the license ReadLic selected and is
        /// used only as the customer-data source for a full activation. isReused is always false.
        /// </summary>
        internal override bool ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic)
        {
            isReused = false;
            if (string.IsNullOrEmpty(activationKey))
            {
                RuntimeFeedback.ErrorEvent("Invalid activation key, unable to activate.");
                LastError = "Invalid activation key";
                return false;
            }

            var currLic = ReadLic();

            if (!WriteLic())
            {
                RuntimeFeedback.ErrorEvent("Activation failed: {0}", LastError);
                return false;
            }

            if (fromLic == null) fromLic = currLic;

            LicInfo newLic = null;
            // Prefix checks ignore case. Maintenance needs the current license to be a LicFull and
            // sets maintenance to run until today plus 5 days.
            if (activationKey.StartsWith("mnttt", StringComparison.InvariantCultureIgnoreCase))
            {
                var ci = currLic as LicFull;
                if (ci != null)
                {
                    newLic = currLic;
                    var validUntil = System.DateTime.Today.AddDays(5);
                    _SetMntUntil(ci, validUntil);
                    RuntimeFeedback.SuccessEvent("MNT activation successful.");
                }
                else
                {
                    LastError = "Maintenance requires a full license.";
                    RuntimeFeedback.ErrorEvent(LastError);
                    return false;
                }
            }
            else if (activationKey.StartsWith("webss", StringComparison.InvariantCultureIgnoreCase))
            {
                // Applies to the current license whatever its type, raising the web service limit
                // to 2.
                newLic = currLic;
                newLic.WebsLimit = 2;
                _AddLicFeature(newLic, LicenseFeature.WebConnector);
                RuntimeFeedback.SuccessEvent("WebSvc Connector activation successful.");
            }
            else if (activationKey.StartsWith("sqlll", StringComparison.InvariantCultureIgnoreCase))
            {
                newLic = currLic;
                _AddLicFeature(newLic, LicenseFeature.SqlConnector);
                RuntimeFeedback.SuccessEvent("SQL-DB Connector activation successful.");
            }
            else
            {
                // A new LicFull takes currLic's customer data and currLic is deleted. Customer
                // data is then copied again from fromLic, which overrides it when fromLic differs.
                newLic = _ReplaceLicense<LicFull>(currLic);
                newLic.LicenseType = LicenseTypes.Full;
                _CopyCustomerData(fromLic, newLic);
                _SetExpiry(newLic, new System.DateTime(2025, 1, 20));
                newLic.UserLimit = 10;
                newLic.UsersRemaining = 10;
                RuntimeFeedback.SuccessEvent("FULL activation successful.");
            }

            // The activation result is the result of this final save.
            return WriteLic();

        }

        /// <summary>
        /// The unlock key is ignored, so offline activation behaves exactly like online activation.
        /// </summary>
        internal override bool ActivateOfflineLicense(string unlockKey, string activationKey, out bool isReused, LicInfo fromLic)
        {
            return this.ActivateLicense(activationKey, out isReused, fromLic);
        }

        internal override string GetLicenseCode(byte id = 4)
        {
            return "TestLicense";
        }

        internal override bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enable = false)
        {
            return true;
        }

        #endregion

        #region Private Methods ----------------------------------------------------------------------------------------------------

        /// <summary>
        /// A load failure is logged but not thrown, and an empty context is used instead. A missing
        /// file therefore leads ReadLic to create a demo license. Returns true in every case.
        /// </summary>
        private bool _Init()
        {
            try
            {
                _licctx = EntityXMLHandler.LoadEntityXML(_provider, _testlic, Generated.ModelSchemaRegistry);
            }
            catch (Exception ex)
            {
                RuntimeFeedback.ErrorEvent("Failed to load license file {0}: {1}", _testlic, ex.Message);
                _licctx = new EntityContext(Generated.ModelSchemaRegistry);
            }

            _handler = new EntityXMLHandler(_licctx, _provider, _testlic, new Version(0, 0, 111, 0), "LicTest");
            return true;
        }

        /// <summary>
        /// Clears the RUNTIME schema tag around the save and sets it again afterwards. Exceptions
        /// are caught, stored in LastError and reported as false.
        /// </summary>
        private bool WriteLic()
        {
            try
            {
                LicInfo.Schema.SetTag(DYNTAGS.RUNTIME, false);
                _handler.SaveChanges(false);
                LicInfo.Schema.SetTag(DYNTAGS.RUNTIME);
               return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return false;

        }

        /// <summary>
        /// The new entity is published before the old one is deleted, and customer data is copied
        /// first. A null oldLic only creates the new license.
        /// </summary>
        private LicType _ReplaceLicense<LicType>(LicInfo oldLic = null) where LicType : LicInfo
        {
            var res = _licctx.CreatePublishedEntity<LicType>();
            if (oldLic != null)
            {
                _CopyCustomerData(oldLic, res);
                _licctx.DeleteEntity(oldLic);
            }

            return res;
        }

        /// <summary>
        /// Recomputes expiry from RemainingDays before returning. Every type except Reseller and
        /// MSPv2 is normalized to Full.
        /// </summary>
        private LicFull _GetFullLicense(EntityContext ctx)
        {
            var res = _licctx.GetEntities<LicFull>().FirstOrDefault();
            if (res != null)
            {
                _SetExpiry(res);
                if (res.LicenseType != LicenseTypes.Reseller
                    & res.LicenseType != LicenseTypes.MSPv2)
                {
                    res.LicenseType = LicenseTypes.Full; // overhauled license types
                }
            }

            return res;
        }

        /// <summary>
        /// Recomputes expiry the same way; every type except MSPv2 is normalized to Demo.
        /// </summary>
        private LicDemo _GetDemoLicense(EntityContext ctx)
        {
            var res = _licctx.GetEntities<LicDemo>().FirstOrDefault();
            if (res != null)
            {
                _SetExpiry(res);
                if (res.LicenseType != LicenseTypes.MSPv2)
                {
                    res.LicenseType = LicenseTypes.Demo; // overhauled license types
                }
            }
            return res;
        }

        /// <summary>
        /// The expiry is today plus RemainingDays; for example, 3 remaining days gives today + 3.
        /// Returns the Expired flag after the update.
        /// </summary>
        private static bool _SetExpiry(LicInfo newLic)
        {
            var expiry = System.DateTime.Today.AddDays(newLic.RemainingDays);
            _SetExpiry(newLic, expiry);
            return newLic.Expired;
        }
        #endregion

        /// <summary>
        /// When no license exists, a demo is created, published and saved. It is not assigned here
        /// but is found again by _GetDemoLicense. Selection order is an unexpired full license,
        /// then an unexpired demo, then an expired full license, then the demo. For example, an
        /// expired full license with a valid demo yields the demo.
        /// </summary>
        private LicInfo ReadLic()
        {
            LicInfo licInfo = _licctx.GetEntities<LicInfo>().FirstOrDefault();
            if (licInfo == null)
            {
                var res = _licctx.CreatePrivateEntity<LicDemo>();
                res.LicenseType = LicenseTypes.Demo;
                res.TrialDays = 30;
                res.UserLimit = 10;
                res.UsersRemaining = 10;
                _SetExpiry(res, System.DateTime.Today.AddDays(res.TrialDays));
                res.Publish();
                WriteLic();
            }

            var fulllic = _GetFullLicense(_licctx);
            var demolic = _GetDemoLicense(_licctx);

            if (fulllic != null && !fulllic.Expired)
            {
                licInfo = fulllic;
            }
            else if (demolic != null && !demolic.Expired)
            {
                licInfo = demolic;
            }
            else if (fulllic != null)
            {
                licInfo = fulllic;
            }
            else
            {
                licInfo = demolic;
            }

            // Feature flags are added to whichever license was selected, on every read.
            _AddLicFeatures(licInfo);

            // Cleared on every read, including when the save of a newly created demo set it.
            LastError = String.Empty;
            return licInfo;
        }

    }
}
