/*
 * Page that shows an inventory sync: it builds a view model from the constructor flags, binds it,
 * and forwards the page's appearing and disappearing events to it, handing over the SyncProgress
 * element from the XAML. For an initial sync it hides the back button and uses its own title.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LorreDor.Model.ViewModels;
using LorreDor.Model.DB;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncV2 : ContentPage
    {
        private SyncV2ViewModel ViewModel;

        public SyncV2(Model.DB.Inventory Inventory, bool autoStart = false, bool initialSync = false, bool demoMode = false)
        {
            ViewModel = new SyncV2ViewModel(Inventory, autoStart, initialSync, demoMode);
            // BindingContext is set before InitializeComponent, so bindings built from the XAML
            // find the view model at once.
            BindingContext = ViewModel;
            InitializeComponent();
            
            if (initialSync)
            {
                NavigationPage.SetHasBackButton(this, false);
                Title = Lang.Resx.AppResources.titleInitialSync;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Because the override is async void, an exception from this await cannot be caught by
            // whoever raised the appearing event.
            await ViewModel.OnAppearing(SyncProgress);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.OnDisappearing();
        }
    }
}
