/*
 * Displays an error page whose title and message text are supplied by the caller.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ErrorPage : ContentPage
  {
    public ErrorPage(string title, string message)
    {
      // Must run first, since it creates the XAML controls that LblMessage refers to.
      InitializeComponent();
      Title = title;
      LblMessage.Text = message;
    }

  }
}
