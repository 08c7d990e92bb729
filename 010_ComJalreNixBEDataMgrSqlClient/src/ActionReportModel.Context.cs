/*
 * SQL Server variant of the action report context; each constructor only forwards its connection
 * name, string or connection object to the base context.
 */
namespace Com.JalreNix.BE.DataMgr.SqlClient
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;

    public class ActionReportSqlClientEntities : Com.JalreNix.BE.DataMgr.Base.ActionReportEntities
    {
        public ActionReportSqlClientEntities()
            : base("name=ActionReportEntities")
        {
        }

        public ActionReportSqlClientEntities(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// By default the caller, not the context, owns the connection and must dispose it.
        /// </summary>
        public ActionReportSqlClientEntities(System.Data.Entity.Core.EntityClient.EntityConnection connection, bool contextOwnsConnection = false)
            : base(connection, contextOwnsConnection)
        {
        }
    }
}
