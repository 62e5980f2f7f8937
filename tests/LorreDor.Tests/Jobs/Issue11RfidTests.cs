using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Model.Enums;
using LorreDor.Model.ListView;
using LorreDor.RFID;
using LorreDor.Tests.Host;
using Simulated;
using Xamarin.Forms;
using Xunit;

namespace LorreDor.Tests.Jobs
{
    /// <summary>
    /// RFID jobs (J31-J38, J45) through the host with the simulated reader, the RFID module licensed.
    /// Seed tags: Desk (A0001) and Projector (A0010) belong to L001 with the Office chair (A0002); Laptop (A0003)
    /// and Monitor (A0004) to L002 with the Whiteboard (A0009), which has no tag.
    /// </summary>
    [Collection("Simulated hardware")]
    public class Issue11RfidTests : IDisposable
    {
        /// <summary>Rows of the reader list: the simulated reader over USB and over Bluetooth.</summary>
        const int Usb = 0, Bluetooth = 1;
        const string Desk = "E2003412B802011700000001", Laptop = "E2003412B802011700000003";
        const string Stray = "E200AAAA0000000000000010", Stray2 = "E200AAAA0000000000000011";
        readonly TestPhone phone = new TestPhone();

        public Issue11RfidTests()
        {
            TagField.Set(new string[0]);
            phone.License(TestPhone.StartServer());
        }

        public void Dispose()
        {
            phone.Dispose();
            // The reader ends the app's link, as it would with the app's process.
            RfidReader.Instance.Connect().Dispose();
        }

        /// <summary>A location tag: the code's ASCII bytes in hex, padded with zero bytes (what Helper.DecodeEPC reads).</summary>
        static string Epc(string code) => string.Concat(code.PadRight(8, '\0').Select(c => ((int)c).ToString("X2")));

        string Run(params string[] commands)
        {
            foreach (var command in commands)
            {
                phone.Run(command);
            }
            return phone.Screen;
        }

        void Connect(int row) => Run("tap Settings", "tab 3", "select ReaderList " + row, "tap connectIcon.png", "answer OK");

        /// <summary>Opens counting and takes the location from its tag (J33).</summary>
        void CountAt(string location)
        {
            Run("tap InventoryButton", "tags " + Epc(location), "trigger");
            TagField.Set(new string[0]);
            Run("answer OK");
        }

        T Ui<T>(Func<T> read) => phone.OnUiThread(() => Task.FromResult(read()));

        T View<T>(string name) where T : Element => Ui(() => phone.Phone.Page.FindByName<T>(name));

        List<RfidAssetListItem> Rows() => Ui(() => (View<ListView>("RfidListView").ItemsSource ?? new object[0]).Cast<RfidAssetListItem>().ToList());

        /// <summary>Each row as "code or tag: status", in the list's order.</summary>
        List<string> Statuses() => Rows().Select(r => (r.AssetCode ?? r.RfidTag) + ": " + r.Status).ToList();

        string Select(string codeOrTag) => Run("select RfidListView " + Rows().FindIndex(r => r.AssetCode == codeOrTag || r.RfidTag == codeOrTag));

        [Theory]
        [InlineData(Usb, "USB Serial Port")]
        [InlineData(Bluetooth, "00:1A:7D:10:10:01")]
        public void J45_SettingsListTheReaderBothWaysAndConnectOne(int row, string description)
        {
            var screen = Run("tap Settings", "tab 3");
            Assert.Contains("[SettingsTabbed > SettingsRfid] \"RFID - CYNENIA\"", screen);
            Assert.Contains("[0] \"CYNENIA Reader: RR1001\" | \"USB Serial Port\"", screen);
            Assert.Contains("[1] \"RFID Reader 1001\" | \"00:1A:7D:10:10:01\"", screen);

            Assert.Contains("ToolbarItem connectIcon.png", Run("select ReaderList " + row));
            Assert.Contains("alert \"Notice\": The RFID reader is connected.", Run("tap connectIcon.png"));
            Assert.StartsWith("[Dashboard]", Run("answer OK"));
            Assert.Equal(description, Ui(() => App.DataService.GetLastConnectedReader()));
        }

        [Fact]
        public void J45_MovingThePowerKeepsTheSelectedReadersConnectButton()
        {
            var screen = Run("tap Settings", "tab 3", "select ReaderList " + Usb, "slide SliderAntennaPower 50");
            Assert.Contains("ToolbarItem connectIcon.png", screen);
            Assert.Contains("ToolbarItem checkIcon.png", screen);
        }

        [Fact]
        public void J45_AntennaPowerAndShowUnknownTagsAreSavedAndAReaderCanBeAdded()
        {
            Run("tap Settings", "tab 3", "slide SliderAntennaPower 50", "check EnableShowUnknownTags");
            Assert.Contains("alert \"Notice\": The RFID settings were saved.", Run("tap checkIcon.png"));
            // Adding a reader opens the phone's Bluetooth settings to pair it.
            Run("answer OK", "tap addIcon.png");
            Assert.Contains("START android.settings.BLUETOOTH_SETTINGS", phone.Logcat());

            var screen = Run("back", "tap Settings", "tab 3");
            Assert.Contains("SliderAntennaPower Slider 50 (0..100)", screen);
            Assert.Contains("EnableShowUnknownTags CheckBox [ ]", screen);
        }

        [Fact]
        public void J31_CountingReconnectsTheLastConnectedReader()
        {
            Connect(Usb);
            // The app's process ends, and its link with it.
            phone.Restart();

            // The reconnect runs beside the page; the tags command gives it time.
            var screen = Run("tap InventoryButton", "tags " + Epc("L002"));
            Assert.Contains("ToolbarItem rfidConnected.png", screen);
            Assert.DoesNotContain("alert", screen);
            Assert.Contains("Location found: Office 1 | L002. Select it?", Run("trigger"));
        }

        [Fact]
        public void J31_AReaderThatCannotBeReconnectedShowsAsDisconnected()
        {
            Connect(Bluetooth);
            Assert.Contains("ToolbarItem rfidConnected.png", Run("tap InventoryButton", "tags " + Epc("L002")));
            // With the Zebra type chosen, the last connected reader (over Bluetooth) is not among the readers.
            Run("back", "tap Settings", "pick RfidReaderType Zebra", "tap Save");

            var screen = Run("tap InventoryButton");
            Assert.Contains("alert \"Error\": The RFID reader is not connected.", screen);
            Assert.Contains("ToolbarItem rfidDisconnected.png", Run("answer OK"));
        }

        [Fact]
        public void ALostLinkIsReconnectedFromTheToolbar()
        {
            Connect(Usb);
            CountAt("L002");
            // Another phone takes the reader, which serves one link at a time: the app's link ends.
            RfidReader.Instance.Connect().Dispose();
            Assert.Contains("AssetName Label \"/\"", Run("tags " + Laptop, "trigger"));

            // The reconnect runs beside the page; setting the tags again gives it time.
            Run("tap rfidConnected.png", "tags " + Laptop);
            Assert.Contains("AssetName Label \"Laptop\"", Run("trigger"));
        }

        [Fact]
        public void J32_APassAuditsTheAssetsOfTheLocation()
        {
            Connect(Usb);
            CountAt("L001");

            // Desk belongs here, the Laptop to L002, and one tag to no asset.
            var screen = Run("tags " + Desk + " " + Laptop + " " + Stray, "trigger");
            Assert.Contains("LblRemainingCountValue Label \"4\"", screen);
            // Done rows are hidden (ShowDoneTags is off); the assets of L001 not read stay missing.
            Assert.Equal(new[] { "A0003: Pending", "A0002: Missing", "A0010: Missing", Stray + ": Unknown" }, Statuses());
            var desk = phone.Asset("A0001");
            Assert.True(desk.AuditTime.HasValue);
            Assert.Equal(("L001", (int)AuditType.RFID), (desk.ActualLocation, desk.AuditType.Value));
            Assert.Null(phone.Asset("A0003").AuditTime);

            Assert.Contains("[0] \"A0001\" | \"C01\" | \"Desk\"", Run("check SwitchListDisplay"));
        }

        [Fact]
        public void UnknownTagsAreNotListedWhenTheSettingSaysSo()
        {
            Connect(Bluetooth);
            // Only a slider change brings the save button.
            Run("tap Settings", "tab 3", "slide SliderAntennaPower 70", "check EnableShowUnknownTags", "tap checkIcon.png", "answer OK", "back");
            CountAt("L002");

            // A tag of no asset, and one whose EPC reads as a code that no location or asset has.
            var screen = Run("tags " + Stray + " " + Epc("X999"), "trigger");
            Assert.Equal(new[] { "A0003: Missing", "A0004: Missing", "A0009: Missing" }, Statuses());
            Assert.Contains("LblRemainingCountValue Label \"3\"", screen);
        }

        [Fact]
        public void J33_ALocationTagSetsTheLocation()
        {
            Connect(Bluetooth);
            var screen = Run("tap InventoryButton", "tags " + Epc("L002"), "trigger");
            Assert.Contains("alert \"Notice\": Location found: Office 1 | L002. Select it? [OK][Cancel]", screen);

            screen = Run("answer OK");
            Assert.Contains("LocationCode Label \"L002\"", screen);
            Assert.Equal(new[] { "A0003: Missing", "A0004: Missing", "A0009: Missing" }, Statuses());
        }

        [Fact]
        public void J34_NearbyLocationTagsAreOfferedStrongestFirst()
        {
            Connect(Usb);
            Run("tap InventoryButton", "tap menuIcon.png");
            Assert.Contains("[RfidManualSelect] (modal)", Run("answer Select location by tag"));

            // Pairing power (10 %) is 10 dBm, 19 dB below full power; tags of no location are left out.
            var screen = Run("tags " + Epc("L001") + ":-55 " + Epc("L002") + ":-40 " + Epc("L009") + " " + Desk, "trigger");
            Assert.Contains("RfidListView ListView 2 rows\n     [0] \"L002\" | \"Office 1\" | \"-59\"", screen);
            Assert.Contains("[1] \"L001\" | \"Reception\" | \"-74\"", screen);

            Assert.Contains("alert \"Notice\": Select the location of this tag? [Yes][No]", Run("select RfidListView 0"));
            screen = Run("answer Yes");
            Assert.StartsWith("[InventoryRfid]", screen);
            Assert.Contains("LocationCode Label \"L002\"", screen);
        }

        [Fact]
        public void J35_PairingATagAuditsTheAsset()
        {
            Connect(Usb);
            CountAt("L002");
            Select("A0009");
            var screen = Run("answer Pair tag");
            Assert.Contains("AssetNumber Label \"A0009\"", screen);

            // Near the reader at pairing power: the Laptop's tag (paired already) and a free one; a far free one is not read.
            screen = Run("tags " + Laptop + ":-45 " + Stray + ":-45 " + Stray2 + ":-70", "trigger");
            Assert.Contains("RfidListView ListView 1 rows\n     [0] \"" + Stray + "\"", screen);
            Run("select RfidListView 0");
            screen = Run("answer Yes");

            Assert.Contains("AssetNumber Label \"A0009\"", screen);
            var whiteboard = phone.Asset("A0009");
            Assert.Equal((Stray, "L002"), (whiteboard.NewRfidTag, whiteboard.ActualLocation));
            Assert.Equal(new[] { "A0003: Missing", "A0004: Missing" }, Statuses());
        }

        [Fact]
        public void J36_TheHeatMapFollowsTheTagsSignal()
        {
            Connect(Bluetooth);
            CountAt("L002");
            Run("tags " + Desk + ":-60", "trigger");
            Select("A0001");
            Assert.StartsWith("[RfidHeatMap]", Run("answer Find tag"));

            // The default power (70 %) is 25 dBm, 4 dB below full power.
            Assert.Contains("LblStrength Label \"-64 dBm\"", Run("trigger"));
            var far = View<StackLayout>("StrengthIndicator").HeightRequest;
            Assert.Contains("LblStrength Label \"-39 dBm\"", Run("tags " + Desk + ":-35", "trigger"));
            Assert.True(View<StackLayout>("StrengthIndicator").HeightRequest > far);

            Assert.Contains("LblStrength Label \"0 dBm\"", Run("tap syncIcon.png"));
            Assert.Equal(0, View<StackLayout>("StrengthIndicator").HeightRequest);
        }

        [Fact]
        public void J37_ListRowsOfferTheirActions()
        {
            phone.OnUiThread(async () => { await App.Instance.ExecuteBackdoorCommand(TestCommand.SettingYes, "ShowDoneTags"); return 0; });
            Connect(Bluetooth);
            CountAt("L002");
            Run("tags " + Laptop + " " + Desk, "trigger");

            Assert.Contains("sheet \"Choose an action\" [Find tag][Process tag][Asset details][Cancel]", Select("A0001"));
            Assert.Contains("alert \"Move location?\"", Run("answer Process tag"));
            Run("answer Yes");
            Assert.Equal("L002", phone.Asset("A0001").ActualLocation);
            Assert.Equal(new[] { "A0003: Done", "A0004: Missing", "A0009: Missing" }, Statuses());

            Assert.Contains("[Pair tag][Process tag][Asset details][Cancel]", Select("A0004"));
            Assert.StartsWith("[AssetDetailsTabbed > AssetDetailsOverview]", Run("answer Asset details"));
            Run("back");
            Assert.Contains("[Find tag][Edit asset][Cancel]", Select("A0003"));
            // Edit opens the full details: overview, edit and images.
            Assert.Contains("tabs: *Asset details | Edit | ", Run("answer Edit asset"));
        }

        [Fact]
        public void J37_AnUnknownTagIsRemovedOrAddedAsANewAsset()
        {
            // Back from the editor, the page subscribes again once its reader is set up: at once over Bluetooth, over USB
            // (whose transport polls) often only after the saved asset's message has gone out.
            Connect(Bluetooth);
            CountAt("L002");
            Run("tags " + Stray + " " + Stray2, "trigger");

            Assert.Contains("[Find tag][Remove tag from list][Add new asset][Cancel]", Select(Stray2));
            Run("answer Remove tag from list");
            Assert.DoesNotContain(Stray2 + ": Unknown", Statuses());

            Select(Stray);
            Assert.StartsWith("[AssetDetailsTabbed > AssetDetailsEditable]", Run("answer Add new asset"));
            Run("type CodeValue A0100", "type NewNameValue Lamp", "tap Save");
            var lamp = phone.Asset("A0100");
            Assert.Equal(("Lamp", Stray, "L002", true), (lamp.Name, lamp.RfidTag, lamp.ActualLocation, lamp.AuditTime.HasValue));
        }

        [Fact]
        public void J38_ClearingTheTagCacheKeepsTheAuditedTags()
        {
            Connect(Bluetooth);
            CountAt("L002");
            Run("tags " + Laptop + " " + Desk + " " + Stray, "trigger");
            Assert.Equal(new[] { "A0001: Pending", "A0004: Missing", "A0009: Missing", Stray + ": Unknown" }, Statuses());

            Run("tap menuIcon.png", "answer Clear read tags");
            // The Laptop's Done entry stays, so it is not listed as missing again.
            Assert.Equal(new[] { "A0004: Missing", "A0009: Missing" }, Statuses());
        }

        [Fact]
        public void AZebraReaderCountsThroughItsStandIn()
        {
            Run("tap Settings", "pick RfidReaderType Zebra", "tap Save");
            var screen = Run("tap Settings", "tab 3");
            Assert.Contains("\"RFID - ZEBRA\"", screen);
            Assert.Contains("[0] \"ZEBRA\" | \"ZEBRA-SIM-01\"", screen);
            Assert.DoesNotContain("addIcon.png", screen);

            Run("select ReaderList 0", "tap connectIcon.png", "answer OK");
            CountAt("L002");
            Assert.Contains("AssetName Label \"Laptop\"", Run("tags " + Laptop, "trigger"));
            Assert.Equal(new[] { "A0004: Missing", "A0009: Missing" }, Statuses());
        }

        [Fact]
        public void TestCommandsDriveTheTestReader()
        {
            phone.OnUiThread(async () =>
            {
                foreach (var command in new[] { TestCommand.InitializeTestReader, TestCommand.ConnectReader, TestCommand.EnableReader, TestCommand.DisableReader })
                {
                    await App.Instance.ExecuteBackdoorCommand(command, null);
                }
                return 0;
            });

            Assert.IsType<TestReader>(App.RfidReader);
            var screen = Run("tap InventoryButton");
            Assert.Contains("ToolbarItem rfidConnected.png", screen);
            Assert.DoesNotContain("alert", screen);
            screen = Run("back", "tap Settings", "tab 3");
            Assert.Contains("[2] \"TestReader3\" | \"Test Reader fo testing\"", screen);
        }
    }
}
