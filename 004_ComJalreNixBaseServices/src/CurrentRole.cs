/*
 * LicFeatures keeps a list of LicenseFeature enum values that can be built from, and written back
 * to, a comma-separated feature string. RoleCache stores CurrentRoles per owner in a SlotCache
 * whose expiry depends on whether the roles are valid. Each lookup and store also updates PerfMon
 * counters: cache size, hit and miss counts, miss percentage, and a moving average of role
 * detection time.
 */
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.Services
{
	public class LicFeatures
	{
		private List<LicenseFeature> _myFeatures = new List<LicenseFeature>();

		/// <summary>
		/// Null, empty or whitespace-only input gives an empty feature set; anything else is parsed
		/// token by token.
		/// </summary>
		public static LicFeatures Create(string featureString = "")
		{
			LicFeatures res = new LicFeatures();
			if (!string.IsNullOrWhiteSpace(featureString))
				res._FromFeatureString(featureString);
			return res;
		}
		public string AsFeatureString()
		{
			return _ToFeatureString();
		}
		/// <summary>
		/// Add and Remove return the same instance so calls can be chained; Add skips a feature
		/// that is already present.
		/// </summary>
		public LicFeatures Add(LicenseFeature toAdd)
		{
			if (!HasFeature(toAdd))
				_myFeatures.Add(toAdd);
			return this;
		}
		public LicFeatures Remove(LicenseFeature toRemove)
		{
			if (HasFeature(toRemove))
				_myFeatures.Remove(toRemove);
			return this;
		}
		public bool HasFeature(LicenseFeature feature)
		{
			return _myFeatures.Contains(feature);
		}

		private void _FromFeatureString(string features)
		{
			foreach (var feat in IDList.FromDisplayList(features))
			{
				LicenseFeature parsed;
				// Tokens that do not parse are reported by a debug assertion and skipped. Unlike
				// Add, this loop does not check for duplicates. Enum.TryParse also accepts numeric
				// text.
				if (Enum.TryParse(feat, out parsed))
					_myFeatures.Add(parsed);
				else
					Log.DALVIREN.DbgAssertFormat("Invalid LicenseFeature '{0}' in {1}", feat, features);
			}
		}

		private string _ToFeatureString()
		{
			List<string> names = new List<string>();
			foreach (var myfeature in _myFeatures)
			{
				var name = myfeature.ToString();
				names.Add(name);
			}
			// Names are joined in list order with no spaces, so two features give "First,Second".
			return string.Join(",", names);
		}
	}

	public class RoleCache : IRoleCache
	{
		private SlotCache<CurrentRoles> _impl;

		public RoleCache(long validsecs, long invalidsecs)
		{
			ValidSecs = validsecs;
			InvalidSecs = invalidsecs;
			_impl = new SlotCache<CurrentRoles>("WebAPI RoleCache");
		}

		public long ValidSecs { get; }
		public long InvalidSecs { get; }
		private static AverageEMA _RoleDetectionAvg = new AverageEMA(0.3);

		public CurrentRoles TryGet(string owner)
		{
			PerfMon.ValvaNex.RoleCacheCount.Set(_impl.Count);
			SlotElement<CurrentRoles> entry = _impl.GetSlotElement(owner);
			// Inc(bool) counts a miss only when no entry was found.
			PerfMon.ValvaNex.RoleCacheMissesPerc.Inc(entry == null);
			if (entry == null)
			{
				PerfMon.ValvaNex.RoleCacheMissesCount.Inc();
				return null;
			}
			PerfMon.ValvaNex.RoleCacheHitsCount.Inc();
			return entry.Instance;
		}

		/// <summary>
		/// The ms value goes into the average even when the roles are not cached. With ValidSecs 60
		/// and InvalidSecs 0, valid roles are cached for 60 seconds and invalid ones are not stored
		/// at all.
		/// </summary>
		public void Set(string owner, CurrentRoles roles, int ms = 0)
		{
			PerfMon.ValvaNex.RoleDetectionAvg.Set(_RoleDetectionAvg.AddValue(ms));
			var secs = 0L;
			if (roles.IsValid() && ValidSecs > 0)
				secs = ValidSecs;
			if (!roles.IsValid() && InvalidSecs > 0)
				secs = InvalidSecs;
			if (secs > 0)
				_impl.SetSlotElement(owner, roles, TimeSpan.FromSeconds(secs));
		}
	}
}
