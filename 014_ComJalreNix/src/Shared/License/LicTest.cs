/*
 * Provides a file-backed test licence in place of the real licensing code. The licence is kept in
 * an entity XML file named lictest.testlic, placed beside the given path, relative to the current
 * directory, or in a supplied stream provider. _Init loads it, falls back to an empty context if
 * loading fails, and builds the handler that saves it. ReadLic creates and saves a demo licence if
 * none exists, then picks a valid full licence, else a valid demo, else an expired full, else an
 * expired demo. Activation keys are told apart by their first five letters: maintenance, web
 * service and SQL keys extend the current licence, and any other key replaces it with a full
 * licence.
 */
using System;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.Util;
using static Com.JalreNix.Base.ModelData.Generated;

namespace Com.JalreNix.Shared.License
{
	internal class LicTest :LicCode
	{
		public LicTest(string path= "")
		{
			_provider = new EntityXMLFileStreamProvider();
			if (!string.IsNullOrWhiteSpace(path))
			{
				string dir = System.IO.Path.GetDirectoryName(path);
				// Only the directory of path is used; the file name is always the fixed test name.
				_testlic = System.IO.Path.Combine(dir, _licfilename);
			}
			else _testlic = _licfilename;
			_Init();
		}

		private static readonly string _licfilename = "lictest.testlic";
		private EntityContext _licctx;
		private readonly IEntityXMLStreamProvider _provider;
		private readonly string _testlic;
		private EntityXMLHandler _handler;

		public LicTest(IEntityXMLStreamProvider provider)
		{
			_provider = provider;
			_testlic = _licfilename;
			_Init();
		}

		//######################################################

		public LicInfo TEST_ReadLicense() => ReadLicense();
		public bool TEST_ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic)
			=> ActivateLicense(activationKey, out isReused, fromLic);

		//######################################################

		internal override LicInfo ReadLicense()
		{
			// The file is reloaded on every read, so unsaved changes in the previous context are
			// dropped.
			_Init();
			return ReadLic();
		}

		internal override bool ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic)
		{
			// isReused is never set to true here.
			isReused = false;
			if (string.IsNullOrEmpty(activationKey))
			{
				RuntimeFeedback.ErrorEvent("Invalid activation key, unable to activate.");
				LastError = "Invalid activation key";
				return false;
			}
			// Reading first makes sure a licence exists. If the save right after it fails,
			// activation stops before any change, with LastError taken from the save.
			LicInfo currLic = ReadLic();
			if (!WriteLic())
			{
				RuntimeFeedback.ErrorEvent("Activation failed: {0}", LastError);
				return false;
			}

			if (fromLic == null) fromLic = currLic;

			LicInfo lic = null;
			// The prefix check ignores case, so an uppercase key also counts as a maintenance key.
			if (activationKey.StartsWith("mnttt", StringComparison.InvariantCultureIgnoreCase))
			{
				LicFull currfull = currLic as LicFull;
				if (currfull != null)
				{
					lic = currLic;
					// Maintenance is set to run until five days from today.
					DateTime maintdate = DateTime.Today.AddDays(5);
					_SetMntUntil(currfull, maintdate);
					RuntimeFeedback.SuccessEvent("MNT activation successful.");
				}
				else
				{
					LastError = "Maintenance requires a full license.";
					RuntimeFeedback.ErrorEvent(LastError);
					return false;
				}
			}
			else  if (activationKey.StartsWith("webss", StringComparison.InvariantCultureIgnoreCase))
			{
				lic = currLic;
				lic.WebsLimit = 2;
				_AddLicFeature(lic, LicenseFeature.Webservice);
				RuntimeFeedback.SuccessEvent("WebSvc Connector activation successful.");
			}
            else  if (activationKey.StartsWith("sqlll", StringComparison.InvariantCultureIgnoreCase))
			{
				lic = currLic;
				_AddLicFeature(lic, LicenseFeature.SQLDB);
				RuntimeFeedback.SuccessEvent("SQL-DB Connector activation successful.");
			}
			else
			{
				// non-MNT is always upgrade from demo to full
				lic = _ReplaceLicense<LicFull>(currLic);
				lic.LicenseType = LicenseTypes.Full;
				_CopyCustomerData(fromLic, lic); // from new key-lic, not from oldlic (demo)
				_SetExpiry(lic, new DateTime(2025, 01, 20)); // expiry always initialized when full
                // A full activation starts with 10 users, all of them remaining.
                lic.UserLimit = 10;
                lic.UsersRemaining = 10;
				RuntimeFeedback.SuccessEvent("FULL activation successful.");
			}
			// Every branch that reaches this line ends with one more save, whose result is the
			// activation result.
			return WriteLic();
		}

		internal override bool ActivateOfflineLicense(string unlockKey, string activationKey, out bool isReused,
			LicInfo fromLic) => ActivateLicense(activationKey, out isReused, fromLic);

		/// <summary>
		/// The id is ignored; the code is always the same fixed string.
		/// </summary>
		internal override string GetLicenseCode(byte id = 4) => "TestLicense";

		/// <summary>
		/// Every user passes the check.
		/// </summary>
		internal override bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enable = false)
			=> true;
		internal override bool ExistUserLicense(LicenseModule mod, LicInfo currLic, string username)
			=> throw new NotSupportedException();

		//#######################################################

		private bool _Init()
		{
			try
			{
				_licctx = EntityXMLHandler.LoadEntityXML(_provider, _testlic, ModelSchemaRegistry);
			}
			catch (Exception e)
			{
				// A missing or unreadable file is reported and replaced by an empty context, so
				// the next read creates a fresh demo licence.
				RuntimeFeedback.ErrorEvent("Failed to load license file {0}: {1}", _testlic, e.Message);
				_licctx = new EntityContext(ModelSchemaRegistry);
			}

			_handler = new EntityXMLHandler(_licctx, _provider, _testlic,
				new Version(0, 0, 111, 0), "LicTest");
			
			return true;
		}

		private bool WriteLic()
		{
			try
			{
				// The RUNTIME tag is cleared on the licence schema only while saving and set again
				// afterwards; if saving throws, the tag stays cleared.
				LicInfo.Schema.SetTag(DYNTAGS.RUNTIME, false);
				_handler.SaveChanges(false);
				LicInfo.Schema.SetTag(DYNTAGS.RUNTIME, true);
				return true;
			}
			catch (Exception e)
			{
				LastError = e.Message;
			}
			return false;
		}

		private LicType _ReplaceLicense<LicType>(LicInfo oldLic = null) where LicType : LicInfo
		{
			// The new licence is created published, and customer data is copied from the old
			// licence before the old one is deleted.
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
			LicFull ret = _licctx.GetEntities<LicFull>().FirstOrDefault();
			if (ret != null)
			{
				// The expiry is refreshed from RemainingDays before ReadLic checks Expired; any
				// stored type other than FullMnt or FullDev becomes Full.
				_SetExpiry(ret);
				if ((ret.LicenseType != LicenseTypes.FullMnt) 
					&& (ret.LicenseType != LicenseTypes.FullDev))
					ret.LicenseType = LicenseTypes.Full;
			}
			return ret;
		}

		private LicDemo _GetDemoLicense(EntityContext ctx)
		{
			LicDemo ret = _licctx.GetEntities<LicDemo>().FirstOrDefault();
			if (ret != null)
			{
				_SetExpiry(ret);
				if ((ret.LicenseType != LicenseTypes.DemoDev)) ret.LicenseType = LicenseTypes.Demo;
			}
			return ret;
		}
	
		private static bool _SetExpiry(LicInfo newLic)
		{
			// For example, 3 remaining days read today give an expiry three days ahead; Expired is
			// read after the overload has set it.
			DateTime expiry = DateTime.Today.AddDays(newLic.RemainingDays);
			_SetExpiry(newLic, expiry);

			return newLic.Expired;
		}

		private LicInfo ReadLic()
		{
			LicInfo ret = _licctx.GetEntities<LicInfo>().FirstOrDefault();
			if (ret == null)
			{
				// A missing licence becomes a 30-day demo for 10 users, published and saved at
				// once.
				LicDemo ret2 = _licctx.CreatePrivateEntity<LicDemo>();
				ret2.LicenseType = LicenseTypes.Demo;
				ret2.TrialDays = 30;
                ret2.UserLimit = 10;
                ret2.UsersRemaining = 10;
				_SetExpiry(ret2, DateTime.Today.AddDays(ret2.TrialDays));
				ret2.Publish();
				WriteLic();
			}

			LicFull fullLic = _GetFullLicense(_licctx);  // if lic is provided, test it
			LicDemo demoLic = _GetDemoLicense(_licctx);  // if lic is provided, test it

			if ((fullLic != null) && !fullLic.Expired) ret = fullLic;
			else if ((demoLic != null) && !demoLic.Expired) ret = demoLic;
			else if (fullLic != null) ret = fullLic; // expired full
			else ret = demoLic; // expired demo

			// the license in ctx should be valid, now calculate transient values
			_AddLicFeatures(ret); // does not change ret lic type
			// A successful read clears LastError, including any error left by the save in the
			// creation branch.
			LastError = string.Empty;

			return ret;
		}
	} // LicTest
} // namespace
