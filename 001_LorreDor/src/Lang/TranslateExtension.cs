using System;
using LorreDor.Lang;
using LorreDor.Lang.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor
{
    /// <summary>
    /// Gives XAML the resource string of a key, e.g. Title="{i18n:Translate titleHelp}", in the
    /// device's culture. An unknown key shows as itself.
    /// </summary>
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return "";

            var culture = DependencyService.Get<ILocalize>()?.GetCurrentCultureInfo();

            return AppResources.ResourceManager.GetString(Text, culture) ?? Text;
        }
    }
}
