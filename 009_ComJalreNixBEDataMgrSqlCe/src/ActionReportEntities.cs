/*
 * Entity Framework context for a SQL Server Compact database, derived from the shared action
 * report context, plus the raw SQL helpers that the database initializer uses to build and upgrade
 * its schema. Table and column names are not typed as literals but read from the model's property
 * names through PropertyMapper, so the DDL follows any renamed property. The helpers create the
 * job control and app config tables, add columns, rename tables and insert app config rows, each
 * running SQL directly through Database and logging what it changed. CreateAppConfigTable depends
 * on AddAppConfigRow, so the table and its key must exist before version rows are seeded.
 */
using Com.JalreNix.BE.DataMgr.Base;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.Settings;
using System;
using System.Data.SqlServerCe;
using System.Linq;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    /// <summary>
    /// Points Entity Framework at SqlCeDbConfiguration for this context instead of the default
    /// configuration.
    /// </summary>
    [System.Data.Entity.DbConfigurationTypeAttribute(typeof(SqlCeDbConfiguration))]
    public class ActionReportEntities : Com.JalreNix.BE.DataMgr.Base.ActionReportEntities
    {
        /// <summary>
        /// The "name=" form makes Entity Framework take the connection string from the
        /// application's configuration file.
        /// </summary>
        public ActionReportEntities() : base("name=ActionReportEntities")
        {
        }

        /// <summary>
        /// Create ActionReport EF from "Setup Wizzard" - use "Data Source=..." to instatiate
        /// </summary>
        /// <param name="connectionString"></param>
        public ActionReportEntities(string connectionString) : base(connectionString)
        {
        }


        /// <summary>
        /// With contextOwnsConnection false, disposing the context leaves the passed connection
        /// open for its owner.
        /// </summary>
        public ActionReportEntities(System.Data.Entity.Core.EntityClient.EntityConnection connection, bool contextOwnsConnection = false) : base(connection, contextOwnsConnection)
        {
        }


        #region TABLES
        // Rename called in Database initializer after fixed version..
        internal static readonly string AppConfigTable = PropertyMapper<ActionReportEntities>.PropertyName(x => x.BaseEntities_AppConfigSet);
        /// <summary>
        /// Both table names are the set property names rather than the entity type names; the
        /// initializer renames tables named after the types to these.
        /// </summary>
        internal static readonly string JobControlTable = PropertyMapper<ActionReportEntities>.PropertyName(x => x.BaseEntities_JobControlSet);
        #endregion

        #region APPCONFIG
        /// <summary>
        /// IdColumn, DspNameColumn, CommentColumn, CreatedColumn and ChangedColumn are read from
        /// the app config entity but also name the matching columns of the job control table.
        /// </summary>
        internal static readonly string IdColumn = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.Id);

        internal static readonly string CfgTypeColumn = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.CfgType);

        internal static readonly string CfgVal1Column = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.CfgValue1);

        internal static readonly string CfgVal2Column = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.CfgValue2);

        internal static readonly string ChangedColumn = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.LastChanged);

        internal static readonly string CreatedColumn = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.Created);

        internal static readonly string DspNameColumn = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.DisplayName);

        internal static readonly string CommentColumn = PropertyMapper<BaseEntities_AppConfig>.PropertyName(x => x.Comment);

        #endregion

        #region JOB
        /// <summary>
        /// Each field holds the property name of the job control entity, used as the column name in
        /// CreateJobControlTable.
        /// </summary>
        internal static readonly string AsyncExecColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.AsyncExec);

        internal static readonly string InParamsColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.InParams);

        internal static readonly string InTargetColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.InTarget);

        internal static readonly string InUserColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.InUser);

        internal static readonly string IsErrorColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.IsError);

        internal static readonly string CtxtIdColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.MyContext_Id);

        internal static readonly string ScrProxyIdColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.MyScriptProxy_Id);

        internal static readonly string TargetIdColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.MyUsedTarget_Id);

        internal static readonly string CredIdColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.MyUsedUserCredentials_Id);

        internal static readonly string OutErrStrColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutErrorString);

        internal static readonly string OutMetaRepColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutMetaReport);

        internal static readonly string OutNumErrColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutNumErrors);

        internal static readonly string OutRepStrColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutReportString);

        internal static readonly string OutResMsgColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutResultMessage);

        internal static readonly string OutRuntimeColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutRuntime);

        internal static readonly string OutPsObjsColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutSerializedPSObjects);

        internal static readonly string OwnerColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.Owner);

        internal static readonly string ReasonColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.Reason);

        internal static readonly string RunFlagsColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.RunFlags);

        internal static readonly string StartUTCColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.StartUTC);

        internal static readonly string TagNamesColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.TagNames);

        internal static readonly string SRInstanceColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.SRInstance);

        internal static readonly string SourceIPColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.SourceIP);

        internal static readonly string MyQueryIdColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.MyQuery_Id);

        internal static readonly string MyOwnerIdColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.MyOwner_Id);

        internal static readonly string ExecutionSourceColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.ExecutionSource);

        internal static readonly string OutResultLinkColumn = PropertyMapper<BaseEntities_JobControl>.PropertyName(x => x.OutResultLink);

        #endregion

        #region Add / rename / alter for V3

        /// <summary>
        /// Builds "ALTER TABLE table ADD column type" with NULL or NOT NULL and an optional
        /// DEFAULT; table, column and type go in as given, without brackets. Example: ("T", "C",
        /// "int", false, 5) gives "ALTER TABLE T ADD C int NOT NULL DEFAULT '5'". The returned
        /// count comes from SaveChanges, so it counts pending tracked entity changes, not the DDL.
        /// </summary>
        internal int AddColumn(
                        string table,
                        string column,
                        string sqlDataType,
                        bool isNullable = true,
                        Object defaultValue = null)
        {
            var query = string.Format("ALTER TABLE {0} ADD {1} {2}",table, column, sqlDataType);
            try
            {
                if (isNullable)
                {
                    query = string.Format("{0} NULL", query);
                }
                else
                {
                    query = string.Format("{0} NOT NULL", query);
                }

                if (defaultValue != null)
                {
                    // Single quotes are doubled so the value stays inside its literal, e.g. "it's"
                    // becomes N'it''s'; other types use ToString, which follows the current
                    // culture.
                    var defaultText = defaultValue.ToString().Replace("'", "''");
                    if (defaultValue is string)
                        query = string.Format("{0} DEFAULT N'{1}'", query, defaultText);
                    else
                        query = string.Format("{0} DEFAULT '{1}'", query, defaultText);
                }

                Database.ExecuteSqlCommand(query);
                var result = SaveChanges();

                Log.DALVIREN.InfoFormat("Add column '{0}' to TABLE [{1}]", column, table);

                return result;
            }
            catch (Exception exception)
            {
                // Every failure is rethrown with the query text, keeping the original exception as
                // the inner one.
                throw new Exception(string.Format("SQL query failed. ({0})", query), exception);
            }
        }

        /// <summary>
        /// Adds a row only when no row with this CfgType exists; returns -1 when one is found,
        /// otherwise the SaveChanges count, which includes the new row and any other pending
        /// changes.
        /// </summary>
        internal int AddAppConfigRow( string cfgType,
                                      string displayName,
                                      string cfgValue1 = null, 
                                      long? cfgValue2 = null, 
                                      string comment = null)
        {
            var result = -1;
            // Index 1 appears twice: it is both the selected column and the filter, so the query
            // returns cfgType once per matching row.
            var sql = string.Format("SELECT {1} FROM {0} WHERE {1} = @cfgType",
                                    AppConfigTable,
                                    CfgTypeColumn);
            // A null cfgType is sent as DBNull so the parameter still carries a value.
            var config = Database.SqlQuery<string>(sql, new SqlCeParameter("@cfgType", (object)cfgType ?? DBNull.Value));

            // Contains enumerates the query and runs it against the database; an empty result
            // means the type is new.
            if (config != null && !config.Contains(cfgType))
            {
                // Created and LastChanged share one UTC timestamp, so a new row starts with equal
                // values.
                var now = DateTime.UtcNow;
                var cfg = new BaseEntities_AppConfig
                {
                    CfgType = cfgType,
                    CfgValue1 = cfgValue1,
                    CfgValue2 = cfgValue2,
                    Comment = comment,
                    Created = now,
                    LastChanged = now,
                    DisplayName = displayName,
                };
                BaseEntities_AppConfigSet.Add(cfg);
                result = SaveChanges();
            }

            return result;
        }

        /// <summary>
        /// Formats a value for inline SQL: strings become N'...' with quotes doubled ("a'b" gives
        /// N'a''b'), null becomes the text NULL, and any other object is returned unchanged.
        /// </summary>
        internal static object InsertNullable(object obj)
        {
            if (obj is string) return string.Format("N'{0}'", ((string)obj).Replace("'", "''"));
            if (obj != null ) return obj;

            return "NULL";
        }


        #region Create table statements
        /// <summary>
        /// Creates the job control table with a 1,1 identity key, then adds the primary key as a
        /// separate named constraint; the returned value comes from the constraint statement.
        /// </summary>
        internal int CreateJobControlTable()
        {
            var sql = "CREATE TABLE [" + JobControlTable + @"] (
                [" + IdColumn + @"] bigint IDENTITY(1,1) NOT NULL,
                [" + IsErrorColumn + @"] bit NOT NULL,
                [" + StartUTCColumn + @"] datetime NOT NULL,
                [" + InParamsColumn + @"] nvarchar(4000) NOT NULL,
                [" + InTargetColumn + @"] nvarchar(4000) NOT NULL,
                [" + InUserColumn + @"] nvarchar(4000) NOT NULL,
                [" + CtxtIdColumn + @"] bigint NOT NULL,
                [" + TargetIdColumn + @"] bigint NULL,
                [" + CredIdColumn + @"] bigint NULL,
                [" + DspNameColumn + @"] nvarchar(256) NULL,
                [" + CommentColumn + @"] nvarchar(256) NULL,
                [" + CreatedColumn + @"] datetime NULL,
                [" + ChangedColumn + @"] datetime NULL,
                [" + OutRuntimeColumn + @"] int NOT NULL,
                [" + OutNumErrColumn + @"] bigint NOT NULL,
                [" + OutRepStrColumn + @"] ntext NOT NULL,
                [" + OutPsObjsColumn + @"] nvarchar(4000) NULL,
                [" + TagNamesColumn + @"] nvarchar(4000) NULL,
                [" + OutMetaRepColumn + @"] ntext NULL,
                [" + ScrProxyIdColumn + @"] bigint NOT NULL,
                [" + OwnerColumn + @"] nvarchar(256) NOT NULL,
                [" + OutResMsgColumn + @"] nvarchar(4000) NULL,
                [" + RunFlagsColumn + @"] int NULL,
                [" + ReasonColumn + @"] nvarchar(4000) NULL,
                [" + AsyncExecColumn + @"] bit NULL,
                [" + OutErrStrColumn + @"] nvarchar(4000) NULL,
			    [" + SRInstanceColumn + @"] nvarchar(256) NULL,
			    [" + SourceIPColumn + @"] nvarchar(256) NULL,
			    [" + MyOwnerIdColumn + @"] bigint NULL,
			    [" + MyQueryIdColumn + @"] bigint NULL,
                [" + ExecutionSourceColumn + @"] int NULL,
                [" + OutResultLinkColumn + @"] nvarchar(4000) NULL
                );";

            Database.ExecuteSqlCommand(sql); // now create

            // Names the constraint PK_BaseEntities_JobControl whatever JobControlTable resolves
            // to.
            sql = string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [PK_BaseEntities_JobControl] PRIMARY KEY ([{1}])", JobControlTable, IdColumn);
            var result = Database.ExecuteSqlCommand(sql); // now SET PrimaryKey

            Log.DALVIREN.InfoFormat("DataBaseInit: Create Table [{0}]", JobControlTable);

            return result;
        }

        /// <summary>
        /// Same create-then-key sequence for the app config table, followed by seeding the schema
        /// version rows.
        /// </summary>
        internal int CreateAppConfigTable()
        {
            // Comment is a fixed-length nchar(100), so stored comments are padded with spaces to
            // 100 characters.
            var sql = "CREATE TABLE [" + AppConfigTable + @"] (
                [" + IdColumn + @"] bigint IDENTITY (1,1) NOT NULL,
                [" + CfgTypeColumn + @"] nvarchar(100) NOT NULL,
                [" + CfgVal1Column + @"] nvarchar(100) NULL,
                [" + CfgVal2Column + @"] bigint NULL,
                [" + ChangedColumn + @"] datetime NOT NULL,
                [" + CreatedColumn + @"] datetime NOT NULL,
                [" + DspNameColumn + @"] nvarchar(100) NOT NULL,
                [" + CommentColumn + @"] nchar(100) NULL
                )";


            Database.ExecuteSqlCommand(sql); // now create

            sql = string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [PK_BaseEntities_AppConfig] PRIMARY KEY ([{1}])", AppConfigTable, IdColumn);
            var result = Database.ExecuteSqlCommand(sql); // now SET PrimaryKey

            // Seeding runs after the key is set; AddAppConfigRow skips types already present, so
            // later calls from the initializer, with their "Initialize" comments, add nothing to a
            // table created here.
            AddAppConfigRow(AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION,
                            AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION, 
                            AppStrings.DBVersion.ToString(),
                            comment:"Database Schema Version");
            AddAppConfigRow(AppConfigHelper.APPCFG_TYPE_SCHEMAVERSIONMIN,
                            AppConfigHelper.APPCFG_TYPE_SCHEMAVERSIONMIN,
                            AppStrings.DBMinVersion.ToString(),
                            comment:"Database Minimum Schema Version");

            Log.DALVIREN.InfoFormat("DataBaseInit: Create Table [{0}]", AppConfigTable);

            return result;
        }

        /// <summary>
        /// Runs sp_rename with both names in single quotes, their quotes doubled; a null name
        /// becomes an empty string in the statement. The log entry is written only after the
        /// statement succeeds, since a failure throws first.
        /// </summary>
        internal int RenameTable(string prevName, string newName)
        {
            var sql = string.Format("sp_rename '{0}','{1}'",
                                    prevName == null ? null : prevName.Replace("'", "''"),
                                    newName == null ? null : newName.Replace("'", "''"));
            var result = Database.ExecuteSqlCommand(sql);
            Log.DALVIREN.InfoFormat("DataBaseInit: Rename Table [{0}] to [{1}]", prevName, newName);

            return result;
        }

        #endregion

        #endregion
    }
}
