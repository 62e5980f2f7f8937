/*
 * Builds the tabbed settings screen, adding an RFID settings tab only when RFID is enabled.
 */
using ObleMex.Rfid.AsciiProtocol.Connections;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LorreDor.Screens
{
	public partial class SettingsTabbed : TabbedPage
	{
		public SettingsTabbed ()
		{
			InitializeComponent ();

            // Appended after InitializeComponent, so this tab comes after any tabs declared in
            // XAML.
            if (App.DataService.IsRFIDEnabled()) { this.Children.Add(new SettingsRfid()); }

            this.CurrentPageChanged += delegate
            {
            };
		}
	}
}
