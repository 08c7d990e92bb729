/*
 * Configures Entity Framework for SQL Server Compact 4.0 by registering its provider services and
 * choosing a database initializer from the connection string. The two-argument constructor keeps
 * its arguments in static fields, so a later parameterless construction reuses them.
 */
using Com.JalreNix.Base.Settings;
using System;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure.Pluralization;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Entity.SqlServerCompact;
using System.Data.SqlServerCe;
using System.Linq;


namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    public class SqlCeDbConfiguration : DbConfiguration
    {
        private static string DatabaseDirectory = "";
        private static string BaseConnectionString = "";
        /// <summary>
        /// Reuses the values stored by the last two-argument call. Before any such call both are
        /// empty, so only the provider is registered.
        /// </summary>
        public SqlCeDbConfiguration() : this(DatabaseDirectory, BaseConnectionString) { }
        public SqlCeDbConfiguration(string databaseDirectory, string baseConnectionString)
        {
            DatabaseDirectory = databaseDirectory;
            BaseConnectionString = baseConnectionString;
            SetProviderServices("System.Data.SqlServerCe.4.0", SqlCeProviderServices.Instance);
            // This is a substring match checked in order, so a string containing both names gets
            // only the ActionReport initializer, and one containing neither gets no initializer.
            if (BaseConnectionString.Contains("ActionReport"))
            {
                // The initializer receives the database version from the application settings.
                SetDatabaseInitializer<ActionReportEntities>(new ActionReportDBInitializer(Com.JalreNix.Base.Settings.AppStrings.DBVersion));
            }
            else if (BaseConnectionString.Contains("EndUserLicensee"))
            {
                SetDatabaseInitializer<EndUserLicenseeContext>(new EndUserLicenseeDBInitializer());
            }

        }
    }
}
