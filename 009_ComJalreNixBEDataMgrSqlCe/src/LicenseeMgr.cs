/*
 * Keeps a SQL Server Compact file of licensee records, each keyed by an item string and carrying
 * an enabled flag, an enable counter and timestamps. It exposes them through registry-style add,
 * check, enable, disable and count calls. The constructor builds two protected connection strings
 * from the item's password, but only when maxCount is positive: a plain provider string for
 * creating the file and an Entity Framework string with model metadata. Each read or write goes
 * through DoQuery, which takes a static lock, opens a context over a lazily created
 * EntityConnection, runs a private worker and turns failures into -1, false or null. Reset deletes
 * and recreates the database file, then runs the initial feeding.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Security;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Logging;
using Item = System.String;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    /// <summary>
    /// Implements both registry interfaces over Item, which is an alias for string, so every item
    /// is a licensee name.
    /// </summary>
    public class LicenseeMgr : IDisposable, IRegistryDisableable<Item>, IRegistry<Item>
    {
        #region Private, Vars, Const, Inits

        private static readonly string _dBMeta = "res://*/EndUserLicenseeModel.csdl|res://*/EndUserLicenseeModel.ssdl|res://*/EndUserLicenseeModel.msl";
        private static readonly string _dBProvider = "System.Data.SqlServerCe.4.0";
        private static readonly string _dBFileMode = "Read Write";
        /// <summary>
        /// Fallback password, used only when the supplied key converts to a null or empty string.
        /// </summary>
        private static readonly string _dbDefaultPwd = "<DB_DEFAULT_PASSWORD>";

        /// <summary>
        /// Apart from being returned by GetMaximumCount, this only acts as a switch here: zero or
        /// less leaves the paths and connection strings unset, and DoQuery skips the database.
        /// </summary>
        private readonly int _maxCount;
        private readonly SecureString _metaConnectionString;
        private readonly SecureString _connectionString;
        /// <summary>
        /// Created on the first CreateDbContext call without an explicit connection, then shared by
        /// every later context until Dispose.
        /// </summary>
        private EntityConnection _entityConnection;
        private readonly ServiceEventLogger _eventLogger;

        internal const uint STG_E_MEDIUMFULL = 0x80030070;
        internal const int SSCE_M_FILENOTFOUND = 25046;
        internal const int SSCE_M_DATABASETOOBIG = 25104;

        /// <summary>
        /// Static, so it serialises queries across all LicenseeMgr instances in the process, which
        /// also keeps concurrent calls from each creating _entityConnection.
        /// </summary>
        private static readonly object _lockThis = new object();


        #endregion

        #region Properties

        private string DbFolderPath { get; }
        private string DbFilePath { get; }

        #endregion

        #region Private Methods

        /// <summary>
        /// With meta true, the SQL CE string is wrapped in an EntityConnectionStringBuilder with
        /// model metadata and provider name for EF contexts; with false, the raw provider string is
        /// returned, which is what SqlCeEngine needs. MaxDatabaseSize is in megabytes, 128 by
        /// default. The password passes through ordinary strings while the result is built.
        /// </summary>
        private SecureString GetConnectionString(SecureString key, bool meta = true, int dbMaxSize = 128, string dbFilePath = null)
        {
            // Falls back to DbFilePath, which is itself null when the constructor got maxCount of
            // zero or less.
            if (string.IsNullOrEmpty(dbFilePath))
            {
                dbFilePath = DbFilePath;
            }

            var sqlCeCSb = new SqlCeConnectionStringBuilder
            {
                DataSource = dbFilePath,
                FileMode = _dBFileMode,
                MaxDatabaseSize = dbMaxSize,
                Password = key.SecureStringToString()
            };
            if (string.IsNullOrEmpty(sqlCeCSb.Password))
            {
                sqlCeCSb.Password = _dbDefaultPwd;
            }

            return meta ? new EntityConnectionStringBuilder
            {
                Metadata = _dBMeta,
                Provider = _dBProvider,
                ProviderConnectionString = sqlCeCSb.ConnectionString
            }.ConnectionString.StringToSecureString()
            : sqlCeCSb.ConnectionString.StringToSecureString();
        }
        
        /// <summary>
        /// Returns null instead of throwing when anything fails, after logging to both the log and
        /// the event logger; DoQuery treats a null context as a failed query.
        /// </summary>
        private EndUserLicenseeContext CreateDbContext(EntityConnection connection = null)
        {
            EndUserLicenseeContext dbContext = null;
            try
            {
                if (connection == null)
                {
                    if (_entityConnection == null)
                    {
                        _entityConnection = new EntityConnection(_metaConnectionString.SecureStringToString());
                    }
                    connection = _entityConnection;
                }
                
                // A broken connection is closed so it returns to the Closed state and can be
                // opened again; a context over a broken connection cannot run queries.
                if (connection.State == System.Data.ConnectionState.Broken)
                {
                    Log.DALVIREN.WarnFormat("EntityConnection is broken. Closing connection. {0}", connection.Database);
                    connection.Close();
                    Log.DALVIREN.WarnFormat("Closed connection to {0}", connection.Database);
                }

                dbContext = new EndUserLicenseeContext(connection);
            }
            catch (Exception ex)
            {
                Log.DALVIREN.Error(ex, "Failed to open EndUser license repository.");
                _eventLogger?.ELicense("Failed to open EndUser license repository", ex);
            }

            return dbContext;
        }
        
        #endregion

        #region Constructors

        /// <summary>
        /// Create new entity to store a record (Database, SP).
        /// </summary>
        public LicenseeMgr(string dbFolderPath, string dbFilename, CItem item, int maxCount = 0, ServiceEventLogger eventLogger = null)
        {
            _eventLogger = eventLogger;
            _maxCount = maxCount;

            // With maxCount of zero or less, DbFolderPath, DbFilePath and both connection strings
            // stay null.
            if (maxCount > 0)
            {
                DbFolderPath = dbFolderPath;
                DbFilePath = Path.Combine(DbFolderPath, dbFilename);
                // The same password feeds both forms: the provider form for creating the file, the
                // metadata form for EF contexts.
                _connectionString = GetConnectionString(item.Password, false);
                _metaConnectionString = GetConnectionString(item.Password);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Uses the password in item to create the new file and returns true only if the initial
        /// feeding succeeds. Later queries still connect with the strings built in the constructor.
        /// </summary>
        public bool Reset(CItem item)
        {
            return CreateDatabase(item);
        }


        // generic operations
        public EndUserLicensee Get(string item)
        {
            // Null when no record matches, when maxCount is zero or less, or when the query fails.
            return DoQuery(GetOne, item) as EndUserLicensee;
        }

        public List<EndUserLicensee> Get()
        {
            return DoQuery(Get) as List<EndUserLicensee>;
        }

        public int Add(IEnumerable<EndUserLicensee> licensees)
        {
            // Returns the number of rows SaveChanges wrote, or -1 on failure.
            return (int)DoQuery(Add, licensees, typeof(int));
        }

        public int Add(EndUserLicensee licensee)
        {
            return (int)DoQuery(Add, licensee, typeof(int));
        }

        public int GetCountEnabled()
        {
            // Passing true makes GetCount count only records whose Enabled is true.
            return (int)DoQuery(GetCount, true, typeof(int));
        }
        
        private List<EndUserLicensee> Get(EndUserLicenseeContext context, object query)
        {
            // The query argument is ignored; every record is loaded.
            return context.EndUserLicenseeSet.ToList();
        }

        private EndUserLicensee GetOne(EndUserLicenseeContext context, object item)
        {
            if (item is string)
            {
                // A probe record with only Item set supplies the match filter through
                // ItemEquals().
                var licensee = new EndUserLicensee { Item = item as string };
                return context.EndUserLicenseeSet.FirstOrDefault(licensee.ItemEquals());
            }
            return null;
        }

        private List<Item> GetItems(EndUserLicenseeContext context, object query)
        {
            return context.EndUserLicenseeSet.Where(x => x.Enabled).Select(x => x.Item).ToList();
        }

        /// <summary>
        /// The collection check comes first; any argument that is neither a collection nor a single
        /// licensee returns -1 without saving. Otherwise SaveChanges reports the rows written, e.g.
        /// 3 for a three-item collection.
        /// </summary>
        private object Add(EndUserLicenseeContext context, object licensees)
        {
            if (licensees is IEnumerable<EndUserLicensee>)
            {
                context.EndUserLicenseeSet.AddRange(licensees as IEnumerable<EndUserLicensee>);
            }
            else if (licensees is EndUserLicensee)
            {
                context.EndUserLicenseeSet.Add(licensees as EndUserLicensee);
            }
            else
            {
                return -1;
            }

            return context.SaveChanges();
        }

        /// <summary>
        /// A name with no matching record is inserted as enabled, with EnabledCounter 1 and a UTC
        /// creation time, and SaveChanges returns 1. When a match exists nothing is written.
        /// Non-string input gives -1.
        /// </summary>
        private object AddItem(EndUserLicenseeContext context, object licensee)
        {
            if (licensee is string)
            {
                var item = new EndUserLicensee { Item = licensee as string };
                if (context.EndUserLicenseeSet.FirstOrDefault(item.ItemEquals()) == null)
                {
                    item.Enabled = true;
                    item.EnabledCounter = 1;
                    item.Created = DateTime.UtcNow;
                    context.EndUserLicenseeSet.Add(item);
                    return context.SaveChanges();
                }

                return item.Enabled ? 1 : -1;
            }
            return -1;
        }

        private object ContainsEnabled(EndUserLicenseeContext context, object licenseeName)
        {
            if (licenseeName is string)
            {
                var licensee = new EndUserLicensee { Item = licenseeName as string };
                // True only when a record passes the IsEnabled() filter built from the probe.
                return context.EndUserLicenseeSet.FirstOrDefault(licensee.IsEnabled()) != null;
            }
            return false;
        }

        /// <summary>
        /// Null counts all records, a bool counts those whose Enabled equals it, and anything else
        /// gives -1. With 5 records of which 3 are enabled: null gives 5, true gives 3, false gives
        /// 2.
        /// </summary>
        private object GetCount(EndUserLicenseeContext context, object query = null)
        {
            if (query == null)
                return context.EndUserLicenseeSet.Count();

            if (query is bool)
            {
                return context.EndUserLicenseeSet.Count(x => x.Enabled == (bool) query);
            }
            return -1;
        }

        private object DisableItem(EndUserLicenseeContext context, object licenseeName)
        {
            if (licenseeName is string)
            {
                var licensee = new EndUserLicensee { Item = licenseeName as string };
                // Only an enabled record is found here, so disabling an already disabled or
                // unknown name returns false.
                var traget = context.EndUserLicenseeSet.FirstOrDefault(licensee.IsEnabled());
                if (traget != null)
                {
                    traget.Enabled = false;
                    traget.Disabled = DateTime.UtcNow;
                    // Disabled is stamped in UTC; true when at least one row was written.
                    return context.SaveChanges() > 0;
                }
            }
            return false;
        }

        private object EnableItem(EndUserLicenseeContext context, object licenseeName)
        {
            if (licenseeName is string)
            {
                var licensee = new EndUserLicensee { Item = licenseeName as string };
                var traget = context.EndUserLicenseeSet.FirstOrDefault(licensee.IsDisabled());
                // The counter caps re-enabling. An item added through AddItem starts at 1; the
                // first re-enable makes it 2 and the second makes it 3. A third attempt fails
                // because 3 < 3 is false, so enabling happens at most three times in total. The
                // Disabled time is left as it was.
                if (traget != null && traget.EnabledCounter < 3)
                {
                    traget.Enabled = true;
                    traget.EnabledCounter++;
                    return context.SaveChanges() > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// The type argument selects the failure value: int gives -1, bool gives false, anything
        /// else null. Callers that cast with (int) or (bool) must pass it, since unboxing null
        /// throws. Exceptions from the worker are logged with its method name and swallowed. The
        /// lock is held for the whole call, including context creation.
        /// </summary>
        private object DoQuery(Func<EndUserLicenseeContext, object, object> action, object query = null, Type type = null)
        {
            if (_maxCount > 0)
            {
                lock (_lockThis)
                {
                    using (var context = CreateDbContext())
                    {
                        if (context != null)
                        {
                            try
                            {
                                return action.Invoke(context, query);
                            }
                            catch (Exception ex)
                            {
                                Log.DALVIREN.Error(ex, $"Failed to execute '{action.Method.Name}'.");
                                _eventLogger?.ELicense($"Failed to execute '{action.Method.Name}'", ex);
                            }
                        }
                    }
                }
            }
            // Reached when maxCount is zero or less, when no context could be created, or when the
            // worker threw.
            if (type == typeof(int))
            {
                return -1;
            }
            else if (type == typeof(bool))
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Same steps as CreateDatabase(CItem), but using the connection strings cached by the
        /// constructor.
        /// </summary>
        private bool CreateDatabase()
        {
            try
            {
                if (File.Exists(DbFilePath))
                {
                    File.Delete(DbFilePath);
                }
                using (var engine = new SqlCeEngine(_connectionString.SecureStringToString()))
                {
                    // 2019/08/28 Creates the SQL Server Compact database file.
                    engine.CreateDatabase();
                }

                using (var dbContext = new EndUserLicenseeContext(new EntityConnection(_metaConnectionString.SecureStringToString())))
                {
                    // 2019/05/22 For initial feeding
                    return dbContext.CreateEndUserLicenseeSet();
                }
            }
            catch (Exception ex)
            {
                Log.DALVIREN.Error(ex, $"Initialize license failed. ({DbFilePath})");
                _eventLogger?.ELicense("Initialize license failed", ex);
            }

            return false;
        }


        private bool CreateDatabase(CItem item)
        {
            try
            {
                // The old file is removed first because SqlCeEngine.CreateDatabase creates a new
                // file and does not overwrite one.
                if (File.Exists(DbFilePath))
                {
                    File.Delete(DbFilePath);
                }
                using (var engine = new SqlCeEngine(GetConnectionString(item.Password, false).SecureStringToString()))
                {
                    // 2019/08/28 Creates the SQL Server Compact database file.
                    engine.CreateDatabase();
                }

                // Opens its own EntityConnection from the metadata form rather than reusing
                // _entityConnection.
                using (var dbContext = new EndUserLicenseeContext(new EntityConnection(GetConnectionString(item.Password).SecureStringToString())))
                {
                    // 2019/05/22 For initial feeding
                    return dbContext.CreateEndUserLicenseeSet();
                }
            }
            catch (Exception ex)
            {
                Log.DALVIREN.Error(ex, $"Initialize license failed. ({DbFilePath})");
                _eventLogger?.ELicense("Initialize license failed", ex);
            }

            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// No finalizer is declared, so only the disposing path does any work. It releases the
        /// cached connection and both secure strings.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_entityConnection != null)
                {
                    _entityConnection.Dispose();
                }

                if (_metaConnectionString != null)
                {
                    _metaConnectionString.Dispose();
                }
                
                if (_connectionString != null)
                {
                    _connectionString.Dispose();
                }
            }
        }

        #endregion

        #region IRegistryDisableable

        /// <summary>
        /// False for a disabled or unknown name, and also when storage is switched off or the query
        /// fails.
        /// </summary>
        public bool CheckRegistry(Item element)
        {
            return (bool)DoQuery(ContainsEnabled, element, typeof(bool));
        }

        public int GetRegisteredCount()
        {
            // Counts only enabled records; GetTotalCount counts all of them.
            return GetCountEnabled();
        }

        /// <summary>
        /// Returns the constructor value even when it is zero and storage is switched off.
        /// </summary>
        public int GetMaximumCount()
        {
            return _maxCount;
        }

        /// <summary>
        /// Null when the query fails or storage is switched off.
        /// </summary>
        public IEnumerable<Item> GetEnabledItems()
        {
            return DoQuery(GetItems) as List<Item>;
        }

        public int AddItem(Item licensee)
        {
            return (int)DoQuery(AddItem, licensee, typeof(int));
        }

        public bool DisableItem(Item licensee)
        {
            return (bool)DoQuery(DisableItem, licensee, typeof(bool));
        }

        public bool EnableItem(Item licensee)
        {
            return (bool)DoQuery(EnableItem, licensee, typeof(bool));
        }

        public int GetTotalCount()
        {
            return (int)DoQuery(GetCount, null, typeof(int));
        }

        /// <summary>
        /// Queries the database again on every read. When GetEnabledItems returns null, the List
        /// constructor throws ArgumentNullException.
        /// </summary>
        public List<string> Items => new List<string>(GetEnabledItems());
        #endregion



    }
}
