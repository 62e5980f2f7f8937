/*
 * Keeps the app's local inventory audit data in one sqlite-net connection obtained from the
 * platform ISQLite service. The data covers assets, locations, cost centers, owners, images,
 * organizations, accounts, users, claims, settings and sync history. Construction creates every
 * table and seeds any missing device settings. After that, callers use counting queries, report
 * queries, code and filter lookups, and the SaveOrUpdate/insert family. Most methods serialize on
 * one static lock shared by all instances. SaveOrUpdate stamps CreatedDate/ChangedDate and sets
 * HasChanged on locally edited inventory rows, and the GetChanged methods read that flag back.
 */
using LorreDor.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using SQLite;
using LorreDor.Model.DB;
using LorreDor.Model.Custom;
using static LorreDor.Constants;
using LorreDor.Data.Enums;
using LorreDor.Authentication;

namespace LorreDor.Data
{
    /// <summary>
    /// An instance holds no state beyond its connection. Several instances can therefore coexist,
    /// but they all contend for the same static locker.
    /// </summary>
    public class FinrendaLinDatabase
    {
        /// <summary>
        /// Null when the ISQLite service returns no connection. Every query method dereferences it,
        /// so with a null connection those methods throw.
        /// </summary>
        private SQLiteConnection database;
        /// <summary>
        /// Source tag passed to App.Logger so error entries can be traced to this class.
        /// </summary>
        private string TAG = "FinrendaLinDatabase";
        /// <summary>
        /// Static, so one lock covers every instance. A C# lock is reentrant on the same thread,
        /// which lets ClearDatabase and the Delete*Settings methods call other locked methods while
        /// already holding it.
        /// </summary>
        private static object locker = new object();

        public FinrendaLinDatabase()
        {
            // Table creation and default seeding run synchronously here, so building an instance
            // does schema work before it returns.
            InitDatabase();
        }

        private void InitDatabase()
        {
            // DependencyService resolves the platform-specific ISQLite implementation. The
            // connection it returns becomes the only one this instance uses until ReloadDatabase
            // replaces it.
            database = DependencyService.Get<ISQLite>().GetConnection();
            if (database != null)
            {
                // sqlite-net CreateTable creates a missing table and adds columns for new
                // properties on an existing one. Repeating these calls on every init therefore
                // keeps the schema in step with the model classes without dropping stored rows.
                database.CreateTable<ProfileSetting>();
                database.CreateTable<AccountSetting>();
                database.CreateTable<DeviceSetting>();
                database.CreateTable<AccountProfile>();
                database.CreateTable<AccountUser>();
                database.CreateTable<Account>();
                database.CreateTable<Inventory>();
                database.CreateTable<InventoryLocation>();
                database.CreateTable<AssetOwner>();
                database.CreateTable<InventoryCostCenter>();
                database.CreateTable<InventoryAsset>();
                database.CreateTable<InventoryAssetImage>();
                database.CreateTable<SyncHistory>();
                database.CreateTable<SupportedLanguage>();
                database.CreateTable<Organization>();
                database.CreateTable<CurrentUserClaim>();

                // Must run after the tables exist, since it both reads and writes DeviceSetting.
                this.CheckDefaultSettings();
            }
        }

        public bool ReloadDatabase()
        {
            // Re-resolves the connection and reruns table creation and default seeding. The result
            // only reports whether a connection object was obtained.
            this.InitDatabase();
            return this.IsDatabaseActive();
        }

        /// <summary>
        /// Stores each entry of DefaultSettings.DeviceSettings whose key is not yet present, using
        /// its DefaultValue. Returns how many saves reported a changed row. Existing values are
        /// never overwritten, so a second call on the same database returns 0. With three defaults
        /// of which one is already stored, the first call returns 2.
        /// </summary>
        public int CheckDefaultSettings()
        {
            int savedDefaults = 0;
            foreach (DefaultSetting defaultSetting in DefaultSettings.DeviceSettings)
            {
                // Relies on GetDeviceSetting(string) returning null for an absent key.
                if (GetDeviceSetting(defaultSetting.Setting.Key) == null)
                {
                    // SaveOrUpdate finds no stored row for this object and takes its insert path.
                    // That path fills a missing Id and stamps both timestamps.
                    DeviceSetting setting = new DeviceSetting() { Key = defaultSetting.Setting.Key, SettingValue = defaultSetting.DefaultValue };
                    if (this.SaveOrUpdate(setting) != 0)
                    {
                        savedDefaults++;
                    }
                }
            }
            return savedDefaults;
        }

        /// <summary>
        /// Deletes every row from the table named after T's class name through raw SQL, so T must
        /// map to a table of exactly that name. Errors are logged and then rethrown, which lets a
        /// caller's transaction, as in ClearDatabase, see the failure and roll back.
        /// </summary>
        public void DeleteFromTable<T>()
        {
            lock (locker)
            {
                try
                {
                    Type type = typeof(T);
                    database.Execute("DELETE FROM " + type.Name);
                }
                catch (Exception ex)
                {
                    // The logging task is started without being awaited, so the rethrow below
                    // happens without waiting for the log write.
                    Task.Factory.StartNew(async () => await App.Logger.Error(TAG, "An error occurred while deleting from table " + typeof(T).Name, ex));
                    throw ex;
                }
            }
        }

        public bool DeleteAssetImage(InventoryAssetImage entity)
        {
            // Deletes by primary key through sqlite-net without looking the row up first.
            this.database.Delete<InventoryAssetImage>(entity.Id);
            return true;
        }

        /// <summary>
        /// True whenever InitDatabase obtained a connection object; it runs no query to confirm the
        /// file is usable.
        /// </summary>
        public bool IsDatabaseActive()
        {
            if (database != null)
            {
                return true;
            }
            return false;
        }

        public int GetNumberOfAssets()
        {
            lock (locker)
            {
                // ExecuteScalar<int> reads the single COUNT(*) value, counting every row with no
                // organization filter.
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryAsset").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfAssetOwners()
        {
            lock (locker)
            {
                return database.CreateCommand("SELECT COUNT(*) FROM AssetOwner").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfCostCenters()
        {
            lock (locker)
            {
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryCostCenter").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfAuditedAssets()
        {
            lock (locker)
            {
                // An asset counts as audited as soon as AuditTime holds any non-null value.
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryAsset WHERE AuditTime IS NOT null").ExecuteScalar<int>();
            }
        }
        public int GetNumberOfUnsyncedAuditedAssets()
        {
            lock (locker)
            {
                // Audited rows that still carry the HasChanged flag, which SaveOrUpdate sets on
                // local updates that are not from sync.
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryAsset WHERE AuditTime IS NOT null AND HasChanged = 1").ExecuteScalar<int>();
            }
        }

        /// <summary>
        /// Counts audited or remaining assets, optionally narrowed to one location and/or one cost
        /// center. Audited assets are matched on the Actual columns, remaining ones on the Expected
        /// columns. Example: countAudited false, location Code "L1" and costCenter null give "...
        /// WHERE AuditTime IS  null AND ExpectedLocation = 'L1'". The double space is harmless to
        /// SQLite.
        /// </summary>
        public int GetNumberOfAssets(InventoryLocation location, InventoryCostCenter costCenter, bool countAudited)
        {
            lock (locker)
            {
                string query = "SELECT COUNT(*) FROM InventoryAsset WHERE AuditTime IS " + (countAudited ? " NOT" : "") + " null";

                // A null location, or one whose Code is null, adds no condition. Passing null for
                // both arguments therefore counts across all locations and cost centers.
                if (location != null && location.Code != null)
                {
                    // The code passes through App.Helper.EscapeSingleQuoteForSqlite before it is
                    // placed inside the quotes, as in every raw query here that embeds caller
                    // text.
                    query = query + " AND " + (countAudited ? "Actual" : "Expected") + "Location = '" + App.Helper.EscapeSingleQuoteForSqlite(location.Code) + "'";
                }

                if (costCenter != null && costCenter.Code != null)
                {
                    query = query + " AND " + (countAudited ? "Actual" : "Expected") + "CostCenter = '" + App.Helper.EscapeSingleQuoteForSqlite(costCenter.Code) + "'";
                }

                return database.CreateCommand(query).ExecuteScalar<int>();
            }
        }

        public int GetNumberOfAddedAssets()
        {
            lock (locker)
            {
                // sqlite-net stores bool properties as 0/1 integers, which is why these filters
                // compare with 1.
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryAsset WHERE IsNew = 1").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfWriteOffAssets()
        {
            lock (locker)
            {
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryAsset WHERE WriteOff = 1").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfMovedAssets()
        {
            lock (locker)
            {
                // SQLite's IS NOT is a null-aware inequality. An audited asset with ActualLocation
                // 'B' and ExpectedLocation NULL counts as moved, while 'B' against 'B', or NULL
                // against NULL, does not. AuditTime != '' also drops rows whose audit time is
                // stored as an empty string.
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryAsset WHERE AuditTime IS NOT NULL AND AuditTime != '' AND ActualLocation IS NOT ExpectedLocation;").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfOrganizations()
        {
            lock (locker)
            {
                return database.CreateCommand("SELECT COUNT(*) FROM Organization").ExecuteScalar<int>();
            }
        }

        /// <summary>
        /// Returns up to NumberOfRemainingAssetsLimit assets that are either audited or still
        /// unaudited. The location and cost-center conditions follow the same rules as the filtered
        /// GetNumberOfAssets, so a list and its count agree apart from the cap.
        /// </summary>
        public IEnumerable<InventoryAsset>? GetRemainingOrAuditedAssets(InventoryLocation? location, InventoryCostCenter? costCenter, bool audited)
        {
            lock (locker)
            {
                string query = "SELECT * FROM InventoryAsset WHERE AuditTime IS " + (audited ? "NOT" : "") + " null";

                if (location != null && location.Code != null)
                {
                    query = query + " AND " + (audited ? "Actual" : "Expected") + "Location = '" + App.Helper.EscapeSingleQuoteForSqlite(location.Code) + "'";
                }

                if (costCenter != null && costCenter.Code != null)
                {
                    query = query + " AND " + (audited ? "Actual" : "Expected") + "CostCenter = '" + App.Helper.EscapeSingleQuoteForSqlite(costCenter.Code) + "'";
                }


                string orderBy = " ORDER BY";

                // Audited lists put the most recently audited asset first; remaining lists sort
                // alphabetically by Name.
                if (audited)
                {
                    orderBy += " AuditTime DESC";
                }
                else
                {
                    orderBy += " Name";
                }

                // Limit by configured constant
                query += orderBy + " LIMIT " + NumberOfRemainingAssetsLimit;

                // ExecuteQuery maps result columns to InventoryAsset properties by column name.
                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>();
            }
        }

        /// <summary>
        /// Lists assets for a report, newest ChangedDate first, capped at NumberOfReportItemsLimit.
        /// A non-empty filter keeps rows whose Code or Name contains it as a substring. An empty
        /// filter adds no condition and returns rows up to the cap.
        /// </summary>
        public IEnumerable<ReportEntity>? GetAllAssetsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    // The filter is the only condition here, so it starts with WHERE and needs no
                    // parentheses.
                    filterStr = "WHERE Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%'";
                }

                // Only the columns ReportEntity reads are selected. Properties with no matching
                // column keep whatever value a new ReportEntity has.
                string query = @"SELECT ia.Id, ia.Code, ia.Name, ia.ChangedDate, ia.NewCode, ia.NewName FROM InventoryAsset ia " + filterStr + " ORDER BY ChangedDate DESC";

                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }

        /// <summary>
        /// Same report shape as GetAllAssetsForReport, restricted to assets with a non-null
        /// AuditTime.
        /// </summary>
        public IEnumerable<ReportEntity>? GetAuditedAssetsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    // The parentheses keep the OR inside the filter. Without them, "AuditTime IS
                    // NOT null AND Code LIKE ... OR Name LIKE ..." would also return unaudited
                    // assets whose Name matches.
                    filterStr = "AND (Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%')";
                }

                string query = @"SELECT ia.Id, ia.Code, ia.Name, ia.ChangedDate, ia.NewCode, ia.NewName FROM InventoryAsset ia WHERE AuditTime IS NOT null " + filterStr + " ORDER BY ChangedDate DESC";

                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }

        /// <summary>
        /// Report of assets flagged IsNew, with the same filter, order and cap as the other asset
        /// reports.
        /// </summary>
        public IEnumerable<ReportEntity>? GetAddedAssetsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    filterStr = "AND (Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%')";
                }

                // IsNew = 1 uses the same condition as GetNumberOfAddedAssets, so the report and
                // its count select the same rows.
                string query = @"SELECT ia.Id, ia.Code, ia.Name, ia.ChangedDate, ia.NewCode, ia.NewName FROM InventoryAsset ia WHERE IsNew = 1 " + filterStr + " ORDER BY ChangedDate DESC";
                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }

        /// <summary>
        /// Report of audited assets whose ActualLocation differs from ExpectedLocation under the
        /// null-aware IS NOT, the same set GetNumberOfMovedAssets counts.
        /// </summary>
        public IEnumerable<ReportEntity>? GetMovedAssetsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    filterStr = "AND (Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%')";
                }

                string query = @"SELECT ia.Id, ia.Code, ia.Name, ia.ChangedDate, ia.NewCode, ia.NewName FROM InventoryAsset ia WHERE AuditTime IS NOT NULL AND AuditTime != '' AND ActualLocation IS NOT ExpectedLocation " + filterStr + " ORDER BY ChangedDate DESC";

                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }

        /// <summary>
        /// Report of assets flagged WriteOff, filtered, ordered and capped like the other asset
        /// reports.
        /// </summary>
        public IEnumerable<ReportEntity>? GetWriteOffAssetsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    filterStr = "AND (Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%')";
                }

                string query = @"SELECT ia.Id, ia.Code, ia.Name, ia.ChangedDate, ia.NewCode, ia.NewName FROM InventoryAsset ia WHERE WriteOff = 1 " + filterStr + " ORDER BY ChangedDate DESC";

                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }
        /// <summary>
        /// Lists locations with per-location progress. Additional1 counts assets expected there
        /// that have an AuditTime; Additional2 counts all assets expected there. A location
        /// expecting 10 assets, 3 of them audited, yields Additional1 = 3 and Additional2 = 10.
        /// </summary>
        public IEnumerable<ReportEntity>? GetAllLocationsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    filterStr = "WHERE Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%'";
                }

                // Both subqueries go by ExpectedLocation, so an asset found somewhere else still
                // counts as audited for the location where it was expected. The unqualified Code
                // and Name in the filter resolve to loc, because ia exists only inside the
                // subqueries.
                string query = @"SELECT loc.Id, loc.Code, loc.Name, loc.NewCode, loc.NewName, loc.ChangedDate,
                                (SELECT COUNT(*) FROM InventoryAsset ia WHERE ia.ExpectedLocation == loc.Code AND ia.AuditTime IS NOT NULL) AS Additional1,
                                (SELECT COUNT(*) FROM InventoryAsset ia WHERE ia.ExpectedLocation == loc.Code) AS Additional2
                                FROM InventoryLocation loc " + filterStr + " ORDER BY ChangedDate DESC";

                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }

        /// <summary>
        /// Same columns as GetAllLocationsForReport, limited to locations where at least one asset
        /// was actually found. This is the set GetNumberOfVisitedLocations counts.
        /// </summary>
        public IEnumerable<ReportEntity>? GetVisitedLocationsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    filterStr = "AND (Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%')";
                }
                string query = @"SELECT loc.Id, loc.Code, loc.Name, loc.NewCode, loc.NewName, loc.ChangedDate,
                                (SELECT COUNT(*) FROM InventoryAsset ia WHERE ia.ExpectedLocation == loc.Code AND ia.AuditTime IS NOT NULL) AS Additional1,
                                (SELECT COUNT(*) FROM InventoryAsset ia WHERE ia.ExpectedLocation == loc.Code) AS Additional2
                                FROM InventoryLocation loc WHERE loc.Code IN (SELECT ActualLocation FROM InventoryAsset WHERE ActualLocation IS NOT null) " + filterStr + " ORDER BY ChangedDate DESC";

                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }

        /// <summary>
        /// Same columns, limited to locations that still expect at least one unaudited asset. This
        /// is the set GetNumberOfRemainingLocations counts.
        /// </summary>
        public IEnumerable<ReportEntity>? GetRemainingLocationsForReport(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string filterStr = "";
                if (filter != null && filter.Length > 0)
                {
                    filterStr = "AND (Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%')";
                }
                string query = @"SELECT loc.Id, loc.Code, loc.Name, loc.NewCode, loc.NewName, loc.ChangedDate,
                                (SELECT COUNT(*) FROM InventoryAsset ia WHERE ia.ExpectedLocation == loc.Code AND ia.AuditTime IS NOT NULL) AS Additional1,
                                (SELECT COUNT(*) FROM InventoryAsset ia WHERE ia.ExpectedLocation == loc.Code) AS Additional2
                                FROM InventoryLocation loc WHERE loc.Code IN (SELECT DISTINCT ExpectedLocation FROM InventoryAsset WHERE AuditTime IS NULL) " + filterStr + " ORDER BY ChangedDate DESC";

                query = query + " LIMIT " + NumberOfReportItemsLimit;

                return database.CreateCommand(query).ExecuteQuery<ReportEntity>();
            }
        }

        /// <summary>
        /// Counts images for the asset's code through inner joins. An image counts only when its
        /// OrganizationCode resolves to an Organization whose Id equals the Organization of an
        /// InventoryAsset with that same code. When the asset has an Organization, the extra o.Id
        /// condition narrows the count to that organization.
        /// </summary>
        public int GetNumberOfImagesForAsset(InventoryAsset asset)
        {
            lock (locker)
            {
                StringBuilder sb = new StringBuilder("WHERE iai.AssetCode = '" + App.Helper.EscapeSingleQuoteForSqlite(asset.Code) + "'");
                if (asset.Organization != null)
                {
                    sb.Append($" AND o.Id = '{asset.Organization}'");
                }
                return database.CreateCommand($"SELECT COUNT(*) FROM InventoryAssetImage iai JOIN InventoryAsset ia ON iai.AssetCode = ia.Code JOIN Organization o ON o.Code = iai.OrganizationCode AND o.Id = ia.Organization {sb}").ExecuteScalar<int>();
            }
        }

        /// <summary>
        /// Counts every stored image regardless of asset or organization.
        /// </summary>
        public int GetTotalNumberOfImages()
        {
            lock (locker)
            {
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryAssetImage ").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfLocations()
        {
            lock (locker)
            {
                return database.CreateCommand("SELECT COUNT(*) FROM InventoryLocation").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfVisitedLocations()
        {
            lock (locker)
            {
                // A location counts as visited when its Code appears as the ActualLocation of any
                // asset.
                return database.CreateCommand("SELECT Count(*) FROM InventoryLocation loc WHERE loc.Code IN (SELECT ActualLocation FROM InventoryAsset WHERE ActualLocation IS NOT null)").ExecuteScalar<int>();
            }
        }

        public int GetNumberOfRemainingLocations()
        {
            lock (locker)
            {
                // A location remains while any asset expected there has no AuditTime. DISTINCT
                // only trims the subquery, since IN already ignores duplicates.
                return database.CreateCommand("SELECT Count(*) FROM InventoryLocation loc WHERE loc.Code IN (SELECT DISTINCT ExpectedLocation FROM InventoryAsset WHERE AuditTime IS NULL)").ExecuteScalar<int>();
            }
        }

        public IEnumerable<InventoryAsset> GetAssets()
        {
            lock (locker)
            {
                // ToList runs the query while the lock is held, so callers iterate a finished list
                // rather than a live query on the shared connection.
                return database.Table<InventoryAsset>().Select(c => c).ToList();
            }

        }

        public IEnumerable<InventoryAssetImage> GetAssetImages()
        {
            lock (locker)
            {
                // Returns every image row, materialized under the lock like GetAssets.
                return database.Table<InventoryAssetImage>().Select(c => c).ToList();
            }

        }

        public IEnumerable<InventoryAsset> GetAuditedAssets()
        {
            lock (locker)
            {
                // The LINQ null test is translated to SQL. This returns all audited assets with no
                // cap, unlike GetRemainingOrAuditedAssets.
                return database.Table<InventoryAsset>().Where(x => x.AuditTime != null).Select(c => c).ToList();
            }

        }

        public IEnumerable<Inventory> GetInventories()
        {
            lock (locker)
            {
                return database.Table<Inventory>().Select(c => c).ToList();
            }
        }

        public IEnumerable<AssetOwner> GetAssetOwners()
        {
            lock (locker)
            {
                return database.Table<AssetOwner>().Select(c => c).ToList();
            }

        }

        /// <summary>
        /// COLLATE NOCASE on the literal makes the Code comparison ignore ASCII case.
        /// FirstOrDefault returns the first match, or null when none exists.
        /// </summary>
        public AssetOwner? GetAssetOwnerForCode(string code)
        {
            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                string query = "SELECT * FROM AssetOwner WHERE Code = '" + code + "' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<AssetOwner>().FirstOrDefault();
            }
        }
        public InventoryLocation? GetInventoryLocationForCode(string code)
        {
            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                string query = "SELECT * FROM InventoryLocation WHERE Code = '" + code + "' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryLocation>().FirstOrDefault();
            }
        }
        /// <summary>
        /// Looks up by NewCode the same way GetInventoryLocationForCode looks up by Code.
        /// </summary>
        public InventoryLocation? GetInventoryLocationForNewCode(string code)
        {
            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                string query = "SELECT * FROM InventoryLocation WHERE NewCode = '" + code + "' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryLocation>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Cost-center lookup by Code, ignoring ASCII case, returning the first match or null.
        /// </summary>
        public InventoryCostCenter? GetInventoryCostCenterForCode(string code)
        {
            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                string query = "SELECT * FROM InventoryCostCenter WHERE Code = '" + code + "' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryCostCenter>().FirstOrDefault();
            }
        }

        public InventoryCostCenter? GetInventoryCostCenterForNewCode(string code)
        {
            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                string query = "SELECT * FROM InventoryCostCenter WHERE NewCode = '" + code + "' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryCostCenter>().FirstOrDefault();
            }
        }

        public InventoryAsset GetInventoryAsset(Guid? id)
        {
            return database.Table<InventoryAsset>().FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Finds one asset by Code within the organization named by organizationCode. With a
        /// non-empty organizationCode, the joined Organization row must have that code. With an
        /// empty one, only assets whose Organization is NULL or empty qualify. An asset code used
        /// in several organizations thus resolves to the one in the requested organization.
        /// </summary>
        public InventoryAsset? GetInventoryAssetForCode(string code, string organizationCode)
        {

            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                organizationCode = App.Helper.EscapeSingleQuoteForSqlite(organizationCode);
                StringBuilder sb = new StringBuilder("WHERE ia.Code = '" + code + "'");
                if (!string.IsNullOrEmpty(organizationCode))
                {
                    sb.Append(" AND o.Code = '" + organizationCode + "'");
                }
                else
                {
                    sb.Append(" AND (ia.Organization IS NULL OR ia.Organization='')");
                }

                // The LEFT JOIN keeps assets that have no organization, which the
                // empty-organization branch needs because o's columns are null for them.
                string query = $"SELECT ia.* FROM InventoryAsset ia LEFT JOIN Organization o ON ia.Organization = o.Id {sb} COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Same lookup as GetInventoryAssetForCode, on NewCode instead of Code.
        /// </summary>
        public InventoryAsset? GetInventoryAssetForNewCode(string code, string organizationCode)
        {

            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                organizationCode = App.Helper.EscapeSingleQuoteForSqlite(organizationCode);
                StringBuilder sb = new StringBuilder("WHERE ia.NewCode = '" + code + "'");
                if (!string.IsNullOrEmpty(organizationCode))
                {
                    sb.Append(" AND o.Code = '" + organizationCode + "'");
                }
                else
                {
                    sb.Append(" AND (ia.Organization IS NULL OR ia.Organization='')");
                }

                string query = $"SELECT ia.* FROM InventoryAsset ia LEFT JOIN Organization o ON ia.Organization = o.Id {sb} COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Matches the stored RfidTag ignoring ASCII case, across all organizations, and returns
        /// the first match or null.
        /// </summary>
        public InventoryAsset? GetInventoryAssetForRfidTag(string tag)
        {
            lock (locker)
            {
                tag = App.Helper.EscapeSingleQuoteForSqlite(tag);
                string query = $"SELECT * FROM InventoryAsset WHERE RfidTag = '{tag}' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Same as GetInventoryAssetForRfidTag, on NewRfidTag.
        /// </summary>
        public InventoryAsset? GetInventoryAssetForNewRfidTag(string tag)
        {
            lock (locker)
            {
                tag = App.Helper.EscapeSingleQuoteForSqlite(tag);
                string query = $"SELECT * FROM InventoryAsset WHERE NewRfidTag = '{tag}' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Unlike GetInventoryAssetForCode, returns every asset with the code, in any organization.
        /// </summary>
        public IEnumerable<InventoryAsset>? GetInventoryAssetsForCode(string code)
        {
            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                string query = "SELECT * FROM InventoryAsset WHERE Code = '" + code + "' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>().AsEnumerable();
            }
        }

        public IEnumerable<InventoryLocation> GetLocations()
        {
            lock (locker)
            {
                return database.Table<InventoryLocation>().Select(c => c).ToList();
            }
        }

        /// <summary>
        /// Substring match on Code or Name, capped at NumberOfDynamicFilterLimit. SQLite's LIKE
        /// ignores ASCII case by default.
        /// </summary>
        public IEnumerable<InventoryLocation> GetLocationsForCodeFilter(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string query = "SELECT * FROM InventoryLocation WHERE Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%'";
                query = query + " LIMIT " + NumberOfDynamicFilterLimit;

                return database.CreateCommand(query).ExecuteQuery<InventoryLocation>();
            }
        }

        /// <summary>
        /// Cost-center search with the same substring rule and cap as GetLocationsForCodeFilter.
        /// </summary>
        public IEnumerable<InventoryCostCenter>? GetCostCentersForCodeFilter(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string query = "SELECT * FROM InventoryCostCenter WHERE Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%'";
                query = query + " LIMIT " + NumberOfDynamicFilterLimit;

                return database.CreateCommand(query).ExecuteQuery<InventoryCostCenter>();
            }
        }

        /// <summary>
        /// Asset search with the same substring rule and cap, across all organizations.
        /// </summary>
        public IEnumerable<InventoryAsset>? GetAssetsForCodeFilter(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string query = "SELECT * FROM InventoryAsset WHERE Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%'";
                query = query + " LIMIT " + NumberOfDynamicFilterLimit;

                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>();
            }
        }

        public IEnumerable<InventoryAsset> GetChangedInventoryAssets(DateTime? changedFrom)
        {
            lock (locker)
            {
                changedFrom = null;
                string filter = changedFrom != null ? " AND ChangedDate > '" + ((DateTimeOffset)(DateTime)changedFrom).ToUnixTimeSeconds().ToString() + "'" : null;

                // Returns assets whose HasChanged flag is set, which SaveOrUpdate does on local
                // updates not marked IsFromSync.
                string query = "SELECT * FROM InventoryAsset WHERE HasChanged = 1" + filter;
                return database.CreateCommand(query).ExecuteQuery<InventoryAsset>();
            }
        }

        public IEnumerable<InventoryCostCenter> GetChangedInventoryCostCenters(DateTime? changedFrom)
        {
            lock (locker)
            {
                changedFrom = null;
                string filter = changedFrom != null ? " AND ChangedDate > '" + changedFrom.ToString() + "'" : null;

                // Cost-center counterpart of GetChangedInventoryAssets, returning rows with
                // HasChanged = 1.
                string query = "SELECT * FROM InventoryCostCenter WHERE HasChanged = 1" + filter;

                return database.CreateCommand(query).ExecuteQuery<InventoryCostCenter>();
            }
        }

        public IEnumerable<InventoryLocation> GetChangedInventoryLocation(DateTime? changedFrom)
        {
            lock (locker)
            {
                changedFrom = null;
                string filter = changedFrom != null ? " AND ChangedDate > '" + changedFrom.ToString() + "'" : null;

                // Location counterpart of GetChangedInventoryAssets, returning rows with
                // HasChanged = 1.
                string query = "SELECT * FROM InventoryLocation WHERE HasChanged = 1" + filter;
                return database.CreateCommand(query).ExecuteQuery<InventoryLocation>();
            }
        }
        /// <summary>
        /// Owner search with the same Code/Name substring rule and cap as the other *ForCodeFilter
        /// methods.
        /// </summary>
        public IEnumerable<AssetOwner>? GetAssetOwnersForCodeFilter(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string query = "SELECT * FROM AssetOwner WHERE Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%'";
                query = query + " LIMIT " + NumberOfDynamicFilterLimit;

                return database.CreateCommand(query).ExecuteQuery<AssetOwner>();
            }
        }

        public IEnumerable<InventoryCostCenter> GetCostCenters()
        {
            lock (locker)
            {
                return database.Table<InventoryCostCenter>().Select(c => c).ToList();
            }

        }

        /// <summary>
        /// Lists images for an asset, newest CreatedDate first. The LEFT JOINs keep every image
        /// whose AssetCode matches. If the asset has an Organization, the image's OrganizationCode
        /// must resolve to that organization's Id. If it has none, only images whose
        /// OrganizationCode is null or matches no Organization row remain, since o.Id is null for
        /// them.
        /// </summary>
        public IEnumerable<InventoryAssetImage>? GetAssetImagesForAsset(InventoryAsset asset)
        {
            lock (locker)
            {
                StringBuilder sb = new StringBuilder("WHERE iai.AssetCode = '" + App.Helper.EscapeSingleQuoteForSqlite(asset.Code) + "'");
                if (asset.Organization != null)
                {
                    sb.Append($" AND o.Id = '{asset.Organization}'");
                }
                else
                {
                    sb.Append(" AND o.Id IS NULL");
                }
                string query = $"SELECT iai.* FROM InventoryAssetImage iai LEFT JOIN Organization o ON iai.OrganizationCode = o.Code LEFT JOIN InventoryAsset ia ON iai.AssetCode = ia.Code AND ia.Organization = o.Id {sb} ORDER BY CreatedDate DESC";
                return database.CreateCommand(query).ExecuteQuery<InventoryAssetImage>();
            }
        }

        /// <summary>
        /// sqlite-net Get throws when no row has that key, unlike the FirstOrDefault lookups here,
        /// which return null.
        /// </summary>
        public InventoryAssetImage GetAssetImage(Guid id)
        {
            lock (locker)
            {
                return database.Get<InventoryAssetImage>(id);
            }
        }

        /// <summary>
        /// Updates the row when the entity's Id is already stored; otherwise inserts it. An entity
        /// whose Id is set but not stored is inserted under that Id. Updates refresh ChangedDate.
        /// For InventoryAsset, InventoryCostCenter and InventoryLocation, updates also set
        /// HasChanged unless IsFromSync is true, so rows written by a sync are not flagged as local
        /// edits. The result is the row count sqlite-net reports.
        /// </summary>
        public int SaveOrUpdate(EntityWithId entity, bool IsFromSync = false)
        {
            lock (locker)
            {
                // DoesEntityExist throws NotImplementedException for types outside its switch.
                // Saving an entity of such a type with its Id set therefore throws here.
                if (entity.Id.HasValue && this.DoesEntityExist(entity))
                {
                    // DateTime.Now.ToUniversalTime() gives the current UTC time, so stored
                    // timestamps are in UTC.
                    entity.ChangedDate = DateTime.Now.ToUniversalTime();
                    Type type = entity.GetType();

                    // An exact type comparison, so only these three classes get the HasChanged
                    // handling.
                    if (type == typeof(InventoryAsset) || type == typeof(InventoryCostCenter) || type == typeof(InventoryLocation))
                    {
                        var invEntity = (InventoryEntity)entity;
                        if (!IsFromSync)
                        {
                            invEntity.HasChanged = true;
                        }
                        return database.Update(invEntity);
                    }

                    return database.Update(entity);
                }
                else
                {
                    if (!entity.Id.HasValue)
                    {
                        entity.Id = Guid.NewGuid();
                    }
                    entity.CreatedDate = DateTime.Now.ToUniversalTime();
                    entity.ChangedDate = DateTime.Now.ToUniversalTime();
                    // On insert, HasChanged keeps whatever value the caller set; only the update
                    // path sets it.
                    return database.Insert(entity);
                }
            }
        }

        /// <summary>
        /// Passes the rows to sqlite-net UpdateAll, which by default wraps them in one transaction.
        /// Unlike SaveOrUpdate, it stamps no ChangedDate and leaves HasChanged as it is.
        /// </summary>
        public int UpdateBatch(IEnumerable<EntityWithId> data)
        {
            return database.UpdateAll(data);
        }

        /// <summary>
        /// Always inserts, skipping the existence lookup SaveOrUpdate makes. Ids and timestamps are
        /// filled the same way as in that method's insert path.
        /// </summary>
        public int InsertWithoutCheck(EntityWithId entity)
        {
            if (!entity.Id.HasValue)
            {
                entity.Id = Guid.NewGuid();
            }
            entity.CreatedDate = DateTime.Now.ToUniversalTime();
            entity.ChangedDate = DateTime.Now.ToUniversalTime();
            return database.Insert(entity);
        }
        /// <summary>
        /// Prepares every entity the way InsertWithoutCheck does, then inserts them all with
        /// InsertAll, which by default runs in one transaction. Returns the number of inserted
        /// rows.
        /// </summary>
        public int InsertBatch(IEnumerable<EntityWithId> data)
        {
            // Materializing first makes the loop and InsertAll see the same objects. A lazily
            // projected sequence could yield fresh objects on its second enumeration, losing the
            // assigned Ids and dates.
            data = data.ToList();
            foreach (var e in data)
            {
                if (!e.Id.HasValue)
                {
                    e.Id = Guid.NewGuid();
                }
                // Each entity reads the clock separately, so timestamps within one batch can
                // differ slightly.
                e.CreatedDate = DateTime.Now.ToUniversalTime();
                e.ChangedDate = DateTime.Now.ToUniversalTime();
            }
            return database.InsertAll(data);
        }

        /// <summary>
        /// Inserts the claims exactly as given, with no Id or timestamp filling.
        /// </summary>
        public int InsertClaims(List<CurrentUserClaim> claims)
        {
            return this.database.InsertAll(claims);
        }

        /// <summary>
        /// Checks for the Id in the table that matches the runtime class name. Any type not listed
        /// throws NotImplementedException, so a new EntityWithId type saved through SaveOrUpdate
        /// needs a case here. It is called from SaveOrUpdate while that method already holds
        /// locker.
        /// </summary>
        public bool DoesEntityExist(EntityWithId entity)
        {
            switch (entity.GetType().Name)
            {
                case "Inventory":
                    return database.Table<Inventory>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "InventoryLocation":
                    return database.Table<InventoryLocation>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "InventoryCostCenter":
                    return database.Table<InventoryCostCenter>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "InventoryAsset":
                    return database.Table<InventoryAsset>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "InventoryAssetImage":
                    return database.Table<InventoryAssetImage>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "AccountUser":
                    return database.Table<AccountUser>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "AccountProfile":
                    return database.Table<AccountProfile>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "AssetOwner":
                    return database.Table<AssetOwner>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "DeviceSetting":
                    return database.Table<DeviceSetting>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "ProfileSetting":
                    return database.Table<ProfileSetting>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "AccountSetting":
                    return database.Table<AccountSetting>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "Account":
                    return database.Table<Account>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "Organization":
                    return database.Table<Organization>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                case "SupportedLanguage":
                    return database.Table<SupportedLanguage>().Where(x => x.Id == entity.Id).FirstOrDefault() == null ? false : true;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Deletes all rows through sqlite-net's mapping and returns how many were removed.
        /// DeleteFromTable instead builds raw SQL from the class name and returns nothing.
        /// </summary>
        public int ClearTable<T>()
        {
            lock (locker)
            {
                return database.DeleteAll<T>();
            }
        }

        /* AccountProfile Methods */
        public IEnumerable<AccountProfile> GetAccountProfiles()
        {
            lock (locker)
            {
                return database.Table<AccountProfile>().Select(c => c).ToList();
            }
        }

        /* AccountUser Methods */
        public AccountUser GetAccountUser(Guid id)
        {
            lock (locker)
            {
                return database.Table<AccountUser>().Where(x => x.Id == id).FirstOrDefault();
            }
        }
        /// <summary>
        /// Matches usernames ignoring case by comparing lowered values, which sqlite-net translates
        /// to SQL lower(). With mobileOnly, only users whose Mobile flag is true qualify. Returns
        /// the first match or null.
        /// </summary>
        public AccountUser GetAccountUser(string username, bool mobileOnly)
        {
            lock (locker)
            {
                var query = database.Table<AccountUser>().Where(x => x.Username.ToLower() == username.ToLower());
                if (mobileOnly)
                {
                    query = query.Where(x => x.Mobile);
                }
                return query.FirstOrDefault();
            }
        }

        public IEnumerable<AccountUser> GetAccountUserByPrefix(string username, bool mobileOnly)
        {
            lock (locker)
            {
                // Matches usernames that start with the given text followed by '@'. For example,
                // 'abc' matches 'abc@x' but not 'abcd@x'. LIKE ignores ASCII case here as well.
                var query = $"SELECT * FROM AccountUser WHERE Username LIKE '{App.Helper.EscapeSingleQuoteForSqlite(username)}@%'";
                if (mobileOnly)
                {
                    // Mobile is a bool stored as 0/1, so the extra condition keeps only mobile
                    // users.
                    query += $" AND Mobile=1";
                }
                return database.CreateCommand(query).ExecuteQuery<AccountUser>();
            }
        }

        public IEnumerable<AccountUser> GetAccountUsers()
        {
            lock (locker)
            {
                return database.Table<AccountUser>().Select(c => c).ToList();
            }
        }

        /// <summary>
        /// Looks for a CurrentUserClaim whose Value equals the given string exactly; any matching
        /// row gives true.
        /// </summary>
        public bool UserHasClaim(string claimType)
        {
            lock (locker)
            {
                return database.Table<CurrentUserClaim>().Any(x => x.Value == claimType);
            }
        }

        /* Account Methods */
        public Account GetAccount(Guid id)
        {
            lock (locker)
            {
                return database.Table<Account>().Where(x => x.Id == id).FirstOrDefault();
            }
        }

        public Inventory GetInventory(Guid id)
        {
            lock (locker)
            {
                return database.Table<Inventory>().Where(x => x.Id == id).FirstOrDefault();
            }
        }



        /// <summary>
        /// Returns the first Account row in whatever order SQLite yields it, or null when the table
        /// is empty.
        /// </summary>
        public Account? GetCurrentAccount()
        {
            lock (locker)
            {
                return database.Table<Account>().FirstOrDefault();
            }
        }

        public IEnumerable<Account>? GetAccounts()
        {
            lock (locker)
            {
                return database.Table<Account>().Select(c => c).ToList();
            }
        }

        #region DeviceSetting

        public DeviceSetting GetDeviceSetting(Guid id)
        {
            lock (locker)
            {
                return database.Table<DeviceSetting>().Where(x => x.Id == id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Lookup by Key; returns null when the key is absent, which CheckDefaultSettings uses to
        /// decide what to seed.
        /// </summary>
        public DeviceSetting? GetDeviceSetting(string key)
        {
            lock (locker)
            {
                return database.Table<DeviceSetting>().Where(x => x.Key == key).FirstOrDefault();
            }
        }

        public IEnumerable<DeviceSetting> GetDeviceSettings()
        {
            lock (locker)
            {
                return database.Table<DeviceSetting>().Select(c => c).ToList();
            }
        }

        public int DeleteDeviceSetting(Guid Id)
        {
            lock (locker)
            {
                return database.Delete<DeviceSetting>(Id);
            }
        }

        public int DeleteDeviceSetting(SettingKeys setting)
        {
            return this.DeleteDeviceSetting(setting.Key);
        }

        /// <summary>
        /// Deletes the first setting with that key and returns the deleted row count. Returns -1
        /// when no setting has the key, which separates a missing key from a delete that removed
        /// nothing (0).
        /// </summary>
        public int DeleteDeviceSetting(string key)
        {
            lock (locker)
            {
                DeviceSetting setting = database.Table<DeviceSetting>().Where(x => x.Key == key).FirstOrDefault();
                if (setting != null)
                {
                    return database.Delete<DeviceSetting>(setting.Id);
                }

                return -1;
            }
        }

        /// <summary>
        /// Deletes each listed setting by its key while still holding the lock, which relies on the
        /// lock's reentrancy. The result counts the listed rows. With duplicate keys, each pass
        /// removes one of them.
        /// </summary>
        public int DeleteDeviceSettings()
        {
            lock (locker)
            {
                int count = 0;
                IEnumerable<DeviceSetting> list = this.GetDeviceSettings();
                foreach (DeviceSetting setting in list)
                {
                    this.DeleteDeviceSetting(setting.Key);
                    count++;
                }
                return count;
            }
        }
        #endregion

        #region AccountSetting
        public AccountSetting GetAccountSetting(Guid id)
        {
            lock (locker)
            {
                return database.Table<AccountSetting>().Where(x => x.Id == id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Scoped to both key and account. DeleteAccountSetting(string), by contrast, removes the
        /// first row with the key regardless of account.
        /// </summary>
        public AccountSetting? GetAccountSetting(string key, Guid account)
        {
            lock (locker)
            {
                return database.Table<AccountSetting>().Where(x => x.Key == key && x.Account == account).FirstOrDefault();
            }
        }

        public IEnumerable<AccountSetting> GetAccountSettings()
        {
            lock (locker)
            {
                return database.Table<AccountSetting>().Select(c => c).ToList();
            }
        }

        public IEnumerable<AccountSetting>? GetAccountSettings(Guid account)
        {
            lock (locker)
            {
                return database.Table<AccountSetting>().Where(x => x.Account == account).ToList();
            }
        }

        public int DeleteAccountSetting(Guid Id)
        {
            lock (locker)
            {
                return database.Delete<AccountSetting>(Id);
            }
        }

        public int DeleteAccountSetting(SettingKeys setting)
        {
            return this.DeleteAccountSetting(setting.Key);
        }

        /// <summary>
        /// Returns the deleted row count, or -1 when no account setting has the key.
        /// </summary>
        public int DeleteAccountSetting(string key)
        {
            lock (locker)
            {
                AccountSetting setting = database.Table<AccountSetting>().Where(x => x.Key == key).FirstOrDefault();
                if (setting != null)
                {
                    return database.Delete<AccountSetting>(setting.Id);
                }

                return -1;
            }
        }

        /// <summary>
        /// Same pattern as DeleteDeviceSettings, over AccountSetting rows.
        /// </summary>
        public int DeleteAccountSettings()
        {
            lock (locker)
            {
                int count = 0;
                IEnumerable<AccountSetting> list = this.GetAccountSettings();
                foreach (AccountSetting setting in list)
                {
                    this.DeleteAccountSetting(setting.Key);
                    count++;
                }
                return count;
            }
        }
        #endregion

        #region ProfileSetting
        public ProfileSetting GetProfileSetting(Guid id)
        {
            lock (locker)
            {
                return database.Table<ProfileSetting>().Where(x => x.Id == id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Scoped to both key and profile; DeleteProfileSetting(string) ignores the profile.
        /// </summary>
        public ProfileSetting? GetProfileSetting(string key, Guid profile)
        {
            lock (locker)
            {
                return database.Table<ProfileSetting>().Where(x => x.Key == key && x.Profile == profile).FirstOrDefault();
            }
        }

        public IEnumerable<ProfileSetting> GetProfileSettings()
        {
            lock (locker)
            {
                return database.Table<ProfileSetting>().Select(c => c).ToList();
            }
        }

        public IEnumerable<ProfileSetting>? GetProfileSettings(Guid profile)
        {
            lock (locker)
            {
                return database.Table<ProfileSetting>().Where(x => x.Profile == profile).ToList();
            }
        }

        public int DeleteProfileSetting(Guid Id)
        {
            lock (locker)
            {
                return database.Delete<ProfileSetting>(Id);
            }
        }

        public int DeleteProfileSetting(SettingKeys setting)
        {
            return this.DeleteProfileSetting(setting.Key);
        }

        /// <summary>
        /// Returns the deleted row count, or -1 when no profile setting has the key.
        /// </summary>
        public int DeleteProfileSetting(string key)
        {
            lock (locker)
            {
                ProfileSetting setting = database.Table<ProfileSetting>().Where(x => x.Key == key).FirstOrDefault();
                if (setting != null)
                {
                    return database.Delete<ProfileSetting>(setting.Id);
                }

                return -1;
            }
        }

        /// <summary>
        /// Same pattern as DeleteDeviceSettings, over ProfileSetting rows. ClearDatabase calls it
        /// inside its transaction.
        /// </summary>
        public int DeleteProfileSettings()
        {
            lock (locker)
            {
                int count = 0;
                IEnumerable<ProfileSetting> list = this.GetProfileSettings();
                foreach (ProfileSetting setting in list)
                {
                    this.DeleteProfileSetting(setting.Key);
                    count++;
                }
                return count;
            }
        }
        #endregion

        public IEnumerable<SyncHistory> GetSyncHistory()
        {
            lock (locker)
            {
                return database.Table<SyncHistory>().Select(c => c).ToList();
            }
        }

        public IEnumerable<SupportedLanguage>? GetSupportedLanguages()
        {
            lock (locker)
            {
                return database.Table<SupportedLanguage>().Select(c => c).ToList();
            }
        }

        public SupportedLanguage? GetSupportedLanguage(Guid id)
        {
            lock (locker)
            {
                // Get throws when the Id is not stored, rather than returning null.
                return database.Get<SupportedLanguage>(id);
            }
        }
        #region Util

        /// <summary>
        /// Empties the synced data tables, profile and account settings, and sync history in one
        /// transaction. Returns true on success; on any exception it rolls back and returns false.
        /// DeviceSetting, AccountProfile and CurrentUserClaim rows are left in place.
        /// </summary>
        public bool ClearDatabase()
        {
            lock (locker)
            {
                try
                {
                    // The nested calls below run on this same connection inside the transaction.
                    // DeleteFromTable rethrows its errors, so they reach the rollback in the catch
                    // block.
                    database.BeginTransaction();
                    DeleteFromTable<Account>();
                    DeleteFromTable<Inventory>();
                    DeleteFromTable<AccountUser>();
                    DeleteFromTable<AssetOwner>();
                    DeleteFromTable<Organization>();
                    DeleteFromTable<InventoryLocation>();
                    DeleteFromTable<InventoryCostCenter>();
                    DeleteFromTable<InventoryAssetImage>();
                    DeleteFromTable<InventoryAsset>();
                    DeleteFromTable<SupportedLanguage>();


                    // These go row by row through the reentrant lock, rather than through one
                    // DELETE statement each.
                    DeleteProfileSettings();
                    DeleteAccountSettings();
                    DeleteFromTable<SyncHistory>();
                    database.Commit();
                    return true;
                }
                catch (Exception)
                {
                    // Undoes every delete made since BeginTransaction, so a failure part-way
                    // leaves all tables as they were.
                    database.Rollback();
                    return false;
                }
            }
        }

        /// <summary>
        /// Organization lookup by Code, ignoring ASCII case, returning the first match or null.
        /// </summary>
        public Organization? GetOrganizationForCode(string code)
        {
            lock (locker)
            {
                code = App.Helper.EscapeSingleQuoteForSqlite(code);
                string query = "SELECT * FROM Organization WHERE Code = '" + code + "' COLLATE NOCASE";
                return database.CreateCommand(query).ExecuteQuery<Organization>().FirstOrDefault();
            }
        }

        public Organization GetOrganization(Guid id)
        {
            lock (locker)
            {
                return database.Table<Organization>().Where(x => x.Id == id).FirstOrDefault();
            }
        }

        public IEnumerable<Organization> GetOrganizations()
        {
            lock (locker)
            {
                return database.Table<Organization>().Select(c => c).ToList();
            }
        }
        /// <summary>
        /// Organization search with the same Code/Name substring rule and
        /// NumberOfDynamicFilterLimit cap as the other *ForCodeFilter methods.
        /// </summary>
        public IEnumerable<Organization>? GetOrganizationsForCodeFilter(string filter)
        {
            lock (locker)
            {
                filter = App.Helper.EscapeSingleQuoteForSqlite(filter);
                string query = "SELECT * FROM Organization WHERE Code LIKE '%" + filter + "%' OR Name LIKE '%" + filter + "%'";
                query = query + " LIMIT " + NumberOfDynamicFilterLimit;

                return database.CreateCommand(query).ExecuteQuery<Organization>();
            }
        }
        #endregion
    }
}
