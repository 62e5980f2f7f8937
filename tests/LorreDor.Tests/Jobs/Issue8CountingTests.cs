/*
 * Drives the barcode Inventory page through a simulated phone and checks what it shows, logs and
 * stores. Each test licenses a fresh TestPhone against one shared test server and applies its
 * settings through Count, which then taps InventoryButton. The test then sends text commands such
 * as scan, tap, type, select and answer. Assertions read the rendered screen text, the phone's log
 * and the stored assets through phone.Asset. Run sends several commands, fails on any output line
 * that starts with "! " and returns the screen after the last one. One test changes the static
 * Simulated.Phone.GrantWhenAsked and restores it in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Tests.Host;
using SkiaSharp;
using Xunit;

namespace LorreDor.Tests.Jobs
{
    /// <summary>
    /// Counting by barcode (issue 8): the barcode Inventory page opened from the dashboard of a licensed device without
    /// the RFID module, driven through the host by scans, the camera, manual entry, the list, the search and the
    /// location and cost center editors. The seed account counts by fixed-length codes (L001, C01, A0001).
    /// </summary>
    [Collection("Simulated hardware")]
    public class Issue8CountingTests : IDisposable
    {
        /// <summary>
        /// Static and lazy, so the server starts on the first Count call and every later test in
        /// this class reuses it. xUnit creates a new class instance for each test, so an instance
        /// field here would start one server per test.
        /// </summary>
        static readonly Lazy<string> Server = new Lazy<string>(() => TestPhone.StartServer());
        /// <summary>
        /// Each test instance gets its own phone, which Dispose releases when the test ends.
        /// </summary>
        readonly TestPhone phone = new TestPhone();

        public void Dispose() => phone.Dispose();

        /// <summary>Licensed without modules (the barcode page), with these settings, then the count started.</summary>
        string Count(params (SettingKeys Key, string Value)[] settings)
        {
            phone.License(Server.Value, "");
            // The settings are written after licensing and before InventoryButton is tapped, so
            // the page opens under them.
            foreach (var (key, value) in settings)
            {
                phone.Set(key, value);
            }
            // Returns the raw output of the tap, which Run's "! " check never sees, so callers can
            // assert on it directly.
            return phone.Run("tap InventoryButton");
        }

        string Run(params string[] commands)
        {
            foreach (var command in commands)
            {
                // Prefixing a newline lets the check also catch a "! " line at the very start of
                // the output. Only the screen after the last command is returned.
                Assert.DoesNotContain("\n! ", "\n" + phone.Run(command));
            }
            return phone.Screen;
        }

        [Fact]
        public void J10StartingTheCountOpensTheBarcodePage()
        {
            var screen = Count();
            // The screen text begins with the page name in brackets, followed by the inventory's
            // title in quotes.
            Assert.StartsWith("[Inventory] \"Inventory 2025\"", screen);
            Assert.Contains("NoLocationSelected Label \"Select a location first.\"", screen);
        }

        [Fact]
        public void J11ScanningALocationSelectsItAndListsItsAssets()
        {
            Count();
            // Run returns the screen after the scan. It shows L001's name, its three remaining
            // assets, and A0010 at list row 2.
            var screen = Run("scan L001");
            Assert.Contains("LocationName Label \"Reception\"", screen);
            Assert.Contains("RemainingItemsCount Label \"3\"", screen);
            Assert.Contains("[2] \"A0010\" | \"Projector\"", screen);
        }

        [Fact]
        public void J12ScanningACostCenterSelectsItAndNarrowsTheList()
        {
            Count();
            // The location is scanned first. The cost center then narrows L002's list to two
            // remaining assets.
            var screen = Run("scan L002", "scan C02");
            Assert.Contains("CostCenterName Label \"Sales\"", screen);
            Assert.Contains("RemainingItemsCount Label \"2\"", screen);
        }

        /// <summary>A0001 is audited (not taken for a new asset), with sound and vibration, and the dashboard counts it.</summary>
        [Fact]
        public void J13ScanningAnAssetAuditsItAndTheDashboardFollows()
        {
            // Turning on the success vibration is what makes the "vibrate 100 ms" line appear in
            // the log next to the PropAck tone.
            Count((SettingKeys.SuccessVibrateEnabled, "1"));
            var screen = Run("scan L001", "scan C01", "scan A0001");
            Assert.Contains("AssetName Label \"Desk\"", screen);
            Assert.Contains("RemainingItemsCount Label \"1\"", screen);
            Assert.Contains("tone PropAck", phone.Logcat());
            Assert.Contains("vibrate 100 ms", phone.Logcat());
            // The audit is checked in the database as well: the asset's actual location becomes
            // the location that was scanned.
            Assert.Equal("L001", phone.Asset("A0001").ActualLocation);

            // Back returns to the dashboard, which counts one audited asset and one visited
            // location after this single audit.
            screen = Run("back");
            Assert.Contains("AuditedAssetsValue Label \"1\"", screen);
            Assert.Contains("VisitedLocationsValue Label \"1\"", screen);
        }

        /// <summary>ISound.PlayUrl, which no page calls yet: the sound plays once its player is prepared, which is released after.</summary>
        [Fact]
        public void ASoundFromAnAddressPlaysOnceItsPlayerIsPreparedAndThenReleasesIt()
        {
            // PlayUrl is called on the UI thread. OnUiThread takes a function that returns a task,
            // so a completed one is returned.
            phone.OnUiThread(() =>
            {
                App.Helper.Sound.PlayUrl("file:///sdcard/Notifications/chime.ogg");
                return Task.FromResult(true);
            });
            // The output of show is not checked. The log is read only after this command, and it
            // must contain both the play line and the release line.
            phone.Run("show");
            Assert.Contains("I/MediaPlayer: play file:///sdcard/Notifications/chime.ogg", phone.Logcat());
            Assert.Contains("I/MediaPlayer: release file:///sdcard/Notifications/chime.ogg", phone.Logcat());
        }

        /// <summary>The rule engine's branches as the counting page shows them, at L001 with no cost center. Rows: the
        /// setting, the assets scanned, the question asked (null: none) and its answer, whether the last one is audited
        /// and where it ends up.</summary>
        [Theory]
        [InlineData("AssetReauditNotification", "1", "A0001 A0001", "Audit again?", "Yes", true, "L001")]
        [InlineData("AssetReauditNotification", "1", "A0001 A0001", "Audit again?", "No", false, "L001")]
        [InlineData("AssetLocationMove", "2", "A0003", "Move location?", "Yes", true, "L001")]
        [InlineData("AssetLocationMove", "2", "A0003", "Move location?", "No", false, null)]
        [InlineData("AssetLocationMove", "1", "A0003", null, null, true, "L001")]
        [InlineData("AssetLocationMove", "0", "A0003", "Location change", "OK", false, null)]
        [InlineData("AllowAuditWhenNoCostCenterIsSelected", "2", "A0002", "Audit without a cost center?", "No", false, null)]
        [InlineData("AllowAuditWhenNoCostCenterIsSelected", "0", "A0002", null, null, false, null)]
        [InlineData("AuditAssetWithoutLocChange", "1", "A0003", "Move location?", "No", true, "L002")]
        public void TheRulesDecideTheAuditOnTheCountingPage(string key, string value, string scans, string question, string answer, bool audited, string location)
        {
            // key is the name of a static property on SettingKeys, read by reflection, so
            // "AssetLocationMove" becomes SettingKeys.AssetLocationMove. An unknown name makes
            // GetProperty return null and the test throws. The error vibration is always turned on
            // so the final check can look for "vibrate 300 ms".
            Count(((SettingKeys)typeof(SettingKeys).GetProperty(key).GetValue(null), value), (SettingKeys.ErrorVibrateEnabled, "1"));
            Run("scan L001");
            // One row scans the same asset twice ("A0001 A0001") so that the second scan meets the
            // re-audit rule.
            foreach (var code in scans.Split(' '))
            {
                Run("scan " + code);
            }
            if (question != null)
            {
                // The question must appear after the first "\nalert " line. If no alert is shown,
                // IndexOf returns -1 and Substring throws, so the test fails.
                Assert.Contains(question, phone.Screen.Substring(phone.Screen.IndexOf("\nalert ")));
                Run("answer " + answer);
            }
            // Holds for both kinds of row: an answered alert is gone, and rows with a null
            // question never showed one.
            Assert.DoesNotContain("alert", phone.Screen);
            // An audited asset shows its code in AssetNumber, otherwise "/" is shown. For example,
            // AssetLocationMove "0" only informs with "Location change", is answered OK, and
            // leaves "/" with no location stored.
            Assert.Contains("AssetNumber Label \"" + (audited ? scans.Split(' ')[0] : "/") + "\"", phone.Screen);
            // A null location means the asset's actual location was never set.
            // AuditAssetWithoutLocChange "1" answered No still audits A0003 but keeps it at L002.
            Assert.Equal(location, phone.Asset(scans.Split(' ')[0]).ActualLocation);
            // The error signal sounds once a rule asks or refuses.
            Assert.Equal(question != null || !audited, phone.Logcat().Contains("tone PropNack") && phone.Logcat().Contains("vibrate 300 ms"));
        }

        [Fact]
        public void J14TheCameraAsksForItsPermissionThenDecodesTheBarcodeItSees()
        {
            // Builds a CODE_128 barcode of "L002" with ZXing. It is saved as a PNG in the phone's
            // data folder for the camera command.
            var image = Path.Combine(phone.Phone.DataDir, "L002.png");
            var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.CODE_128, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 120 } }.Write("L002");
            using (var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
            {
                // The pixel buffer is copied byte for byte into the bitmap's memory, so its layout
                // must match the bitmap's 4-byte Bgra8888 pixels and its length must not exceed
                // the bitmap's.
                Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
                File.WriteAllBytes(image, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            Count();

            // The first tap keeps the Inventory page on top. Only the second tap opens the scanner
            // as a modal page.
            Assert.StartsWith("[Inventory]", Run("tap iconBarcodeCapture"));
            Assert.StartsWith("[ZXingScannerPage] (modal)", Run("tap iconBarcodeCapture"));
            // The camera command feeds the file to the open scanner. The decoded L002 closes the
            // modal and selects the "Office 1" location.
            var screen = Run("camera " + image);
            Assert.StartsWith("[Inventory]", screen);
            Assert.Contains("LocationName Label \"Office 1\"", screen);
        }

        [Fact]
        public void J14TheCameraButtonFollowsTheSettingAndARefusedPermissionLeadsToTheAppSettings()
        {
            // With AllowCameraCapture at "2", the page is drawn without the camera button.
            Assert.DoesNotContain("iconBarcodeCapture", Count((SettingKeys.AllowCameraCapture, "2")));
            phone.Set(SettingKeys.AllowCameraCapture, "1");
            // The changed setting shows only after the page is left and opened again.
            Run("back", "tap InventoryButton");
            // GrantWhenAsked is static and shared by every test in the "Simulated hardware"
            // collection. The finally block restores it even when an assertion fails.
            Simulated.Phone.GrantWhenAsked = false;
            try
            {
                Run("tap iconBarcodeCapture", "tap iconBarcodeCapture");
                // With the permission refused, the third tap offers the app's settings or Cancel.
                Assert.Contains("[App settings][Cancel]", Run("tap iconBarcodeCapture"));
                Run("answer Cancel");
            }
            finally
            {
                Simulated.Phone.GrantWhenAsked = true;
            }
        }

        /// <summary>Codes typed or picked by hand: a wrong length is refused, an organization picked with the asset.</summary>
        [Fact]
        public void J15ManualEntryChecksTheLengthAndTakesTheOrganization()
        {
            Count();
            // "L01" has three characters while the account's location codes, such as L001, have
            // four, so it is refused.
            Run("tap ManualLocationButton", "type Barcode L01", "enter Barcode");
            Assert.Contains("The location code has the wrong length.", phone.Screen);
            // After the notice, L003 is accepted, and row 1 of the manual cost center list is
            // picked, which is C02.
            Run("answer OK", "type Barcode L003", "enter Barcode", "tap ManualCostCenterButton", "select ManualEntryListView 1", "tap OK");
            Assert.Contains("CostCenterCode Label \"C02\"", phone.Screen);

            // A0005 exists in more than one organization. Picking row 1 of the list fills in
            // "Branch" before OK is tapped.
            Run("tap ManualAssetButton", "type Barcode A0005", "select ManualEntryListView 1");
            Assert.Contains("OrganizationName Label \"Branch\"", phone.Screen);
            var screen = Run("tap OK");
            Assert.Contains("AssetNumber Label \"A0005\"", screen);
            // Only the asset in the picked organization is audited; the ORG1 asset with the same
            // code stays unaudited.
            Assert.NotNull(phone.Asset("A0005", "ORG2").AuditTime);
            Assert.Null(phone.Asset("A0005", "ORG1").AuditTime);
        }

        [Fact]
        public void J15AManualAuditThatIsAskedDisablesTheButtonsUntilAnswered()
        {
            // With AllowManualAudit at "2", a manual audit first asks. The other manual buttons
            // stay disabled while the sheet is open.
            Count((SettingKeys.AllowManualAudit, "2"));
            var screen = Run("tap ManualAssetButton");
            Assert.Contains("sheet \"Audit this asset by hand?\"", screen);
            Assert.Contains("ManualLocationButton ImageButton iconLocation disabled", screen);
            screen = Run("answer No");
            Assert.Contains("Manual audit is not allowed.", screen);
            Assert.DoesNotContain("disabled", screen);
            // Closes the "not allowed" notice so the test ends without an open alert.
            Run("answer OK");
        }

        [Fact]
        public void J16AnAssetOfTheListIsAuditedOrOpened()
        {
            Count();
            // Row 1 of L001's list is audited from its action sheet, so the remaining count drops
            // from 3 to 2.
            var screen = Run("scan L001", "select AssetsListView 1", "answer Audit");
            Assert.Contains("AssetName Label \"Office chair\"", screen);
            Assert.Contains("RemainingItemsCount Label \"2\"", screen);
            // Row 0 offers View details instead, which opens A0001's details page.
            Assert.Contains("CodeValue Label \"A0001\"", Run("select AssetsListView 0", "answer View details"));
        }

        [Fact]
        public void J17TheSwitchShowsTheAuditedOrTheRemainingAssets()
        {
            Count();
            // After A0002 is audited at L001, checking the switch lists the audited assets with
            // A0002 at row 0. Checking it again shows the two remaining assets.
            var screen = Run("scan L001", "scan A0002", "check SwitchListDisplay");
            Assert.Contains("RemainingItemsLabel Label \"Audited:\"", screen);
            Assert.Contains("[0] \"A0002\"", screen);
            Assert.Contains("RemainingItemsCount Label \"2\"", Run("check SwitchListDisplay"));
        }

        [Fact]
        public void J18TheCurrentSelectionIsClearedOrOpened()
        {
            Count();
            // A0001 is audited at L001 and C01 here, before its AssetNumber label is tapped.
            Run("scan L001", "scan C01", "scan A0001", "tap AssetNumber");
            Assert.Contains("[View details][Clear][Cancel]", phone.Screen);
            Assert.Contains("AssetNumber Label \"/\"", Run("answer Clear"));
            Assert.StartsWith("[AddCostCenter] \"Edit cost center\"", Run("tap CostCenterName", "answer View details"));
            // Clearing the location also brings back the "select a location" hint, so the page
            // returns to its starting state.
            var screen = Run("back", "tap LocationCode", "answer Clear");
            Assert.Contains("LocationCode Label \"/\"", screen);
            Assert.Contains("NoLocationSelected Label", screen);
            // Scanning the already audited A0001 again raises a question, answered Yes, before its
            // name can be tapped.
            Run("scan L001", "scan A0001", "answer Yes");
            Assert.Contains("tabs: *Asset details | Edit | Images", Run("tap AssetName", "answer View details"));
        }

        /// <summary>On a dynamic-length account a code is classified by what it matches: an ambiguous one is chosen by the
        /// user, an unknown one can be added.</summary>
        [Fact]
        public void J19AmbiguousAndUnknownCodesAskTheUser()
        {
            // With CodeLengthRule at "2", codes are told apart by what they match, per the
            // summary, not by their length.
            Count((SettingKeys.CodeLengthRule, "2"));
            var screen = Run("scan L001", "scan A0005");
            // A0005 matches an asset in two organizations, so the user must pick one.
            Assert.Contains("[Asset: Printer | Head Office][Asset: Printer | Branch][Cancel]", screen);
            // After Branch is picked, a further question is answered Yes. Only the ORG2 asset then
            // moves to L001.
            Run("answer Asset: Printer | Branch", "answer Yes");
            Assert.Equal("L001", phone.Asset("A0005", "ORG2").ActualLocation);
            Assert.Null(phone.Asset("A0005", "ORG1").AuditTime);

            // X12 matches nothing, so it can be added as any of the three kinds.
            Assert.Contains("[Add as location][Add as cost center][Add as asset][Cancel]", Run("scan X12"));
            screen = Run("answer Add as location");
            Assert.StartsWith("[AddLocation] \"New location\"", screen);
            Assert.Contains("LocationCodeValue Label \"X12\"", screen);
        }

        [Fact]
        public void AScanBehindTheNewAssetEditorIsNotTaken()
        {
            Count();
            // The unknown A0099 opens the new asset editor with the code already filled in.
            Assert.Contains("CodeValue Entry \"A0099\"", Run("scan L001", "scan A0099"));
            // L002 is scanned while the editor is on top. After back the location is still L001,
            // so that scan was dropped.
            Run("scan L002", "back");
            Assert.Contains("LocationCode Label \"L001\"", phone.Screen);
        }

        [Fact]
        public void J20AnUnknownLocationIsAddedAndSelected()
        {
            Count();
            // The unknown L009 opens the new location editor. OK is refused while the name is
            // still empty.
            Run("scan L009", "tap OK");
            Assert.Contains("Enter a location name.", phone.Screen);
            var screen = Run("answer OK", "type LocationNameValue Garage", "tap OK");
            Assert.Contains("LocationName Label \"Garage\"", screen);
            // The dashboard's total of locations includes the one just added.
            Assert.Contains("TotalLocationsValue Label \"5\"", Run("back"));
        }

        /// <summary>A new code must have the account's length and be free.</summary>
        [Fact]
        public void J21ALocationIsRenamed()
        {
            Count();
            // The new code L002 belongs to another location and is refused. L01 is then refused
            // for its length, and only L099 is saved together with the new name.
            Run("scan L001", "tap LocationCode", "answer View details", "type LocationNewCodeValue L002", "tap OK");
            Assert.Contains("The new location code is already in use.", phone.Screen);
            Run("answer OK", "type LocationNewCodeValue L01", "tap OK");
            Assert.Contains("The new code has the wrong length.", phone.Screen);
            var screen = Run("answer OK", "type LocationNewCodeValue L099", "type LocationNewNameValue Lobby", "tap OK");
            Assert.Contains("LocationCode Label \"L099\"", screen);
            Assert.Contains("LocationName Label \"Lobby\"", screen);
        }

        [Fact]
        public void J22ACostCenterIsAddedAndAnotherEdited()
        {
            Count();
            // The unknown C09 opens the new cost center editor. Saving it with a name selects it
            // on the counting page.
            Assert.StartsWith("[AddCostCenter] \"New cost center\"", Run("scan C09"));
            Assert.Contains("CostCenterName Label \"Fleet\"", Run("type CostCenterNameValue Fleet", "tap OK"));

            // The same checks as for locations: C02 is taken, C1 is too short, and C91 with a new
            // name is accepted.
            Run("scan C01", "tap CostCenterCode", "answer View details", "type CostCenterNewCodeValue C02", "tap OK");
            Assert.Contains("The new cost center code is already in use.", phone.Screen);
            Run("answer OK", "type CostCenterNewCodeValue C1", "tap OK");
            Assert.Contains("The new code has the wrong length.", phone.Screen);
            var screen = Run("answer OK", "type CostCenterNewCodeValue C91", "type CostCenterNewNameValue Admin", "tap OK");
            Assert.Contains("CostCenterCode Label \"C91\"", screen);
            Assert.Contains("CostCenterName Label \"Admin\"", screen);
        }

        /// <summary>The search picks a location, a cost center and an asset of an organization; owners offer nothing.</summary>
        [Fact]
        public void J30TheSearchFindsAndPicks()
        {
            Count();
            // Searching for "0" matches 21 items across the kinds.
            Run("tap searchIcon.png", "type Barcode 0");
            Assert.Contains("FoundItemsCount Label \"21\"", phone.Screen);
            // Row 18 offers no action, as the summary says of owners.
            Run("select SearchListView 18");
            Assert.Contains("No action is available for this item.", phone.Screen);
            // Row 14 is selected as the counting page's location. C03 is then searched and
            // selected as its cost center.
            Run("answer OK", "select SearchListView 14", "answer Select", "tap searchIcon.png", "type Barcode C03", "select SearchListView 0", "answer Select");
            Assert.Contains("CostCenterName Label \"Logistics\"", phone.Screen);

            // The row shows the asset's organization, which tells apart one code in two organizations.
            Assert.Contains("[0] iconAssetB | \"A0007\" | \"ORG2\" | \"Forklift\"", Run("tap searchIcon.png", "type Barcode A0007"));
            // The last pick audits A0007 of ORG2 at the location chosen from row 14, which the
            // assertion expects to be L004.
            var screen = Run("select SearchListView 0", "answer Select");
            Assert.StartsWith("[Inventory]", screen);
            Assert.Contains("AssetName Label \"Forklift\"", screen);
            Assert.Equal("L004", phone.Asset("A0007", "ORG2").ActualLocation);
        }
    }
}
