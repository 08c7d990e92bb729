namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>Interface for classes able to save collected changes.</summary>
	public interface ISaveChanges
	{

        /// <summary>
        /// Save all changes that are collected in the context to DB.
        /// </summary>
        /// <returns>
        /// The number of saved entities if succeeded, -1 on error.
        /// </returns>
		long SaveChanges();
	}
}
