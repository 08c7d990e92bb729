using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.BE.DataMgr.Base;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    /// <summary>
    /// Brings the report table of an older database file up by one schema version per Update
    /// call. Each version adds its columns of the job table (in the order of the entity class), and
    /// a column the file already has is skipped, so a step that failed half-way can run again.
    /// Errors are thrown to the caller, which then stops the update.
    /// </summary>
    class ActionReportMigrator
    {
        private readonly ActionReportEntities _context;
        private readonly ICfgContext _configCtx;
        private readonly string _productName;
        private readonly Version _productVersion;

        private class Column
        {
            public string Name;
            public string SqlType;
            public bool IsNullable = true;
            public object DefaultValue;
        }

        private static Column Col(string name, string sqlType) { return new Column { Name = name, SqlType = sqlType }; }

        /// <summary>
        /// Version 1 is the first table up to MyScriptProxy_Id; versions without columns here
        /// changed nothing in the job table.
        /// </summary>
        private static readonly Dictionary<int, Column[]> _steps = new Dictionary<int, Column[]>
        {
            { 2, new[] { new Column { Name = ActionReportEntities.OwnerColumn, SqlType = "nvarchar(256)", IsNullable = false, DefaultValue = string.Empty } } },
            { 3, new[] { Col(ActionReportEntities.OutResMsgColumn, "nvarchar(4000)"), Col(ActionReportEntities.RunFlagsColumn, "int"), Col(ActionReportEntities.ReasonColumn, "nvarchar(4000)") } },
            { 4, new[] { Col(ActionReportEntities.AsyncExecColumn, "bit"), Col(ActionReportEntities.OutErrStrColumn, "nvarchar(4000)") } },
            { 5, new[] { Col(ActionReportEntities.SRInstanceColumn, "nvarchar(256)"), Col(ActionReportEntities.SourceIPColumn, "nvarchar(256)") } },
            { 6, new[] { Col(ActionReportEntities.ExecutionSourceColumn, "int") } },
            { 7, new[] { Col(ActionReportEntities.MyQueryIdColumn, "bigint") } },
            { 8, new[] { Col(ActionReportEntities.MyOwnerIdColumn, "bigint") } },
            { 9, new[] { Col(ActionReportEntities.OutResultLinkColumn, "nvarchar(4000)") } },
        };

        public ActionReportMigrator(ActionReportEntities context, ICfgContext configCtx, string productName, Version productVersion)
        {
            _context = context;
            _configCtx = configCtx;
            _productName = productName;
            _productVersion = productVersion;
        }

        /// <summary>
        /// Applies the step to version and returns true; note says what was done (short, it goes
        /// into the UpdateInfo row).
        /// </summary>
        public bool Update(int version, out string note)
        {
            if (version > Com.JalreNix.Base.Settings.AppStrings.DBVersion)
            {
                throw new NotSupportedException(string.Format("Unknown database schema version {0}.", version));
            }

            var table = ActionReportEntities.JobControlTable;
            var existing = _context.Database.SqlQuery<string>(
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table",
                new SqlCeParameter("@table", table)).ToList();

            var added = new List<string>();
            Column[] columns;
            if (_steps.TryGetValue(version, out columns))
            {
                foreach (var column in columns.Where(c => !existing.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
                {
                    _context.AddColumn(table, column.Name, column.SqlType, column.IsNullable, column.DefaultValue);
                    added.Add(column.Name);
                }
            }

            note = added.Count > 0 ? string.Format("V{0}: added {1}", version, string.Join(",", added)) : string.Format("V{0}: no changes", version);
            if (version == 8 && added.Count > 0)
            {
                note += string.Format("; {0} owners set", SetOwnersFromActions());
            }

            Log.DALVIREN.InfoFormat("Schema update of [{0}] to version {1} by {2} {3}: {4}", table, version, _productName, _productVersion, note);
            return true;
        }

        /// <summary>
        /// Reports written before MyOwner_Id existed take the owner of their action, when the
        /// action is still configured; the others stay NULL (read as public).
        /// </summary>
        private int SetOwnersFromActions()
        {
            if (_configCtx?.MyJobCtx == null)
            {
                return 0;
            }

            var table = ActionReportEntities.JobControlTable;
            int count = 0;
            var contextIds = _context.Database.SqlQuery<long>(
                string.Format("SELECT DISTINCT [{0}] FROM [{1}] WHERE [{0}] <> 0", ActionReportEntities.CtxtIdColumn, table)).ToList();
            foreach (var id in contextIds)
            {
                var action = _configCtx.MyJobCtx.GetEntity(ActionContextItem.Schema, id) as BaseOwnedEntity;
                if (action != null)
                {
                    count += _context.Database.ExecuteSqlCommand(
                        string.Format("UPDATE [{0}] SET [{1}] = @owner WHERE [{2}] = @context AND [{1}] IS NULL", table, ActionReportEntities.MyOwnerIdColumn, ActionReportEntities.CtxtIdColumn),
                        new SqlCeParameter("@owner", action.MyOwner_ID),
                        new SqlCeParameter("@context", id));
                }
            }

            return count;
        }
    }
}
