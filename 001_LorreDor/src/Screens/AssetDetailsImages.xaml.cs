/*
 * Shows the images of one inventory asset in a list, merging images fetched online with images
 * stored locally, each inserted through AddSorted with a date-descending comparer. OnAppearing
 * wires back navigation through MessagingCenter, enables capture by permission claim and reloads
 * the list when flagged, and the page title follows the list count through the collection's change
 * event. Capturing checks an image cap and camera permission, then resizes the photo into a full
 * image and a thumbnail, saves both as base64 and reloads. Tapping an item opens an edit page and
 * flags a reload for the return, and a value converter turns base64 strings into image sources.
 */
using LorreDor.Data.Enums;
using LorreDor.Helpers;
using LorreDor.Helpers.Extensions;
using LorreDor.Helpers.CustomComparers;
using LorreDor.Lang.Resx;
using LorreDor.Model.Comm.Request;
using LorreDor.Model.Comm.Response;
using LorreDor.Model.DB;
using LorreDor.Model.ListView;
using Plugin.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class AssetDetailsImages : ContentPage
    {
        /// <summary>
        /// Prefix for the logger's source name in OnCapturePhoto.
        /// </summary>
        public static string TAG = nameof(AssetDetailsImages);

        private InventoryAsset CurrentAsset;
        private Organization CurrentOrganization;
        private ObservableCollection<AssetImageListItem> Images { get; set; }
        /// <summary>
        /// Looked up by the numeric image type in both load methods, so the order in which the
        /// constructor adds these entries must match the type values.
        /// </summary>
        private List<string> translatedTypes = new List<string>();

        /// <summary>
        /// Chooses between the open and resume analytics events in OnAppearing.
        /// </summary>
        private bool IsFirstStart = true;
        /// <summary>
        /// Starts true so the first appearance loads the list.
        /// </summary>
        private bool ReloadRequired = true;

        public AssetDetailsImages(InventoryAsset asset, Organization org)
        {
            CurrentAsset = asset;
            CurrentOrganization = org;

            InitializeComponent();

            // Prefill with translations
            translatedTypes.Add(AppResources.lblImageTypeInfo);
            translatedTypes.Add(AppResources.lblImageTypeWriteOff);
            translatedTypes.Add(AppResources.lblImageTypeOther);

            Images = new ObservableCollection<AssetImageListItem>();
            // Every add and clear updates the title count, so the title follows the list without
            // separate calls.
            Images.CollectionChanged += new NotifyCollectionChangedEventHandler(ContentCollectionChanged);
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(GetType().Name);

                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(GetType().Name);
            }
            
            // Unsubscribing first keeps repeated appearances from stacking a second handler for
            // the same message.
            MessagingCenter.Unsubscribe<string>(this, "NavigationBack");
            MessagingCenter.Subscribe<string>(this, "NavigationBack", async (arg) =>
            {
                await HandleExit();
            });

            ImagesListView.ItemsSource = Images;

            // Permission check
            if (App.DataService.UserHasClaim("Permissions.InventoryAsset.Update"))
            {
                TakePhotoButton.IsEnabled = true;
            } else
            {
                TakePhotoButton.IsEnabled = false;
            }

            // ReloadRequired is cleared here and set again when an image is opened, so the list
            // shows its edit or deletion on return. After a capture, OnCapturePhoto reloads it.
            if (ReloadRequired)
            {
                ReloadImageList();
                ReloadRequired = false;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Removing the subscription here means a hidden page does not react to back messages.
            MessagingCenter.Unsubscribe<string>(this, "NavigationBack");
        }

        private void ContentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // On reload, Clear shows (0) first and each added image raises the count by one.
            RefreshTitle(Images.Count());
        }

        private async Task HandleExit()
        {
            // Check if parent has unsaved changes
            Page detailsParentPage = ((TabbedPage)this.Parent).Children.Where(x => x.GetType() == typeof(AssetDetailsEditable)).FirstOrDefault();

            if (detailsParentPage != null && ((AssetDetailsEditable)detailsParentPage).HasUnsavedChanges())
            {
                bool discardChanges = await DisplayAlert(AppResources.titleNotification, AppResources.msgUnsavedChanges, AppResources.btnDiscardChanges, AppResources.btnCancel);

                // Go back if user selects to discard changes
                if (!discardChanges)
                {
                    // Cancel keeps the user on the page with the sibling's changes intact.
                    return;
                }
            } 

            await Navigation.PopAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            // HandleExit needs an alert, so it runs asynchronously on the main thread and decides
            // whether to pop.
            Device.BeginInvokeOnMainThread(async () => {
                await HandleExit();
            });

            // Returning true stops the default back action, leaving HandleExit to decide.
            return true;
        }

        /**
         * Display current asset title format
         */
        public void RefreshTitle(int? count = null)
        {
            int totalImages = 0;

            // A given count is used as is, so no data service query is needed; with count 3 the
            // title ends in "(3)". Without a count the stored number for the asset is asked for.
            if (count != null)
            {
                totalImages = (int)count;
            }
            else
            {
                totalImages = App.DataService.GetNumberOfImagesForAsset(CurrentAsset);
            }

            // Title is set on the main thread because this may run from the collection change
            // handler or background work.
            Device.BeginInvokeOnMainThread(() =>
            {
                Title = AppResources.titleAssetImage + $"({totalImages})";
            });
        }

        private void ShowLoading()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadingSpinner.IsVisible = true;
                LoadingSpinner.IsRunning = true;
            });
        }

        private void HideLoading()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadingSpinner.IsVisible = false;
                LoadingSpinner.IsRunning = false;
            });
        }

        /// <summary>
        /// Adds images from the online history, flagged true in the item, so they sit with the
        /// local ones in one list.
        /// </summary>
        private async Task LoadOnlineImages(TimeZoneInfo localZone)
        {
            // Only load if service supports it
            if (App.DataService.IsImageHistorySupported())
            {
                PaginatedAssetImagesResponse imagePage = await App.DataService.GetOnlineImagesForAsset(CurrentAsset);

                // A null response, a false status or missing data adds nothing, and no error is
                // shown.
                if (imagePage != null && imagePage.Status && imagePage.Data != null)
                {
                    foreach (InventoryAssetImage onlineImage in imagePage.Data.Data.OrEmptyIfNull())
                    {
                        // Convert date for display
                        DateTime displayDate = onlineImage.CapturedDate.Value.AddHours(localZone.GetUtcOffset(DateTime.SpecifyKind(onlineImage.CapturedDate.Value, DateTimeKind.Utc)).TotalHours);

                        // The capture date is taken as UTC and shifted by the local offset in
                        // force at that moment, so daylight saving is respected; 10:00 UTC with a
                        // +2 hour offset shows 12:00.
                        Images.AddSorted(new AssetImageListItem(onlineImage.Id.Value, onlineImage.InventoryId, onlineImage.InventoryAssetId, onlineImage.Thumbnail, App.Helper.TrimStringSuperExtraLong(onlineImage.Description), displayDate, translatedTypes[(int)onlineImage.Type], true), new SortImageListItemByDateDESC());
                    }
                }
            }
        }

        /// <summary>
        /// Adds stored images with the same date conversion as online ones, flagged false in the
        /// item.
        /// </summary>
        private async Task LoadLocalImages(TimeZoneInfo localZone)
        {
            var localImages = await App.DataService.GetImagesForAsset(CurrentAsset);

            foreach (InventoryAssetImage localImage in localImages)
            {
                // Convert date for display
                DateTime displayDate = localImage.CapturedDate.Value.AddHours(localZone.GetUtcOffset(DateTime.SpecifyKind(localImage.CapturedDate.Value, DateTimeKind.Utc)).TotalHours);

                // Each image is inserted with the date-descending comparer, so online and local
                // images end up interleaved by date rather than grouped by source.
                Images.AddSorted(new AssetImageListItem(localImage.Id.Value, localImage.InventoryId, localImage.InventoryAssetId, localImage.Thumbnail, App.Helper.TrimStringSuperExtraLong(localImage.Description), displayDate, translatedTypes[(int)localImage.Type], false), new SortImageListItemByDateDESC());
            }
        }

        public async void ReloadImageList()
        {
            ShowLoading();
            // Clearing first keeps a reload from duplicating items already in the list.
            Images.Clear();

            // Get the time zone whose shift from UTC at each capture time is displayed
            var localZone = TimeZoneInfo.Local;

            // Online images are awaited before local ones, and the spinner stays up until both are
            // done.
            await LoadOnlineImages(localZone);

            await LoadLocalImages(localZone);

            HideLoading();
        }

        public async void OnCapturePhoto(object o, EventArgs e)
        {
            // Limit total number of images
            int countTotal = App.DataService.GetTotalNumberOfImages();

            // The cap compares against GetTotalNumberOfImages, not the per-asset count used by
            // RefreshTitle; at 50 or more nothing is captured.
            if (countTotal >= 50)
            {
                await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgMaxImageCount, countTotal.ToString()), AppResources.btnOk);

                return;
            }

            // Camera permissions
            if (!App.Helper.DeviceInfo.IsCameraPermissionGiven())
            {
                // Open settings if permission was already denied once
                if (App.Helper.DeviceInfo.IsCameraPermissionRejected())
                {
                    bool goToSettings = await DisplayAlert(AppResources.titleNotification, AppResources.msgPermissionRequestDenied, AppResources.btnApplicationSettings, AppResources.btnCancel);

                    if (goToSettings)
                    {
                        App.Helper.DeviceInfo.OpenApplicationSettings();
                    }
                } else
                {
                    App.Helper.DeviceInfo.RequestCameraPermissions();
                }

                // Capture does not continue after a request or a trip to settings; the user has to
                // tap again.
                return;
            }

            try
            {
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert(AppResources.titleError, AppResources.msgNoCamera, AppResources.btnOk);

                    return;
                }

                var photo = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions()
                {
                    SaveToAlbum = false,
                    Name = "frontmanFind",
                    CompressionQuality = 92
                });

                // Back out if no picture has been taken
                if (photo == null)
                {
                    return;
                }

                // Analytics: track picture taken
                await App.Analytics.TrackAssetImageTaken();

                // Resize image and thumbnail
                var photoStream = photo.GetStream();
                // The whole photo is read into one buffer sized by the stream length before the
                // stream and media file are disposed.
                byte[] photoBytes = new byte[photoStream.Length];
                await photoStream.ReadAsync(photoBytes, 0, (int)photoStream.Length);
                photoStream.Dispose();
                photo.Dispose();

                // Both sizes are made from the original bytes, not from each other, with 1600 by
                // 1200 for the image and 128 by 128 for the thumbnail.
                byte[] resizedImage = await App.Helper.ImageResizer.ResizeImage(photoBytes, 1600, 1200);
                byte[] resizedThumbnail = await App.Helper.ImageResizer.ResizeImage(photoBytes, 128, 128);
                // The base64 strings go into the model below, whose capture date is stored as UTC
                // to match the conversion in the load methods.
                string base64ResizedImg = Convert.ToBase64String(resizedImage);
                string base64ResizedThumb = Convert.ToBase64String(resizedThumbnail);   

                // Model for saving to DB
                InventoryAssetImage newImage = new InventoryAssetImage
                {
                    AssetCode = CurrentAsset.Code,
                    Description = null,
                    Image = base64ResizedImg,
                    Thumbnail = base64ResizedThumb,
                    Type = ImageType.Info,
                    CapturedDate = DateTime.UtcNow,
                    InventoryId = CurrentAsset.Inventory,
                    InventoryAssetId = CurrentAsset.Id.Value
                };

                // Set organization if one is given
                if (CurrentOrganization != null)
                {
                    // Without an organization the code is left unset on the new image.
                    newImage.OrganizationCode = CurrentOrganization.Code;
                }

                // Handle saving
                if (App.DataService.SaveNewAssetImage(newImage))
                {
                    // Mark asset as changed
                    CurrentAsset.HasChanged = true;
                    // The asset is marked changed and saved only after the image itself was saved.
                    App.DataService.SaveAssetDetails(CurrentAsset);

                    // ReloadRequired is false by now, so the list is reloaded here rather than in
                    // OnAppearing.
                    ReloadImageList();
                }
                else
                {
                    await DisplayAlert(AppResources.titleSave, AppResources.msgImageSaveFailed, AppResources.btnOk);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged and the user sees no message.
                await App.Logger.Error(TAG + ".OnCapturePhoto", "An error occurred while trying to capture photo.", ex);
            }
        }

        public async void OnImageItemTapped(object sender, SelectedItemChangedEventArgs e)
        {
            // Open image edit page on tap
            AssetImageListItem selectedImage = (AssetImageListItem)e.SelectedItem;
            // A cleared selection opens nothing.
            if (selectedImage == null)
            {
                return;
            }
            // Set before pushing the edit page so OnAppearing reloads the list on return.
            ReloadRequired = true;
            await Navigation.PushAsync(new AssetDetailsImageEdit(selectedImage));
        }
    }

    /// <summary>
    /// Turns a base64 string bound in the list into an image source; null yields no image.
    /// </summary>
    public class ConverterBase64ImageSource : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string source = (string)value;

            if (source == null)
                return null;

            var imageBytes = System.Convert.FromBase64String(source);
            // The bytes are decoded once, and each call of the factory wraps them in a new stream
            // so the image can be read again.
            return ImageSource.FromStream(() => new System.IO.MemoryStream(imageBytes));
        }

        // Converting the other way around
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; converting back is not supported.
            throw new NotSupportedException();
        }
    }
}
