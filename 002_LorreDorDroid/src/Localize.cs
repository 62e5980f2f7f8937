/*
 * Maps the Java default locale to a .NET CultureInfo, recognising only Slovenian, Latin-script
 * Serbian and Macedonian and falling back to en-US for anything else. SetLocale applies the result
 * to the calling thread's culture and UI culture.
 */
using Java.Util;
using System;
using System.Globalization;
using System.Threading;
using LorreDor.Lang;

namespace LorreDor.Droid
{
    class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            try
            {
                var androidLocale = Java.Util.Locale.Default;
                return AndroidLocaleConverter(androidLocale.ToString());
            }
            catch (Exception)
            {
                // Any failure while reading or converting the locale yields en-US; SetLocale has
                // no such guard.
                return new CultureInfo("en-US");
            }
        }

        public void SetLocale()
        {
            var androidLocale = Java.Util.Locale.Default;
            var netLocale = AndroidLocaleConverter(androidLocale.ToString());

            Thread.CurrentThread.CurrentCulture = netLocale;
            Thread.CurrentThread.CurrentUICulture = netLocale;
        }

        private CultureInfo AndroidLocaleConverter(string androidLocale)
        {
            string netLocale = null;
            switch (androidLocale)
            {
                case "sl_SI":
                    netLocale = "sl-SI";
                    break;
                // Java's Locale.toString writes the script after an underscore and #, so Serbian
                // Latin arrives as sr_RS_#Latn.
                case "sr_RS_#Latn":
                    netLocale = "sr-Latn-RS";
                    break;
                case "mk_MK":
                    netLocale = "mk-MK";
                    break;
                default:
                    netLocale = "en-US";
                    break;
            }
            return new CultureInfo(netLocale);
        }
    }
}
