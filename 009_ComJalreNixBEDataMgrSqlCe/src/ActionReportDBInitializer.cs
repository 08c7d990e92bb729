/*
 * Checks and prepares the SQL Server Compact schema for the action report context when Entity
 * Framework runs this initializer. InitializeDatabase wraps InitDb, which lists the existing
 * tables, renames tables still named after the entity types to the set-property names, creates the
 * config and job tables when they are missing, and records schema version rows through the
 * context's helpers. On failure a shared handler may repair the database and trigger a full retry;
 * otherwise the error is logged, reported to the static event logger if one is set, and rethrown.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Com.JalreNix.Base.Services;
using Com.JalreNix.BE.DataMgr.Base;
using Com.JalreNix.BE.DataMgr.SqlClient;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.Settings;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    class ActionReportDBInitializer : IDatabaseInitializer<ActionReportEntities>
    {
        /// <summary>
        /// Static, so one logger is shared by every initializer instance; leaving it null turns off
        /// event log reporting.
        /// </summary>
        public static ServiceEventLogger EventLogger { get; set; }

        private readonly object _lockThis = new object();

        public ActionReportDBInitializer(int version)
        {
            _version = version;
        }

        private readonly int _version;

        /// <summary>
        /// sql is passed by ref so InitializeDatabase can put the query text into its error
        /// messages; only the table listing query is stored here.
        /// </summary>
        private void InitDb(ActionReportEntities context, ref string sql)
        {
            sql = string.Format("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES");
            var tableCollection = context.Database.SqlQuery<string>(sql);

            if (tableCollection != null)
            {
                var name = typeof(BaseEntities_AppConfig).Name;
                // Each Contains enumerates the raw query and runs it again, so the check below
                // sees the result of the rename and does not create a second table.
                if (tableCollection.Contains(name))
                {
                    // Rename to new name if prev ecaction was done..
                    context.RenameTable(name, ActionReportEntities.AppConfigTable);
                }

                if (!tableCollection.Contains(ActionReportEntities.AppConfigTable))
                {
                    context.CreateAppConfigTable();
                }


                name = typeof(BaseEntities_JobControl).Name;
                if (tableCollection.Contains(name))
                {
                    // Rename to new name if prev ecaction was done..
                    context.RenameTable(name, ActionReportEntities.JobControlTable);
                }

                if (!tableCollection.Contains(ActionReportEntities.JobControlTable))
                {
                    context.CreateJobControlTable();
                }
            }

            else
            {
                Log.DALVIREN.ErrorFormat("Validate database schema failed. Tables not found. {0};", sql);
                Log.DALVIREN.Info("Create tables...");

                context.CreateAppConfigTable();
                context.CreateJobControlTable();
            }

            // AddAppConfigRow inserts only when no row of that type exists, so reruns and freshly
            // created tables, which are already seeded, keep one row per type. The minimum row is
            // added only when the constructor version reaches DBMinVersion: with minimum 2,
            // version 3 adds both rows and version 1 adds only the first.
            context.AddAppConfigRow( AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION,
                                     AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION, 
                                     AppStrings.DBVersion.ToString(),
                                     comment: "Initialize");
            if (_version >= AppStrings.DBMinVersion)
                context.AddAppConfigRow( AppConfigHelper.APPCFG_TYPE_SCHEMAVERSIONMIN,
                                         AppConfigHelper.APPCFG_TYPE_SCHEMAVERSIONMIN, 
                                         AppStrings.DBMinVersion.ToString(),
                                         comment: "Initialize");
        }

        public void InitializeDatabase(ActionReportEntities context)
        {
            var sql = String.Empty;
            try
            {
                InitDb(context, ref sql);
            }
            catch (Exception ex)
            {
                // Each true result from the handler starts another complete attempt with the same
                // context, so renames and rows already done are found by the checks on the next
                // pass.
                if (ActionReportMgr.HandleDbCeError(context, ex))
                {
                    InitializeDatabase(context);
                }
                else
                {
                    Log.DALVIREN.ErrorFormat(ex, "Validate database schema failed. Error at script execution: {0}", sql);
                    if (EventLogger != null)
                        EventLogger.ELocalDatabaseError(ex, "", string.Format("Validate database schema failed. Error at script execution: {0}", sql));

                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
            }
        }
    }
}
