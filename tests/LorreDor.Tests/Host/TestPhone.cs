// Shared setup of the tests that drive the app through the host: a phone of its own in a temp folder, the server
// stand-in on a free loopback port, and the state a licensed login and sync would have left (design §4).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Model.Comm;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using Xunit;

namespace LorreDor.Tests.Host
{
    public sealed class TestPhone : IDisposable
    {
        public TestPhone(bool start = true)
        {
            Phone = new global::Host.Phone(Path.Combine(Path.GetTempPath(), "lorredor-" + Guid.NewGuid().ToString("N")));
            if (start)
            {
                Start();
            }
        }

        public global::Host.Phone Phone { get; }

        /// <summary>The test process is the phone: the platform libraries are loaded before any test asks DependencyService.</summary>
        [ModuleInitializer]
        internal static void LoadLibraries() => global::Host.Phone.LoadLibraries();

        /// <summary>The screen after the last command.</summary>
        public string Screen { get; private set; }

        public string Start() => Screen = Phone.Start();

        public string Restart() => Screen = Phone.Restart();

        public string Run(string command) => Screen = Phone.Run(command);

        /// <summary>Runs the work on the app's UI thread, as the app's own code runs, and waits for it.</summary>
        public T OnUiThread<T>(Func<Task<T>> work) => global::Host.Looper.Instance.Invoke(work).GetAwaiter().GetResult();

        /// <summary>Signs the user in at the server through the app's DataService, pulls what an initial sync pulls, stores
        /// the account's licence as Active with the modules, opens the user's session unless told not to, and restarts the app.</summary>
        public string License(string server, string modules = "FIND_RFID", string user = "admin", string password = "demo", bool session = true)
        {
            OnUiThread(async () =>
            {
                Set(SettingKeys.SyncMethod, "0");
                Set(SettingKeys.ServerUrl, server);
                App.ResetActiveService();
                var data = App.DataService;
                Assert.True((await data.CheckLogin(user, password, App.Helper.DeviceInfo.GetDeviceId())).Status);
                Assert.True((await data.SyncCurrentUser()).Status);
                var account = App.Database.GetCurrentAccount();
                account.LicenseStatus = AccountLicenseStatus.Active;
                account.LicenseModules = modules;
                App.Database.SaveOrUpdate(account);
                Assert.True((await data.SyncLanguages()).Status && (await data.SyncUsers()).Status);
                var inventory = ((InventoryResult)await data.GetServersActiveInventory()).Data;
                Assert.Equal(SaveStatus.Success, data.SaveInventory(inventory, false));
                var id = inventory.Id.Value;
                foreach (var pulled in new[] { data.GetAssetOwnersFromServer(id, null, 1, true), data.GetOrganizationsFromServer(null, 1),
                    data.GetAssetsFromServer(id, null, 1, true), data.GetLocationsFromServer(id, null, 1, true), data.GetCostCentersFromServer(id, null, 1, true) })
                {
                    Assert.True((await pulled).Status);
                }
                await data.SaveSyncHistory(new SyncHistory { Inventory = id, Status = SyncStatusCode.Ok, Details = "Sync was succesfull." });
                return !session || await data.CreateUserSession(user, null, null);
            });
            return Restart();
        }

        /// <summary>Starts the server stand-in in this process on a free loopback port, with its options (such as
        /// "--data", FILE); returns its address.</summary>
        public static string StartServer(params string[] options)
        {
            var url = Nowhere();
            var main = Assembly.Load("Server").EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { "--urls", url, "--Logging:LogLevel:Default=Warning" }.Concat(options).ToArray() })) { IsBackground = true }.Start();
            using (var http = new HttpClient())
            {
                for (int i = 0; ; i++)
                {
                    try
                    {
                        http.GetAsync(url).Wait();
                        return url;
                    }
                    catch (AggregateException) when (i < 200)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
        }

        /// <summary>An address on the loopback where nobody listens.</summary>
        public static string Nowhere()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>Writes the setting where the app keeps it; one it has nowhere yet becomes a device setting.</summary>
        public void Set(SettingKeys key, string value) => OnUiThread(() =>
        {
            var setting = App.DataService.GetSetting(key) ?? new DeviceSetting { Key = key.Key };
            setting.SettingValue = value;
            return Task.FromResult(App.Database.SaveOrUpdate(setting));
        });

        public InventoryAsset Asset(string code, string organization = null) =>
            OnUiThread(() => Task.FromResult(App.DataService.GetInventoryAssetForCode(code, organization)));

        /// <summary>What the app has written to the phone's log so far.</summary>
        public string Logcat()
        {
            using var log = new FileStream(Path.Combine(Phone.DataDir, "logcat.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(log).ReadToEnd();
        }

        public void Dispose()
        {
            Phone.Dispose();
            Directory.Delete(Phone.DataDir, true);
        }
    }
}
