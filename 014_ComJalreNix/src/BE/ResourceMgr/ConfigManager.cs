/*
 * Declares small contracts for completing, fetching and saving job configuration, plus a
 * three-value registry type enum.
 */
using Com.JalreNix.Base.Services;

namespace Com.JalreNix.BE.ResourceMgr
{
	internal interface IConfigCompleter
	{
		void CompleteSlaveConfig(IJobConfig newConfig, IJobConfig prevConfig);
	}

	internal interface IConfigProvider
	{
		CurrentConfig GetCurrentConfig();
	}

	public interface IConfigSaver
	{
		void RequestSaving();
	}

	public enum RegistryType
	{
		User = 0,
		EndUser = 1,
		Action = 2
	}
}
