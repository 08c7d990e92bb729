/*
 * Reads and writes run-flag arrays, where element 0 is the wait time in seconds and element 1 is a
 * bit field. Read helpers return 0 or false when the array is null or too short. Set helpers
 * change the array in place when element 1 exists, and otherwise return a new two-element array.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System;

namespace Com.JalreNix.Base.Services
{
	/// <summary>
	/// Helper to take runflags apart.
	/// </summary>
	public static class RunFlagsHelper
	{
		public static readonly int RUNFLAGS_WAITTIME = 0; //Run[0] WaitTime (Seconds)
		public static readonly int RUNFLAGS_FLAGS = 1; //Run[1] Flags (bitfield)
		public static readonly int RUNFLAGS_STAGEMODEMASK = 1; //Run[1] mask 0000 0001 to extract stage mode (bit0 = 1)
		public static readonly int RUNFLAGS_ISQUERYMASK = 2; //Run[1] mask 0000 0010 to extract query mode (bit1 = 2)
		public static readonly int RUNFLAGS_ISLOCALMASK = 4; //Run[1] mask 0000 0100 to extract execution location on backend (bit2 = 4)
		public static readonly int RUNFLAGS_DELEGATEDMASK = 0x1000_0000; // 268435456 delegated
		public static readonly int RUNFLAGS_NONINTERACTIVEMASK = 0x2000_0000; // 536870912 non-interactive
		public static readonly int RUNFLAGS_SCHEDULEDMASK = 0x4000_0000; // 1073741824 scheduled


		public static bool hasRunflags(int[] runFlags)
		{
			return (runFlags != null) && (runFlags.Length > 0);
		}

		public static bool hasFlags(int[] runFlags)
		{
			return (runFlags != null) && (runFlags.Length > RUNFLAGS_FLAGS);
		}

		public static int getWaitTime(this int[] runFlags)
		{
			return (hasRunflags(runFlags) ? runFlags[RUNFLAGS_WAITTIME] : 0);
		}

		public static int getFlags(this int[] runFlags)
		{
			return (hasFlags(runFlags) ? runFlags[RUNFLAGS_FLAGS] : 0);
		}

		public static bool isFlagSet(int[] runFlags, int flagmask)
		{
			// All bits of the mask must be set for a match, not just one of them.
			return hasFlags(runFlags) && ((runFlags[RUNFLAGS_FLAGS] & flagmask) == flagmask);
		}

		/// <summary>
		/// Example: {5} with ISLOCAL set becomes a new array {5, 4}. Clearing a flag on an array
		/// that is too short returns that input unchanged, so null stays null.
		/// </summary>
		public static int[] setFlag(int[] runFlags, int flagmask, Boolean value = true)
		{
			if (hasFlags(runFlags))
			{
				int flags = getFlags(runFlags);
				if (value)
					flags = flags | flagmask;
				else if ((flags & flagmask) == flagmask)
					flags = flags - flagmask;
				runFlags[RUNFLAGS_FLAGS] = flags;
				return runFlags;
			}
			else
				return (value ? new int[] { getWaitTime(runFlags), flagmask } : runFlags);
		}

		public static bool isStageMode(int[] runFlags)
		{
			return isFlagSet(runFlags, RUNFLAGS_STAGEMODEMASK);
		}

		public static bool isQueryExec(this int[] runFlags)
		{
			return isFlagSet(runFlags, RUNFLAGS_ISQUERYMASK);
		}

		public static int[] setQueryExec(int[] runFlags, bool value)
		{
			return setFlag(runFlags, RUNFLAGS_ISQUERYMASK, value);
		}

		public static bool isLocalExec(int[] runFlags)
		{
			return isFlagSet(runFlags, RUNFLAGS_ISLOCALMASK);
		}

		public static int[] setLocalExec(this int[] runFlags, bool value)
		{
			return setFlag(runFlags, RUNFLAGS_ISLOCALMASK, value);
		}

		public static bool isNonInteractive(int[] runFlags)
		{
			return isFlagSet(runFlags, RUNFLAGS_NONINTERACTIVEMASK);
		}

		public static bool isDelegated(int[] runFlags)
		{
			return isFlagSet(runFlags, RUNFLAGS_DELEGATEDMASK);
		}

		public static bool isScheduled(int[] runFlags)
		{
			return isFlagSet(runFlags, RUNFLAGS_SCHEDULEDMASK);
		}

		/// <summary>
		/// Keeps the wait time but replaces every other flag with the non-interactive bit alone.
		/// </summary>
		public static int[] InitFlagsNonInteractive(int[] runFlags = null)
		{
			return new int[] { getWaitTime(runFlags), RUNFLAGS_NONINTERACTIVEMASK };
		}

		public static int[] InitFlagsScheduled()
		{
			return new int[] { 0, RUNFLAGS_SCHEDULEDMASK };
		}

		/// <summary>
		/// Delegated takes priority over stage mode, and all other flags are dropped. For example,
		/// {30, 3} gives {30, 1} with the defaults, and {30, 0x1000_0000} when delegated.
		/// </summary>
		public static int[] InitFlagsInteractive(int[] runFlags, Boolean delegated = false, Boolean allowStaged = true)
		{
			int[] res = new int[] { getWaitTime(runFlags), 0 };
			int flags = 0;
			if (delegated)
				flags += RUNFLAGS_DELEGATEDMASK;
			else if (allowStaged && isStageMode(runFlags))
				flags += RUNFLAGS_STAGEMODEMASK;
			res[RUNFLAGS_FLAGS] = flags;
			return res;
		}
	}
}
