using LorreDor.Data.Enums;
using LorreDor.Helpers;
using LorreDor.Lang.Resx;
using LorreDor.Model.ListView;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class Report : ContentPage
    {
        private bool IsFirstStart = true;
        private ReportType type;
        private MyTimer timer;
        private System.Collections.ObjectModel.ObservableCollection<ReportListItem> reportData;
        private string TAG = "Report";

        public Report()
        {
            InitializeComponent();
        }
        /// <summary>
        /// type defaults to the first ReportType value when the parameterless constructor is used.
        /// </summary>
        public Report(ReportType type)
        {
            this.type = type;
            InitializeComponent();
        }

        protected override async void OnAppearing()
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

            switch (type)
            {
                case ReportType.AddedAssets:
                    Title = AppResources.lblAddedAssets;
                    break;
                case ReportType.AllAssets:
                    Title = AppResources.lblTotalAssets;
                    break;
                case ReportType.AllLocations:
                    Title = AppResources.lblTotalLocations;
                    break;
                case ReportType.VisitedLocations:
                    Title = AppResources.lblVisitedLocations;
                    break;
                case ReportType.RemainingLocations:
                    Title = AppResources.lblRemainingLocations;
                    break;
                case ReportType.MovedAssets:
                    Title = AppResources.lblMovedAssets;
                    break;
                case ReportType.WriteOffAssets:
                    Title = AppResources.lblWrittenOffAssets;
                    break;
                case ReportType.AuditedAssets:
                    Title = AppResources.lblAuditedAssets;
                    break;
            }

            // Data is reloaded every time the page appears, so the list reflects changes made on
            // pages opened from here.
            LoadData();
        }

        /// <summary>
        /// This method is async void so the filter timer can call it directly. It clears the list
        /// and shows the spinner, fills the list on a background task, and assigns ItemsSource back
        /// on the caller's context.
        /// </summary>
        public async void LoadData()
        {
            // Switch visibility
            ActivityIndicator.IsVisible = true;
            ReportListView.ItemsSource = null;

            // Set lists row-height depending on type beeing opened
            if (type == ReportType.AllLocations || type == ReportType.RemainingLocations || type == ReportType.VisitedLocations)
            {
                ReportListView.RowHeight = 120;
            }

            // Barcode.Text is read inside Task.Run, so the filter uses whatever text the entry
            // holds when the task runs.
            reportData = await Task.Run(async () =>
            {
                // Get data from DB based on passed inital type and free text filter
                var filteredData = await App.DataService.GetReportData(type, Barcode.Text);

                // Create ListView friendly Items
                var reportData = new System.Collections.ObjectModel.ObservableCollection<ReportListItem>();
                foreach (var item in filteredData)
                {
                    try
                    {
                        // Convert nullable DateTime to DateTime with local timezone, at its own date
                        var localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(item.ChangedDate.Value, DateTimeKind.Utc));

                        // A null ChangedDate throws on its first read above, and the item is
                        // replaced by a placeholder row instead of ending the whole load.
                        var date = item.ChangedDate.Value.AddHours(localOffset.TotalHours);

                        if (type == ReportType.AllLocations || type == ReportType.RemainingLocations || type == ReportType.VisitedLocations)
                        {
                            // Additional1 and Additional2 are joined as a ratio, for example 3 and
                            // 10 become "3/10".
                            reportData.Add(new ReportListItem(item.Name, item.Code, date.ToString(), AppResources.lblLocationStatus, item.Additional1 + "/" + item.Additional2, item.NewName, item.NewCode));
                        }
                        else
                        {
                            reportData.Add(new ReportListItem(item.Name, item.Code, date.ToString(), item.NewName, item.NewCode));
                        }
                    }
                    catch (Exception exception)
                    {
                        await App.Logger.Error(TAG, "Enable to add item to report list.", exception);
                        reportData.Add(new ReportListItem(App.Helper.TrimString("#"), "#", "#", "", ""));
                    }
                }

                // Controls may only be touched on the UI thread, and this code runs on the pool
                // thread started by Task.Run.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Switch visibility
                    ActivityIndicator.IsVisible = false;
                    ReportListView.IsVisible = true;
                });

                return reportData;
            });

            ReportListView.ItemsSource = reportData;
        }

        public void OnTextChanged(object o, EventArgs e)
        {
            // This debounces typing: each keystroke restarts one shared timer, so LoadData runs
            // once after input pauses for Constants.FilterTimeout milliseconds.
            if (timer == null)
            {
                timer = new MyTimer(TimeSpan.FromMilliseconds(Constants.FilterTimeout), LoadData);
                timer.Start();
            }
            else
            {
                timer.Stop();
                timer.Start();
            }
        }

        private void ListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem becomes null when it is cleared below, which raises this handler again.
            // The cast then gives null, IndexOf returns -1, and the index guard skips it.
            int index = reportData.IndexOf((ReportListItem)ReportListView.SelectedItem);

            // Only reinitialize the list if there is an item to represent
            if (index >= 0)
            {
                if (reportData[index].HasItemChanged())
                {
                    ReportListView.BeginRefresh();
                    reportData[index].InverseShowNew();
                    // The source is reassigned so the ListView redraws the toggled row.
                    ReportListView.ItemsSource = null;
                    ReportListView.ItemsSource = reportData;
                    ReportListView.EndRefresh();
                    // The selection is cleared so the same row can be tapped again to toggle it
                    // back.
                    ReportListView.SelectedItem = null;
                }
            }
        }
    }
}
