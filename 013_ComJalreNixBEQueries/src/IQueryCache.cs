using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;


namespace Com.JalreNix.BE.Queries
{ 
	// watches some mechanism to detect value changes on a queries provider,
	// and then refreshs the query cache item
	public interface ICacheProvider
	{
		// the already instantiated items, if any
		ICItem CachedItems { get; }
	}

	// implemented by a service to support cache refresh
	public interface ICacheRefresher
	{
		// refresh the specified cached query in any case.
		// does nothing for impossible cache updates, e.g. interactive queries
		void NotifyQueryChanged(ISelection sel, bool force=false);
	}
}
