/*
 * Shows one inventory asset as a tabbed page whose tabs depend on the requested details mode. The
 * constructor loads the XAML, keeps the asset and audit mode, then adds child pages in a fixed
 * order. The organization is passed only to the images tab.
 */
using LorreDor.Data.Enums;
using LorreDor.Logic.Extensions;
using LorreDor.Model.DB;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class AssetDetailsTabbed : TabbedPage
    {
        /// <summary>
        /// The same asset reference is handed to every child page the switch creates.
        /// </summary>
        Model.DB.InventoryAsset currentAsset;
        /// <summary>
        /// Forwarded only to the editable tab.
        /// </summary>
        AuditMode CurrentAuditMode;
        /// <summary>
        /// Builds the tabs for the given asset according to the requested mode.
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="organization"></param>
        /// <param name="mode"></param>
        /// <param name="auditMode"></param>
        public AssetDetailsTabbed(InventoryAsset asset, Organization organization, AssetDetailsMode mode, AuditMode auditMode)
        {
            InitializeComponent();
            currentAsset = asset;
            CurrentAuditMode = auditMode;
            // Any mode value outside these four cases adds no children, leaving an empty tab bar.
            switch (mode)
            {
                // Only this mode sets a title, and it puts the editable tab first, so that tab is
                // the one selected on opening.
                case AssetDetailsMode.New:
                    {
                        Title = Lang.Resx.AppResources.titleAddNewAsset;
                        Children.Add(new AssetDetailsEditable(currentAsset, true, CurrentAuditMode));
                        Children.Add(new AssetDetailsOverview(currentAsset));
                        break;
                    }
                case AssetDetailsMode.DetailsOnly:
                    {
                        Children.Add(new AssetDetailsOverview(currentAsset));
                        break;
                    }
                case AssetDetailsMode.Full:
                    {
                        Children.Add(new AssetDetailsOverview(currentAsset));

                        // The flag passed here is false, while New passes true.
                        Children.Add(new AssetDetailsEditable(currentAsset, false, CurrentAuditMode));

                        Children.Add(new AssetDetailsImages(currentAsset, organization));
                        break;
                    }
                // Without this tab, modes other than Full and ImagesOnly never receive the
                // organization.
                case AssetDetailsMode.ImagesOnly:
                    {
                        Children.Add(new AssetDetailsImages(currentAsset, organization));
                        break;
                    }
            }
        }
    }
}
