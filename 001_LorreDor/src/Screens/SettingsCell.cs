/*
 * Builds a list cell showing a setting's name in large bold text above its value in small bold
 * text.
 */
using LorreDor.Helpers;
using LorreDor.Lang.Resx;
using Xamarin.Forms;

namespace LorreDor.Screens
{
    internal class SettingsCell : ViewCell
    {
        public SettingsCell(string name, string value)
        {
            Label nameLabel = new Label
            {
                Text = name,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold
            };

            // Font size 10 against the name's 20 keeps the value visibly secondary.
            Label valueLabel = new Label
            {
                Text = value,
                FontSize = 10,
                FontAttributes = FontAttributes.Bold
            };

            // Thickness takes left, top, right, bottom, giving 15, 5, 5 and 15, the same padding
            // as ImageCell.
            StackLayout wrapper = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Padding = new Thickness(15, 5, 5, 15)
            };

            wrapper.Children.Add(nameLabel);
            wrapper.Children.Add(valueLabel);

            View = wrapper;
        }
    }
}
