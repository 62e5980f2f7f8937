/*
 * Exercises DataService and the barcode script engine against a real SQLite file in a temp folder
 * for each test. The constructor sets the app's static services (App.Helper, App.Logger,
 * App.Database, App.DataService) and registers TempSQLite and NoLog with DependencyService before
 * the database is built. It then seeds an active licence, a profile, four users, one inventory
 * with three locations, a cost center and two assets. Tests read and change that seed through the
 * shared data field and the Save, Licence, Profile and Asset helpers. Dispose deletes the folder,
 * so each test starts from a fresh database file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.CodeException;
using LorreDor.Data;
using LorreDor.Data.Enums;
using LorreDor.Helpers;
using LorreDor.Logger;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.Scan;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace LorreDor.Tests.Data
{
    /// <summary>
    /// The rules the jobs rest on, through DataService and the script engine on a real SQLite
    /// file. Each test starts from the state a licensed login and sync leave: the
    /// account, its profile, users, an inventory with locations, a cost center and an asset.
    /// </summary>
    [Collection("Simulated hardware")]
    public class DataServiceTests : IDisposable
    {
        /// <summary>
        /// A fresh, uniquely named temp folder for each test instance; xUnit builds a new instance
        /// for every test, and Dispose removes the folder with the database inside.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("lorredor-data-").FullName;
        readonly DataService data;
        /// <summary>
        /// Ids shared by the seed: the Account row, its setting and the inventory all point at
        /// these, and Licence rewrites the same account id.
        /// </summary>
        readonly Guid account = Guid.NewGuid(), inventory = Guid.NewGuid();
        readonly AccountUser user;
        /// <summary>
        /// Kept so tests can audit at these places; L001 is the Desk's expected location.
        /// </summary>
        readonly InventoryLocation l001, l002;

        public DataServiceTests()
        {
            // Forms is initialised before DependencyService is used, and the singletons are
            // registered before the database and data service are created, so the SQLite file they
            // open lands in this test's folder.
            Forms.Init(null, null);
            DependencyService.RegisterSingleton<ISQLite>(new TempSQLite(folder));
            DependencyService.RegisterSingleton<IDeviceLog>(new NoLog());
            App.Helper = new Helper();
            App.Logger = new XamarinLogger();
            App.Database = new FinrendaLinDatabase();
            App.DataService = data = new DataService(App.Database, null);
            // Active with the FIND_RFID module; tests that need another status call Licence again,
            // which overwrites this row.
            Licence(AccountLicenseStatus.Active);
            Save(new AccountProfile { Id = Guid.NewGuid() });
            // An asset code length of 5; the barcode script test expects the five-character
            // "12345" to be classed as an asset.
            Save(new AccountSetting { Key = SettingKeys.AssetCodeLength.Key, SettingValue = "5", Account = account });
            Save(user = new AccountUser { Id = Guid.NewGuid(), Username = "auditor", Mobile = true });
            // Deactivated, for the UserNotActive login case.
            Save(new AccountUser { Id = Guid.NewGuid(), Username = "gone", Mobile = true, LicenseStatus = UserLicenseStatus.Deactivated });
            // Two users that the username "ann" is expected to match together, giving
            // MultipleAccountFound.
            Save(new AccountUser { Id = Guid.NewGuid(), Username = "ann@north", Mobile = true });
            Save(new AccountUser { Id = Guid.NewGuid(), Username = "ann@south", Mobile = true });
            Save(new Inventory { Id = inventory, Account = account, Description = "Inventory 2025" });
            Save(l001 = new InventoryLocation { Id = Guid.NewGuid(), Code = "L001", Name = "Hall", Inventory = inventory });
            Save(l002 = new InventoryLocation { Id = Guid.NewGuid(), Code = "L002", Name = "Store", Inventory = inventory });
            // Renamed from L003 to L903, so lookups by the new code must still find it; the cost
            // center and the second asset are renamed the same way, and the asset's tag is renamed
            // too.
            Save(new InventoryLocation { Id = Guid.NewGuid(), Code = "L003", NewCode = "L903", Inventory = inventory });
            Save(new InventoryCostCenter { Id = Guid.NewGuid(), Code = "C01", NewCode = "C91", Inventory = inventory });
            // The Desk expects L001, so auditing it there counts as audited but not as moved.
            Save(new InventoryAsset { Id = Guid.NewGuid(), Code = "A0001", Name = "Desk", ExpectedLocation = "L001", Inventory = inventory });
            Save(new InventoryAsset { Id = Guid.NewGuid(), Code = "A0002", NewCode = "A9002", RfidTag = "E2000002", NewRfidTag = "E2000092", Inventory = inventory });
        }

        public void Dispose()
        {
            // The recursive delete removes the SQLite file together with the folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Fails the test unless SaveOrUpdate reports exactly one affected row, so a seed row that
        /// does not land stops the constructor at once.
        /// </summary>
        static void Save(EntityWithId entity) => Assert.Equal(1, App.Database.SaveOrUpdate(entity, true));

        /// <summary>
        /// Reuses the account id, so each call replaces the stored licence status rather than
        /// adding a second account.
        /// </summary>
        void Licence(AccountLicenseStatus status) => Save(new Account { Id = account, LicenseStatus = status, LicenseModules = "FIND_RFID" });

        /// <summary>
        /// Stores a profile setting, such as the barcode script, and fails unless DataService
        /// reports the save.
        /// </summary>
        void Profile(SettingKeys key, string value) => Assert.True(data.SaveProfileSetting(new ProfileSetting { Key = key.Key, SettingValue = value }));

        /// <summary>
        /// Looks the asset up afresh with no organization filter, so assertions see what was saved
        /// and not the object that was passed in.
        /// </summary>
        InventoryAsset Asset(string code) => data.GetInventoryAssetForCode(code, null);

        [Fact]
        public void AuditAssetAuditsOnceAtAPlaceAndMovesToAnother()
        {
            // Trace: the Desk is audited at L001, its expected location, so the counters read one
            // audited and zero moved. A second audit at L001 is refused and keeps the Barcode
            // audit type. An audit at L002 is accepted, sets the actual location and counts as a
            // move, while the audited count stays at one.
            Assert.Equal(AuditStatus.Ok, data.AuditAsset(user, l001, null, Asset("A0001"), AuditType.Barcode));
            var audited = Asset("A0001");
            Assert.Equal(("L001", user.Id, (int?)AuditType.Barcode, true), (audited.ActualLocation, audited.AuditUser, audited.AuditType, audited.HasChanged));
            Assert.Equal((1, 0), (data.GetNumberOfAuditedAssets(), data.GetNumberOfMovedAssets()));

            Assert.Equal(AuditStatus.AlreadyAudited, data.AuditAsset(user, l001, null, audited, AuditType.Manual));
            Assert.Equal((int?)AuditType.Barcode, Asset("A0001").AuditType);

            Assert.Equal(AuditStatus.Ok, data.AuditAsset(user, l002, null, audited, AuditType.Manual));
            Assert.Equal(("L002", 1, 1), (Asset("A0001").ActualLocation, data.GetNumberOfAuditedAssets(), data.GetNumberOfMovedAssets()));
        }

        [Fact]
        public void RenamedEntitiesAreFoundByTheirNewCode()
        {
            // Lookup accepts either the original code or the new code, and returns the entity with
            // its original Code.
            Assert.Equal("L003", data.GetInventoryLocationForCode("L903")?.Code);
            Assert.Equal("L003", data.GetInventoryLocationForCode("L003")?.Code);
            Assert.Equal("C01", data.GetInventoryCostCenterForCode("C91")?.Code);
            Assert.Equal("A0002", Asset("A9002")?.Code);
            Assert.Equal("A0002", data.GetInventoryAssetForRFID("E2000092")?.Code);
            // L903 already belongs to the renamed L003, so giving it to L001 is not unique.
            Assert.False(data.IsNewLocationCodeUnique("L903", l001.Id.Value));
        }

        [Theory]
        [InlineData("auditor", AccountLicenseStatus.Active, LoginStatus.Successfull)]
        [InlineData("AUDITOR", AccountLicenseStatus.NotActivated, LoginStatus.InvalidLicense)]
        [InlineData("auditor", AccountLicenseStatus.LicenseTampered, LoginStatus.TamperedLicense)]
        [InlineData("nobody", AccountLicenseStatus.Active, LoginStatus.UserNotFound)]
        [InlineData("gone", AccountLicenseStatus.Active, LoginStatus.UserNotActive)]
        [InlineData("ann", AccountLicenseStatus.Active, LoginStatus.MultipleAccountFound)]
        public void CheckLoggedinAccountChecksUserAndLicence(string username, AccountLicenseStatus licence, LoginStatus expected)
        {
            // Overwrites the account's licence before the login check, so each row tests one
            // licence status.
            Licence(licence);

            var result = data.CheckLoggedinAccount(username);

            // Status is true only for a successful login, whatever the failure reason.
            Assert.Equal((expected, expected == LoginStatus.Successfull), (result.LoginStatus, result.Status));
            // RFID follows the licence alone: the test switch enables nothing.
            Assert.False(data.EnableTestRFID());
            // Every row licenses FIND_RFID, so IsRFIDEnabled differs only by status: it is true
            // exactly for Active.
            Assert.Equal(licence == AccountLicenseStatus.Active, data.IsRFIDEnabled());
        }

        [Fact]
        public async Task SessionExpiresAfterTwelveHours()
        {
            // Opening a session writes the UserSessionTimestamp device setting that is read below.
            Assert.True(await data.CreateUserSession("auditor", null, null));
            Assert.Equal(user.Id, data.CheckUserSession()?.Id);

            var stamp = App.Database.GetDeviceSetting(SettingKeys.UserSessionTimestamp.Key);
            // The stamp is stored as UTC ticks; backdated by 11 hours the session holds, and by 13
            // hours it ends, which brackets a twelve-hour limit.
            stamp.SettingValue = DateTime.UtcNow.AddHours(-11).Ticks.ToString();
            Save(stamp);
            Assert.NotNull(data.CheckUserSession());
            stamp.SettingValue = DateTime.UtcNow.AddHours(-13).Ticks.ToString();
            Save(stamp);
            Assert.Null(data.CheckUserSession());
        }

        [Theory]
        [InlineData("L-0001", "0001", BarcodeType.Location)]
        [InlineData("12345", "12345", BarcodeType.Asset)]
        [InlineData("X1", "X1", BarcodeType.Unknown)]
        public async Task ScriptRewritesAndClassifiesABarcode(string scanned, string code, BarcodeType type)
        {
            // {0} takes the scanned data, and the second returned value picks the type: the cases
            // map 1 to Location, 3 to Asset and 0 to Unknown. "L-0001" loses its prefix, "12345"
            // has five characters and is expected to match {3}, and "X1" falls through to 0.
            Profile(SettingKeys.BarcodeException, "local c = \"{0}\" if c:sub(1, 2) == \"L-\" then return c:sub(3), 1 end if #c == {3} then return c, 3 end return c, 0");

            var barcode = await ScriptEngine().TransformCode(new Barcode(new BarcodeMessage { Data = scanned }, false));

            Assert.Equal((code, type), (barcode.Data, barcode.Type));
        }

        [Fact]
        public async Task BrokenScriptGivesNoBarcode()
        {
            // A script that ends in a dangling concatenation does not run, and the engine then
            // returns null instead of a barcode.
            Profile(SettingKeys.BarcodeException, "return \"{0}\" ..");

            Assert.Null(await ScriptEngine().TransformCode(new Barcode(new BarcodeMessage { Data = "L001" }, false)));
        }

        /// <summary>
        /// Finds the engine by type name in the assembly that declares IScriptEngine and creates it
        /// with its parameterless constructor; if the name is not found, GetType gives null and
        /// CreateInstance throws.
        /// </summary>
        static IScriptEngine ScriptEngine() =>
            (IScriptEngine)Activator.CreateInstance(typeof(IScriptEngine).Assembly.GetType("LorreDor.CodeException.FindScriptEngine"));

        /// <summary>What 002's SQLiteAndroid does, in the test's folder.</summary>
        class TempSQLite : ISQLite
        {
            readonly string folder;

            public TempSQLite(string folder) => this.folder = folder;

            /// <summary>
            /// Every call opens a new connection to the same file; the true flag makes sqlite-net
            /// store DateTime values as ticks.
            /// </summary>
            public SQLiteConnection GetConnection() => new SQLiteConnection(Path.Combine(folder, "finddb.sqlite"), true);
        }

        /// <summary>
        /// Discards device console output, so the tests need no platform log.
        /// </summary>
        class NoLog : IDeviceLog
        {
            public void LogToDeviceConsole(LogLevel level, string tag, string line, Exception e) { }
            public void LogToDeviceConsole(LogLevel level, string tag, string line, string errorDescription) { }
        }
    }
}
