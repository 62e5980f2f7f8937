/*
 * Reports the current culture and applies the app's locale.
 */
using System.Globalization;

namespace LorreDor.Lang
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale();
    }
}
