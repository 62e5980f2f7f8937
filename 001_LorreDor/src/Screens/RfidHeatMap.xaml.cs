/*
 * Shows a live signal-strength bar for one RFID tag, chosen by the tag id passed to the
 * constructor. Each time the page appears, it logs analytics, makes sure a reader is connected and
 * enabled, and subscribes to scan results from App. Matching results are mapped linearly from dBm
 * to a bar height and a colour, then drawn on the UI thread. The mapping factors are computed once
 * in the constructor, so the RSSI range and height fields must be set before that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.Helpers.Extensions;
using LorreDor.Lang.Resx;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.Enums;
using LorreDor.Model.RFID;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RfidHeatMap : ContentPage
    {
        /// <summary>
        /// Slope and intercept of the dBm-to-height line, stored as ints.
        /// </summary>
        private int CalculatedMultiplier;
        private int CalculatedSupplement;
        private string CurrentTag { get; set; }
        private bool IsFirstStart = true;

        private int MaxGraphHeight = 300;
        private int MinRssi = -70;
        private int MaxRssi = -30;

        public RfidHeatMap(string tag)
        {
            InitializeComponent();
            this.CurrentTag = tag;

            CalculateValuesForGraphCalculation();
        }

        private void CalculateValuesForGraphCalculation()
        {
            // Integer division: -300 / -40 gives 7, not 7.5.
            this.CalculatedMultiplier = (0 - this.MaxGraphHeight) / (this.MinRssi - this.MaxRssi);
            // 300 - 7 * -30 gives 510, so -30 dBm maps to 300 and -70 dBm maps to 20 rather than
            // 0.
            this.CalculatedSupplement = this.MaxGraphHeight - (this.CalculatedMultiplier * this.MaxRssi);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The first appearance counts as a page open and later appearances count as resumes.
            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(GetType().Name);
            }

            await ReconnectRFID();

            // Removing any earlier subscription first keeps repeated appearances from stacking
            // duplicate handlers.
            MessagingCenter.Unsubscribe<App, List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString());
            MessagingCenter.Subscribe<App, List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString(), async (sender, items) =>
            {
                // With no tag chosen, scan results are ignored.
                if (this.CurrentTag == null)
                {
                    return;
                }

                // Only the first result whose id matches, ignoring case, is drawn.
                var tag = items.FirstOrDefault((x) => x.Id.EqualsIgnoreCase(this.CurrentTag));
                if (tag == null)
                {
                    return;
                }

                // The callback may run off the UI thread, so drawing is marshalled to it.
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.DrawGraph(tag.Strength);
                });
            });
        }

        void DrawGraph(double rssi) {

            // For example, -50 dBm gives 7 * -50 + 510 = 160. Values outside roughly -72.8 to -30
            // dBm are clamped below.
            double calculatedHeight = this.CalculatedMultiplier * rssi + this.CalculatedSupplement;
            if (calculatedHeight < 0)
            {
                calculatedHeight = 0;
            }

            if (calculatedHeight > MaxGraphHeight)
            {
                calculatedHeight = MaxGraphHeight;
            }

            this.LblStrength.Text = $"{rssi} dBm";

            // The clamped height becomes a 0–100 percentage: 160 of 300 gives 53.
            StrengthIndicator.BackgroundColor = Color.FromHex(this.CalculateGradientForPercentage((int)(calculatedHeight / MaxGraphHeight * 100)));
            StrengthIndicator.HeightRequest = calculatedHeight;
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Without this, the page would keep receiving and drawing scans while hidden.
            MessagingCenter.Unsubscribe<App, List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString());
        }

        private async Task ReconnectRFID()
        {
            var reader = await App.RfidReader.GetConnectedReader();
            var bindRequired = false;

            // When no reader is connected, a reconnect is tried only to the reader whose
            // description matches the last one stored.
            if (reader == null)
            {
                // Try to reconnect
                var lastConnected = App.DataService.GetLastConnectedReader();
                if (lastConnected != null)
                {
                    var availableReaders = await App.RfidReader.GetAvailableReaders();
                    var requiredDevice = availableReaders.Where(x => x.Description == lastConnected).FirstOrDefault();
                    if (requiredDevice != null)
                    {
                        try {
                            var result = await App.RfidReader.Connect(requiredDevice);

                            // A null result or a false status leaves the reader unbound.
                            if (result == null || result.Status == false)
                            {
                                bindRequired = false;
                            } else
                            {
                                bindRequired = true;
                            }
                        }
                        catch (Exception)
                        {
                            await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderConnectionError, AppResources.btnOk);
                        }

                        
                    }
                }
            }
            else
            {
                bindRequired = true;
            }


            // The reader is enabled for an existing connection or a successful reconnect. Every
            // other path shows the not-connected alert.
            if (bindRequired)
            {
                App.RfidReader.EnableReader();
            }
            else
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderNotConnected, AppResources.btnOk);
            }
        }

        private string CalculateGradientForPercentage(int percent)
        {
            Color StartColor = Color.FromHex("#8BC34A");
            Color EndColor = Color.FromHex("#F44336");

            // At 0 the result is the start colour and at 100 the end colour. Each channel is
            // interpolated linearly between the two.
            double percentage = percent * 0.01;

            var mr = StartColor.R + percentage * (EndColor.R - StartColor.R);
            var mg = StartColor.G + percentage * (EndColor.G - StartColor.G);
            var mb = StartColor.B + percentage * (EndColor.B - StartColor.B);

            // Color channels are doubles in the range 0 to 1 and are scaled to 0–255 for the
            // two-digit hex output.
            var red = (int)(mr * 255);
            var green = (int)(mg * 255);
            var blue = (int)(mb * 255);

            return string.Format("#{0:X2}{1:X2}{2:X2}", red, green, blue);
        }

        public async void OnClear(object o, EventArgs e)
        {
            // Resets only the bar height and label. The bar colour keeps its last value.
            StrengthIndicator.HeightRequest = 0;
            this.LblStrength.Text = $"0 dBm";
        }
    }
}
