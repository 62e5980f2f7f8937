/*
 * Shows one stored asset image with its comment and type, and lets the user edit or delete it
 * unless the item is marked online. The constructor fills the type picker, then either adds save
 * and delete toolbar buttons or disables the inputs. Each time the page appears it logs analytics,
 * reloads the image record through App.DataService into CurrentImage, and RefreshData copies its
 * fields and decoded picture into the controls. Save and delete both act on CurrentImage and close
 * the page on success.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.IO;

using ZXing;

using LorreDor.Model;
using LorreDor.Data;
using LorreDor.Data.Enums;
using LorreDor.Data.ListView;
using LorreDor.Helpers;
using LorreDor.Model.DB;
using LorreDor.Model.ListView;
using LorreDor.Model.ListView.Settings;
using LorreDor.Services.DB;
using LorreDor.Services.Interfaces;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetDetailsImageEdit : ContentPage
    {

        private readonly AssetImageListItem Item;
        /// <summary>
        /// Set only when OnAppearing's load returns a record; save, delete and RefreshData all read
        /// it.
        /// </summary>
        private InventoryAssetImage         CurrentImage;

        /// <summary>
        /// Separates the first appearance from later returns to the page, so analytics records an
        /// open once and a resume afterwards.
        /// </summary>
        bool IsFirstStart = true;

        public AssetDetailsImageEdit(AssetImageListItem imageItem)
        {
            InitializeComponent();

            Item = imageItem;

            // The picker index is cast directly to and from ImageType, so the order of these items
            // must line up with the enum's numeric values.
            ImageTypePicker.Items.Add(Lang.Resx.AppResources.lblImageTypeInfo);
            ImageTypePicker.Items.Add(Lang.Resx.AppResources.lblImageTypeWriteOff);
            ImageTypePicker.Items.Add(Lang.Resx.AppResources.lblImageTypeOther);

            // Online images are view-only: no toolbar buttons are added and both inputs are
            // disabled.
            if (!imageItem.IsOnline)
            {
                var saveButton = new ToolbarItem
                {
                    IconImageSource = "checkIcon"
                };

                saveButton.Clicked += OnSaveDetails;
                ToolbarItems.Add(saveButton);

                var deleteButton = new ToolbarItem
                {
                    IconImageSource = "deleteIcon"
                };

                deleteButton.Clicked += OnDeleteImage;
                ToolbarItems.Add(deleteButton);
            }
            else
            {
                CommentValue.IsEnabled  = false;
                ImageTypePicker.IsEnabled   = false;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Пишем в Аналитику о том, что страница загрузилась
            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(this.GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(this.GetType().Name);
            }

            ShowLoading();

            // The record is reloaded on every appearance, so unsaved edits are replaced by the
            // stored values when the page reappears.
            var ImageItem = await App.DataService.GetInventoryAssetImage(

                Item.InventoryId,
                Item.AssetId,
                Item.Id,
                Item.IsOnline
            );

            // When nothing is found, CurrentImage and the controls keep whatever they held before.
            if (ImageItem != null)
            {
                CurrentImage = ImageItem;
                RefreshData();
            }

            HideLoading();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        void ShowLoading()
        {
            LoadingSpinner.IsVisible = true;
            LoadingSpinner.IsRunning = true;
        }

        void HideLoading()
        {
            LoadingSpinner.IsVisible = false;
            LoadingSpinner.IsRunning = false;
        }

        /// <summary>
        /// Проверка перед сохранением введённой информации
        /// </summary>
        public async void OnSaveDetails(object o, EventArgs e)
        {
            try
            {
                // A cleared comment is stored as null rather than an empty string, so it matches a
                // comment that was never set.
                if (CommentValue.Text == null || CommentValue.Text.Length == 0)
                {
                    CurrentImage.Description = null;
                }
                else
                {
                    CurrentImage.Description = CommentValue.Text;
                }

                // SelectedIndex is -1 when nothing is chosen; in that case the stored type is left
                // unchanged.
                if (ImageTypePicker.SelectedIndex >= 0)
                {
                    CurrentImage.Type = (ImageType)ImageTypePicker.SelectedIndex;
                }

                // The update runs synchronously; a false result and a thrown exception both end in
                // the same failure alert.
                bool Success = App.DataService.UpdateAssetImage(CurrentImage);

                if (Success)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    await DisplayAlert(

                        Lang.Resx.AppResources.titleImageUpdate,
                        Lang.Resx.AppResources.msgImageUpdateFailed,
                        Lang.Resx.AppResources.btnOk
                    );
                }
            }
            catch
            {
                // Any exception while saving is reported as a failed update, and the page stays
                // open with the user's edits.
                await DisplayAlert(Lang.Resx.AppResources.titleImageUpdate, Lang.Resx.AppResources.msgImageUpdateFailed, Lang.Resx.AppResources.btnOk);
            }
        }

        public async void OnDeleteImage(object o, EventArgs e)
        {
            // With both accept and cancel buttons, DisplayAlert returns true only when the user
            // taps Yes.
            bool Response = await DisplayAlert(

                Lang.Resx.AppResources.titleImageDelete,
                Lang.Resx.AppResources.msgAskDeleteImage,
                Lang.Resx.AppResources.btnYes,
                Lang.Resx.AppResources.btnCancel
            );

            if (Response)
            {
                bool Success = App.DataService.DeleteAssetImage(CurrentImage);

                if (Success)
                {
                    await DisplayAlert(

                        Lang.Resx.AppResources.titleImageDelete,
                        Lang.Resx.AppResources.msgImageDeleted,
                        Lang.Resx.AppResources.btnOk
                    );

                    // Runs after the confirmation alert is dismissed, so the user sees the result
                    // before leaving the page.
                    await Navigation.PopAsync();
                }
                else
                {
                    await DisplayAlert(

                        Lang.Resx.AppResources.titleImageDelete,
                        Lang.Resx.AppResources.msgImageDeleteFailed,
                        Lang.Resx.AppResources.btnOk
                    );
                }
            }
        }        

        public void RefreshData()
        {
            // Отображаем комментарий для изображения
            CommentValue.Text   = CurrentImage.Description;
            // Casts the stored type back to a picker position using the same order the constructor
            // added the items in.
            ImageTypePicker.SelectedIndex = (int)CurrentImage.Type;

            // Отображаем изображение
            byte[] imageBytes = Convert.FromBase64String(CurrentImage.Image);

            // The decoded bytes are captured once; the factory wraps them in a fresh MemoryStream
            // each time the image source reads them.
            ImagePreview.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
        }
    }
}
