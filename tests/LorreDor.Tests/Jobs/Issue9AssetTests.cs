/*
 * Tests adding, viewing and editing assets from the barcode counting page, together with their
 * owners, organizations and photos. Each test builds its own phone with Counting, which licenses
 * it against a newly started server, opens the inventory and scans a location; a using declaration
 * disposes the phone. Details opens the first remaining asset's details on a given tab. Store
 * writes image records directly through App.DataService, and Images reads them back, both on the
 * UI thread. Picture and Size create and measure images with SkiaSharp. Assertions check both the
 * screen text and the stored state read through phone.Asset and App.DataService.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Model.DB;
using LorreDor.Screens;
using LorreDor.Tests.Host;
using SkiaSharp;
using Xunit;

namespace LorreDor.Tests.Jobs
{
    /// <summary>Issue 9: adding, viewing and editing assets, picking owners and organizations, and the asset's photos
    /// (J23-J29), from the barcode counting page behind the licence check.</summary>
    [Collection("Simulated hardware")]
    public class Issue9AssetTests
    {
        [Fact]
        public void AnUnknownCodeAddsANewAssetThatIsAuditedOnSave()
        {
            using var phone = Counting("L001");
            // The unknown code opens a tabbed editor for a new asset instead of auditing anything.
            Assert.StartsWith("[AssetDetailsTabbed > AssetDetailsEditable]", phone.Run("scan A0099"));
            phone.Run("type NewNameValue Coffee machine");
            phone.Run("type DescriptionValue Kitchen");
            phone.Run("type NewAssetOwnerValue O002");
            phone.Run("type NewOrganizationValue ORG2");
            Assert.Contains("AssetName Label \"Coffee machine\"", phone.Run("tap Save"));
            // The asset is looked up under ORG2 because that is the organization typed into the
            // editor.
            var asset = phone.Asset("A0099", "ORG2");
            // Compares all fields in one tuple. The new asset carries the typed description and
            // owner, the scanned location L001 and an AuditType of 1.
            Assert.Equal((true, "Kitchen", "O002", "L001", (int?)1), (asset.IsNew.Value, asset.Description, asset.NewAssetOwner, asset.ActualLocation, asset.AuditType));
            Assert.NotNull(asset.AuditTime);
        }

        [Fact]
        public void DetailsShowEveryFieldWithTheAccountsOptionalLabels()
        {
            using var phone = Counting("L001");
            phone.Run("scan A0010");
            phone.Run("tap AssetNumber");
            var screen = phone.Run("answer View details");
            // Each expected label and value must appear on the details screen.
            foreach (var shown in new[] { "CodeValue Label \"A0010\"", "AssetOwnerValue Label \"Bob Builder\"", "SerialNumberValue Label \"SN-5001\"",
                "OptionalField1 Label \"Manufacturer\"", "OptionalField1Value Label \"Beamco\"", "OptionalField2 Label \"Model\"",
                "ActualLocationValue Label \"L001\"", "AuditUserValue Label \"admin\"", "AuditTypeValue Label \"Scanner\"", "InventoryValue Label \"Inventory 2025\"" })
            {
                Assert.Contains(shown, screen);
            }
            // Only two optional fields are shown, so no third optional field must be on the
            // screen.
            Assert.DoesNotContain("OptionalField3", screen);
        }

        /// <summary>An audit is shown in the offset of its own day, also across a daylight saving change.</summary>
        [Fact]
        public void DetailsShowTheAuditTimeInTheOffsetOfItsDay()
        {
            // The original TZ is kept so the finally block can restore it. ClearCachedData makes
            // TimeZoneInfo.Local read the zone again after TZ changes.
            var tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using var phone = Counting("L002");
                // An audit at 08:00 UTC in the half of the year that has not the offset of today.
                var audited = new[] { new DateTime(2025, 1, 15, 8, 0, 0, DateTimeKind.Utc), new DateTime(2025, 7, 15, 8, 0, 0, DateTimeKind.Utc) }
                    .First(t => TimeZoneInfo.Local.GetUtcOffset(t) != TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));
                var asset = phone.Asset("A0003");
                asset.AuditTime = audited;
                // The changed audit time is written through the app's database on the UI thread
                // before the list row is opened.
                phone.OnUiThread(() => Task.FromResult(App.Database.SaveOrUpdate(asset)));
                phone.Run("select AssetsListView 0");
                // ToLocalTime applies the offset of the instant's own day, which is the offset the
                // page must use as well.
                Assert.Contains("AuditTimeValue Label \"" + audited.ToLocalTime() + "\"", phone.Run("answer View details"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void AnEditedAssetIsSavedAfterTheUpArrowWasCancelled()
        {
            using var phone = Counting("L002");
            Details(phone, "Edit");
            phone.Run("type NewNameValue Laptop Pro");
            // The up arrow with a changed name raises the unsaved-changes alert. Cancel keeps the
            // Edit tab open.
            Assert.Contains("You have unsaved changes.", phone.Run("up"));
            Assert.Contains("tabs: Asset details | *Edit", phone.Run("answer Cancel"));
            foreach (var typed in new[] { "NewCodeValue A0033", "DescriptionValue 13 inch", "SerialNumberValue SN-9", "AuditCommentValue ok", "AssetCountValue 2" })
            {
                phone.Run("type " + typed);
            }
            phone.Run("check WriteOffValue");
            // Saving returns to the counting page, which shows the new code A0033.
            Assert.Contains("AssetNumber Label \"A0033\"", phone.Run("tap Save"));
            // The asset is still found by its old code A0003, while the new code is stored in
            // NewCode.
            var asset = phone.Asset("A0003");
            Assert.Equal(("A0033", "Laptop Pro", "13 inch", "SN-9", "ok", true, (int?)2), (asset.NewCode, asset.NewName, asset.Description, asset.SerialNumber, asset.AuditComment, asset.WriteOff, asset.AssetCount));
        }

        [Fact]
        public void BackWithUnsavedChangesAsksAndDiscards()
        {
            using var phone = Counting("L002");
            Details(phone, "Edit");
            phone.Run("type DescriptionValue 13 inch");
            // Back with unsaved edits offers to discard them or cancel.
            Assert.Contains("alert \"Notice\": You have unsaved changes. [Discard changes][Cancel]", phone.Run("back"));
            Assert.StartsWith("[Inventory]", phone.Run("answer Discard changes"));
            // Discarding leaves the stored description null.
            Assert.Null(phone.Asset("A0003").Description);
        }

        /// <summary>A refused save leaves the edits unsaved, and the photos keep their organization.</summary>
        [Fact]
        public void RefusedSavesKeepTheEditsUnsavedAndThePhotosOrganization()
        {
            using var phone = Counting("L002");
            // One image is stored first, without an organization, so the test can check that a
            // refused save leaves it unchanged.
            Store(phone, 1);
            Details(phone, "Edit");
            phone.Run("type DescriptionValue 13 inch");
            phone.Run("type NewOrganizationValue ORG9");
            // ORG9 is an unknown organization, so the save is refused.
            Assert.Contains("Unknown organization.", phone.Run("tap Save"));
            phone.Run("answer OK");
            // Back still warns about unsaved changes, which shows the refused save stored nothing.
            Assert.Contains("You have unsaved changes.", phone.Run("back"));
            phone.Run("answer Cancel");

            phone.Run("type NewOrganizationValue ORG2");
            // ORG2 is valid now, but "many" is not a number, so the save is refused for another
            // reason.
            phone.Run("type AssetCountValue many");
            Assert.Contains("Some asset details are not valid.", phone.Run("tap Save"));
            phone.Run("answer OK");
            // The stored image still has no organization, so it is found under a null
            // organization.
            Assert.Null(Assert.Single(Images(phone, "A0003", null)).OrganizationCode);
        }

        [Fact]
        public void DetailsLeftWithoutChangesAskNothing()
        {
            using var phone = Counting("L002");
            Details(phone, "Asset details");
            // With no edits made, the up arrow returns straight to the counting page.
            Assert.StartsWith("[Inventory]", phone.Run("up"));
        }

        [Fact]
        public void AnAssetOfTheInventoryOffersNoOrganizationToEdit()
        {
            using var phone = Counting("L002");
            var asset = phone.Asset("A0003");
            // An asset that is not new is written back, so its editor hides the organization field
            // and keeps the owner field.
            asset.IsNew = false;
            phone.OnUiThread(() => Task.FromResult(App.Database.SaveOrUpdate(asset)));
            Details(phone, "Edit");
            Assert.DoesNotContain("NewOrganizationValue", phone.Screen);
            Assert.Contains("NewAssetOwnerValue", phone.Screen);
        }

        [Fact]
        public void OwnerAndOrganizationArePickedFromFilteredLists()
        {
            using var phone = Counting("L002");
            Details(phone, "Edit");
            phone.Run("tap ChangeAssetOwnerButton");
            // Typing "Carla" filters the owner search to a single row.
            Assert.Contains("SearchListView ListView 1 rows\n     [0] iconAssetOwnerB | \"O003\" | \"Carla Clerk\"", phone.Run("type Barcode Carla"));
            phone.Run("select SearchListView 0");
            // The check icon confirms the pick, and the owner's name is shown next to the field.
            Assert.Contains("NewAssetOwnerParsed Label \"Carla Clerk\"", phone.Run("tap checkIcon.png"));
            phone.Run("tap ChangeOrganizationButton");
            phone.Run("type Barcode Bra");
            phone.Run("select SearchListView 0");
            // Typing "Bra" followed by row 0 fills in the organization code ORG2.
            Assert.Contains("NewOrganizationValue Entry \"ORG2\"", phone.Run("tap checkIcon.png"));
            phone.Run("tap Save");
            // After saving, the asset is stored under ORG2 with the picked owner O003.
            Assert.Equal("O003", phone.Asset("A0003", "ORG2").NewAssetOwner);
        }

        [Fact]
        public void APhotoIsScaledStoredAndListedFirst()
        {
            using var phone = Counting("L002");
            Details(phone, "Images");
            // A 3200x2400 PNG is given to the camera before the button is tapped twice.
            phone.Run("camera " + Picture(phone, 3200, 2400));
            phone.Run("tap TakePhotoButton");
            var screen = phone.Run("tap TakePhotoButton");
            // The tab counts one image more than are stored locally: one captured photo gives
            // Images(2) here.
            Assert.Contains("*Images(2)", screen);
            Assert.Contains("[0] (StreamImageSource) | \"Info\" | \"", screen);
            Assert.Contains("[1] (StreamImageSource) | \"Write-off\" | \"Scratch on lid\"", screen);
            var image = Images(phone, "A0003", null).Single();
            // The stored image is 1600x1200 and its thumbnail 128x96, both keeping the source's
            // 4:3 ratio.
            Assert.Equal(("1600x1200", "128x96"), (Size(image.Image), Size(image.Thumbnail)));
            // Taking a photo also marks the asset as changed.
            Assert.True(phone.Asset("A0003").HasChanged);
        }

        [Fact]
        public void ImageHistoryListsTheServersImagesNewestFirst()
        {
            using var phone = Counting("L001");
            phone.Run("select AssetsListView 0");
            // Image history on L001's first row lists two images, the newer one first.
            var screen = phone.Run("answer Image history");
            Assert.Contains("tabs: *Images(2)", screen);
            Assert.Contains("[0] (StreamImageSource) | \"Other\" | \"Label\"", screen);
            // The older image's capture time is shown in local time.
            Assert.Contains("[1] (StreamImageSource) | \"Info\" | \"Front view\" | \"" + new DateTime(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc).ToLocalTime() + "\"", screen);
        }

        [Fact]
        public void APhotosCommentAndTypeAreEditedAndThePhotoDeleted()
        {
            using var phone = Counting("L002");
            // One stored image gives the list a row to edit.
            Store(phone, 1);
            Details(phone, "Images");
            phone.Run("select ImagesListView 0");
            phone.Run("type CommentValue Lid closed");
            phone.Run("pick ImageTypePicker Other");
            // The check icon saves the new comment and type, and the list row shows both.
            Assert.Contains("[0] (StreamImageSource) | \"Other\" | \"Lid closed\"", phone.Run("tap checkIcon"));
            Assert.Equal(("Lid closed", ImageType.Other), Images(phone, "A0003", null).Select(x => (x.Description, x.Type)).Single());
            phone.Run("select ImagesListView 0");
            phone.Run("tap deleteIcon");
            Assert.Contains("The image was deleted.", phone.Run("answer Yes"));
            // After the deletion the local store is empty, although the list still shows one row.
            Assert.Contains("ImagesListView ListView 1 rows", phone.Run("answer OK"));
            Assert.Empty(Images(phone, "A0003", null));
        }

        [Fact]
        public void ANewAssetsCodeMustBeUniqueInItsOrganization()
        {
            using var phone = Counting("L001");
            // A0005 already exists in ORG1, so a new asset with that code in ORG1 is refused on
            // save.
            phone.Run("scan A0005");
            phone.Run("type NewNameValue Second desk");
            phone.Run("type NewOrganizationValue ORG1");
            Assert.Contains("alert \"Notice\": The new asset code is already in use.", phone.Run("tap Save"));
        }

        [Fact]
        public void ANewAssetWithoutCodeNeedsANameAndACodeOfTheAccountsLength()
        {
            using var phone = Counting("L001");
            // As the RFID page adds an unknown tag: the asset comes without a code, which the user types.
            var asset = new InventoryAsset { IsNew = true, HasChanged = true, Inventory = phone.Asset("A0001").Inventory };
            phone.OnUiThread(async () =>
            {
                // The details page is pushed on the UI thread in new-asset mode with fixed-length
                // codes.
                await phone.Phone.Page.Navigation.PushAsync(new AssetDetailsTabbed(asset, null, AssetDetailsMode.New, AuditMode.FixedLength));
                return true;
            });
            // A0100 has the right length but no name has been typed, so the save is refused as
            // invalid.
            phone.Run("type CodeValue A0100");
            Assert.Contains("Some asset details are not valid.", phone.Run("tap Save"));
            phone.Run("answer OK");
            // A010 has four characters where the account's asset codes, such as A0001, have five,
            // so with a name present the length check refuses it.
            phone.Run("type CodeValue A010");
            phone.Run("type NewNameValue Beamer");
            Assert.Contains("The asset code has the wrong length.", phone.Run("tap Save"));
        }

        [Fact]
        public void NoPhotoIsTakenBeyondFiftyImages()
        {
            using var phone = Counting("L002");
            // 49 stored images plus one capture make 50. The tab then shows 51, one more than are
            // stored.
            Store(phone, 49);
            Details(phone, "Images");
            phone.Run("camera " + Picture(phone, 64, 48));
            phone.Run("tap TakePhotoButton");
            Assert.Contains("*Images(51)", phone.Run("tap TakePhotoButton"));
            // A further tap is refused once 50 images exist.
            Assert.Contains("There are already 50 images. No more can be taken.", phone.Run("tap TakePhotoButton"));
        }

        [Fact]
        public void AnImageThatCannotBeDecodedIsNotStored()
        {
            using var phone = Counting("L002");
            Details(phone, "Images");
            var file = Path.Combine(phone.Phone.DataDir, "photo.jpg");
            // A text file named like a JPEG cannot be decoded, so the capture stores nothing and
            // logs an error.
            File.WriteAllText(file, "no picture");
            phone.Run("camera " + file);
            phone.Run("tap TakePhotoButton");
            Assert.Contains("*Images(1)", phone.Run("tap TakePhotoButton"));
            Assert.Empty(Images(phone, "A0003", null));
            Assert.Contains("An error occurred while trying to capture photo.", phone.Logcat());
        }

        /// <summary>A licensed phone without the RFID module on the barcode counting page, at the location.</summary>
        private static TestPhone Counting(string location)
        {
            // Each call starts a server for its own phone. The caller owns the returned phone and
            // must dispose it.
            var phone = new TestPhone();
            phone.License(TestPhone.StartServer(), "");
            phone.Run("tap InventoryButton");
            phone.Run("scan " + location);
            return phone;
        }

        /// <summary>Opens the first remaining asset's details (L002: A0003 Laptop) on the tab.</summary>
        private static void Details(TestPhone phone, string tab)
        {
            phone.Run("select AssetsListView 0");
            phone.Run("answer View details");
            // The "*" marks the selected tab in the screen text, so this checks that the tab
            // switch happened.
            Assert.Contains("*" + tab, phone.Run("tab " + tab));
        }

        /// <summary>
        /// Looks up the asset by code and organization, then its images, on the UI thread, and
        /// returns them as an array.
        /// </summary>
        private static InventoryAssetImage[] Images(TestPhone phone, string code, string organization) =>
            phone.OnUiThread(async () => (await App.DataService.GetImagesForAsset(App.DataService.GetInventoryAssetForCode(code, organization))).ToArray());

        /// <summary>Stores photos of A0003 as a capture would.</summary>
        private static void Store(TestPhone phone, int count)
        {
            var asset = phone.Asset("A0003");
            // The same encoded picture is used as both the image and the thumbnail.
            var jpeg = Convert.ToBase64String(File.ReadAllBytes(Picture(phone, 16, 12)));
            for (int i = 0; i < count; i++)
            {
                // Each save must return true. No organization is set, so every stored image has a
                // null organization.
                Assert.True(phone.OnUiThread(() => Task.FromResult(App.DataService.SaveNewAssetImage(new InventoryAssetImage { AssetCode = "A0003",
                    Image = jpeg, Thumbnail = jpeg, CapturedDate = DateTime.UtcNow, InventoryId = asset.Inventory, InventoryAssetId = asset.Id.Value }))));
            }
        }

        /// <summary>A picture of the size, as a PNG file in the phone's folder.</summary>
        private static string Picture(TestPhone phone, int width, int height)
        {
            // The file name depends only on the width, so two pictures of the same width share one
            // file and the later one overwrites it.
            var file = Path.Combine(phone.Phone.DataDir, $"picture{width}.png");
            using var bitmap = new SKBitmap(width, height);
            bitmap.Erase(SKColors.Orange);
            File.WriteAllBytes(file, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            return file;
        }

        private static string Size(string base64)
        {
            // Decodes the base64 image and reports its size as "WxH", for example "1600x1200".
            using var bitmap = SKBitmap.Decode(Convert.FromBase64String(base64));
            return bitmap.Width + "x" + bitmap.Height;
        }
    }
}
