/*
 * Implements a file-backed test license on top of LicCode. License entities live in an
 * EntityContext loaded from an XML file through a stream provider, and an EntityXMLHandler writes
 * changes back to that file. Reading creates and saves a demo license when the store holds none,
 * then prefers a valid full license over a valid demo license. Activation picks an action from the
 * key's five-letter prefix, either changing the current license or replacing it with a full one,
 * and saves before and after the change. Each ReadLicense call reloads the file through _Init,
 * discarding the context that earlier calls used.
 */
using System;
using System.Linq;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.ModelData.Generated;
using Com.JalreNix.Util.LicProtector.LicenseWrapper;
using Com.JalreNix.Util.Util;
using System.IO;

namespace Com.JalreNix.Shared.License
{
    internal class LicTest : LicCode
    {
        /// <summary>
        /// Used alone, or placed in the directory of the path given to the constructor.
        /// </summary>
        private static readonly string _licfilename = "lictest.testlic";
        /// <summary>
        /// Replaced on every _Init, so entities read before a reload belong to the old context.
        /// </summary>
        private EntityContext _licctx;
        private readonly IEntityXMLStreamProvider _provider;
        private readonly string _testlic;
        private EntityXMLHandler _handler;
        /// <summary>
        /// A path such as "C:\app\run.exe" puts the file at "C:\app\lictest.testlic"; an empty or
        /// whitespace path uses the bare name, which resolves against the working directory.
        /// </summary>
        public LicTest(string path = "")
        {
            _provider = new EntityXMLFileStreamProvider();
            if (!string.IsNullOrWhiteSpace(path))
            {
                string directorypath = System.IO.Path.GetDirectoryName(path);
                _testlic = System.IO.Path.Combine(directorypath, _licfilename);
            }
            else
            {
                _testlic = _licfilename;
            }
            _Init();

        }

        /// <summary>
        /// Accepts any stream provider; the file name is always the bare one here.
        /// </summary>
        public LicTest(IEntityXMLStreamProvider provider)
        {
            _provider = provider;
            _testlic = _licfilename;
            _Init();
        }

        /// <summary>
        /// Public wrapper that calls the internal override directly.
        /// </summary>
        public LicInfo TEST_ReadLicense()
        {
            return ReadLicense();
        }

        public bool TEST_ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic)
        {
            return ActivateLicense(activationKey, out isReused, fromLic);
        }

        internal override LicInfo ReadLicense()
        {
            _Init();
            return ReadLic();
        }

        internal override bool ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic)
        {
            // isReused is never set to true by this implementation; an empty key fails before
            // anything is read or written.
            isReused = false;
            if (string.IsNullOrEmpty(activationKey))
            {
                RuntimeFeedback.ErrorEvent("Invalid activation key, unable to activate.");
                LastError = "Invalid activation key";
                return false;
            }

            // Reads the license, creating a demo one if the store is empty, and saves before
            // changing it; a failed save stops activation with LastError set by WriteLic.
            LicInfo currlic = ReadLic();
            if (!WriteLic())
            {
                RuntimeFeedback.ErrorEvent("Activation failed: {0}", LastError);
                return false;
            }

            // fromLic falls back to the current license and is only used as the customer-data
            // source for a full activation.
            if (fromLic == null)
            {
                fromLic = currlic;
            }
            LicInfo newLic = null;

            // The prefix match ignores case, so "MNTTT-1" matches too; maintenance applies only to
            // a full license and runs until five days from today.
            if (activationKey.StartsWith("mnttt", StringComparison.InvariantCultureIgnoreCase))
            {
                LicFull l = currlic as LicFull;
                if (l != null)
                {
                    newLic = currlic;
                    DateTime startMntUntilDate = DateTime.Today.AddDays(5);
                    _SetMntUntil(l, startMntUntilDate);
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
                // Changes the current license in place whatever its type, setting the web service
                // limit to 2.
                newLic = currlic;
                newLic.WebsLimit = 2;
                _AddLicFeature(newLic, LicenseFeature.Wsvc);
                RuntimeFeedback.SuccessEvent("WebSvc Connector activation successful.");
            }
            else if (activationKey.StartsWith("sqlll", StringComparison.InvariantCultureIgnoreCase))
            {
                newLic = currlic;
                _AddLicFeature(newLic, LicenseFeature.Sql);
                RuntimeFeedback.SuccessEvent("SQL-DB Connector activation successful.");
            }
            else
            {
                // Any other key creates a new full license and deletes the old entity; customer
                // data is copied from the old license and then from fromLic, and user limits are
                // set to 10.
                newLic = _ReplaceLicense<LicFull>(currlic);
                newLic.LicenseType = LicenseTypes.Full;
                _CopyCustomerData(fromLic, newLic);
                _SetExpiry(newLic, new DateTime(2025, 1, 20));
                newLic.UserLimit = 10;
                newLic.UsersRemaining = 10;
                RuntimeFeedback.SuccessEvent("FULL activation successful.");
            }
            // The activation result is the result of this final save.
            return WriteLic();
        }

        internal override bool ActivateOfflineLicense(string unlockKey, string activationKey, out bool isReused, LicInfo fromLic)
        {
            return ActivateLicense(activationKey, out isReused, fromLic);
        }

        /// <summary>
        /// Returns the same code for every id.
        /// </summary>
        internal override string GetLicenseCode(byte id = 4)
        {
            return "TestLicense";
        }

        /// <summary>
        /// Every user check passes.
        /// </summary>
        internal override bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enable = false)
        {
            return true;
        }

        /// <summary>
        /// A load failure is reported and replaced by an empty context, so the next read creates a
        /// fresh demo license; the method always returns true.
        /// </summary>
        private bool _Init()
        {

            try
            {
                _licctx = EntityXMLHandler.LoadEntityXML(_provider, _testlic, ModelSchemaRegistry.Manager);
            }
            catch (Exception ex)
            {
                RuntimeFeedback.ErrorEvent("Failed to load license file {0}: {1}", _testlic, ex.Message);
                _licctx = new EntityContext(ModelSchemaRegistry.Manager);
            }   
            // The handler is bound to the current context and file, so it must be rebuilt whenever
            // the context is replaced.
            _handler = new EntityXMLHandler(_licctx,_provider, _testlic, new Version(0, 0, 111, 0), "LicTest");
            return true;
        }

        private bool WriteLic()
        {
            try
            {
                // The RUNTIME schema tag is cleared for the save and set again once the save
                // completes.
                LicInfo.Schema.SetTag(DYNTAGS.RUNTIME, false);
                _handler.SaveChanges(false);
                LicInfo.Schema.SetTag(DYNTAGS.RUNTIME, true);
                return true;
            }
            catch (Exception ex)
            {
                // The exception message is kept for callers that report activation errors.
                LastError = ex.Message; 
            }
            return false;
        }

        /// <summary>
        /// The new entity is created published in the same context; the old one is deleted only
        /// after its customer data has been copied.
        /// </summary>
        private LicType _ReplaceLicense<LicType>(LicInfo oldLic = null ) where LicType :LicInfo
        {
            LicType newLic = _licctx.CreatePublishedEntity<LicType>();
            if (oldLic != null)
            {
                _CopyCustomerData(oldLic, newLic);
                _licctx.DeleteEntity(oldLic);               
            }
            return newLic;
        }

        private LicFull _GetFullLicense(EntityContext ctx)
        {
            // Recomputes the expiry of the first full license and forces its type to Full unless
            // it is OEM or Exclusive.
            LicFull newlic = _licctx.GetEntities<LicFull>().FirstOrDefault();
            if (newlic != null)
            {
                _SetExpiry(newlic);
                if (newlic.LicenseType != LicenseTypes.OEM && newlic.LicenseType != LicenseTypes.Exclusive)
                {
                    // DO not override OEM and Spec License
                    newlic.LicenseType = LicenseTypes.Full;
                }
            }
            return newlic;
        }

        private LicDemo _GetDemoLicense(EntityContext ctx)
        {
            // Only Exclusive is kept here; any other type, OEM included, becomes Demo.
            LicDemo newlic = _licctx.GetEntities<LicDemo>().FirstOrDefault();
            if (newlic != null)
            {
                _SetExpiry(newlic);
                if (newlic.LicenseType != LicenseTypes.Exclusive)
                {
                    // DO not override OEM and Spec License
                    newlic.LicenseType = LicenseTypes.Demo;
                }
            }
            return newlic;
        }

        // sets expiry and returns if it is expired or not
        private static bool _SetExpiry(LicInfo newLic)
        {
            // Expiry is today plus RemainingDays, so 12 remaining days gives a date 12 days out;
            // returns the Expired flag after the update.
            DateTime dt = DateTime.Today.AddDays(newLic.RemainingDays);
            _SetExpiry(newLic, dt);
            return newLic.Expired;            
        }


        private LicInfo ReadLic()
        {
            // An empty store gets a 30-day demo license with 10 users, which is published and
            // saved.
            LicInfo currLicense = _licctx.GetEntities<LicInfo>().FirstOrDefault();
            if (currLicense == null)
            {
                var demo = _licctx.CreatePrivateEntity<LicDemo>();
                demo.LicenseType = LicenseTypes.Demo;
                demo.TrialDays = 30;
                demo.UserLimit = 10;
                demo.UsersRemaining = 10;

                _SetExpiry(demo, DateTime.Today.AddDays(demo.TrialDays));
                demo.Publish(); 
                WriteLic();
            }

            LicFull flic = _GetFullLicense(_licctx);
            LicDemo dlic = _GetDemoLicense(_licctx);
            // Priority is unexpired full, then unexpired demo, then expired full, then demo; an
            // expired full license with a valid demo yields the demo.
            if (flic != null && !flic.Expired)
            {
                currLicense = flic;
            }
            else if (dlic != null && !dlic.Expired)
            {
                currLicense = dlic;
            }
            else if (flic != null)
            {
                currLicense = flic;
            }
            else
            {
                currLicense = dlic;
            }

            // Features are added to the chosen license, and LastError is cleared after a
            // successful read.
            LicCode._AddLicFeatures(currLicense);
            LastError = string.Empty;
            return currLicense;
        }

    }

}
