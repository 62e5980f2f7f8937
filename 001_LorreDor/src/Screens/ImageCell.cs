/*
 * Builds a list cell that stacks a bold description, a bold capture date and an image decoded from
 * a Base64 string, top to bottom.
 */
using LorreDor.Model.Scan;
using Plugin.Media.Abstractions;
using System;
using Xamarin.Forms;

namespace LorreDor.Screens
{
    internal class ImageCell : ViewCell
    {
        public ImageCell(string description, string data, string capturedDate)
        {
            Label descriptionLabel = new Label
            {
                Text = description,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold
            };

            Label dateLabel = new Label
            {
                Text = capturedDate,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold
            };

            // The factory decodes the Base64 data only when the image source opens the stream, so
            // invalid data fails at load time, not in this constructor.
            ImageSource image = ImageSource.FromStream(() =>
            {
                return new System.IO.MemoryStream(Convert.FromBase64String(data));
            });

            Image img = new Image
            {
                Source = image
            };

            StackLayout wrapper = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Padding = new Thickness(15, 5, 5, 15)
            };

            // The order of adds sets the vertical order: description, date, then image.
            wrapper.Children.Add(descriptionLabel);
            wrapper.Children.Add(dateLabel);
            wrapper.Children.Add(img);

            View = wrapper;
        }
    }
}
