using System;

namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>
	/// Interface for classes being able to provide a canonical <see cref="EntityContext" /> ('entities context') and able to save changes into the entities repository.
	/// 
	/// Note: The context type is not generic because it is exclusively used to save the context to the DB independently.
	/// </summary>
	public interface IEntitiesHandler
	{
		/// <summary>
		/// Gets the entities context.
		/// </summary>
		EntityContext GetCtx();
		
		/// <summary>
		/// Saves the entities context.
		/// </summary>
		/// <param name="forcePrimary">If <c>true</c> will always operate on Primary, <c>false</c> will operate on the Secondary when loaded being available.</param>
		/// <returns>
		/// <para>The number of saved entities if succeeded, or <c>-1</c> on error.</para>
		/// </returns>
		long SaveChanges(bool forcePrimary = false);

		/// <summary>
		/// Gets a value indicating whether the context has been loaded from the Secondary DB when designated with <c>true</c> or primary DB when <c>false</c>.
		/// </summary>
		bool IsLoadedFromSecondary { get; }

		/// <summary>
		/// Gets a value indicating whether the context has been loaded from Primary DB when <c>false</c>, or <see cref="IsAllowOfficialResourcesOnly" /> was set to <c>false</c>.
		/// </summary>
		bool IsInofficialBuild { get; }

		/// <summary>
		/// Gets the schema version.
		/// </summary>
		Version GetSchemaVersion();

		/// <summary>
		/// Gets the application version that was stored in DB.
		/// </summary>
		Version GetAppVersion();

		/// <summary>
		/// Gets the product name that was stored in DB.
		/// </summary>
		string GetProductName();
	}
}
