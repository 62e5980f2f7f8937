using LorreDor.Model.Enums;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace LorreDor.Helpers
{
    /// <summary>
    /// Shared helpers behind App.Helper: the platform services and small text, JSON and EPC tools.
    /// </summary>
    public class Helper
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault();

        public IDeviceInfo DeviceInfo => DependencyService.Get<IDeviceInfo>();
        public ISound Sound => DependencyService.Get<ISound>();
        public IImageResizer ImageResizer => DependencyService.Get<IImageResizer>();

        public void Vibrate(VibrateType type)
        {
            if (type == VibrateType.Error)
            {
                Sound.Vibrate(Constants.ErrorVibrateDuration, Constants.ErrorVibratePulses);
            }
            else
            {
                Sound.Vibrate(Constants.SuccessVibrateDuration, Constants.SuccessVibratePulses);
            }
        }

        /// <summary>
        /// An EPC that holds a code is the code's ASCII bytes in hex, padded with zero bytes, e.g.
        /// "4C30303100000000" is "L001". Anything else (null, odd length, non-hex, bytes that are
        /// not printable ASCII) gives null.
        /// </summary>
        public string DecodeEPC(string epc)
        {
            if (string.IsNullOrEmpty(epc) || epc.Length % 2 != 0 || !epc.All(Uri.IsHexDigit))
            {
                return null;
            }

            var bytes = Enumerable.Range(0, epc.Length / 2).Select(i => Convert.ToByte(epc.Substring(i * 2, 2), 16)).ToArray();
            string code = Encoding.ASCII.GetString(bytes).Trim('\0');

            return code.Length > 0 && code.All(c => c >= 0x20 && c < 0x7F) ? code : null;
        }

        public string TrimString(string value)
        {
            return Trim(value, 20);
        }

        public string TrimStringExtraLong(string value)
        {
            return Trim(value, 35);
        }

        public string TrimStringSuperExtraLong(string value)
        {
            return Trim(value, 60);
        }

        private string Trim(string value, int length)
        {
            return value == null || value.Length <= length ? value : value.Substring(0, length - 3) + "...";
        }

        public string SafeString(string value)
        {
            return value ?? string.Empty;
        }

        public string GetLocalisedDuration(TimeSpan duration)
        {
            return duration.ToString(@"hh\:mm\:ss", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// An empty stream gives default(T).
        /// </summary>
        public T Deserialize<T>(Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
            {
                return Serializer.Deserialize<T>(reader);
            }
        }

        /// <summary>
        /// Writes the JSON and rewinds the stream, which stays open for the caller to read.
        /// </summary>
        public void SerializeJsonIntoStream(object value, Stream stream)
        {
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            {
                Serializer.Serialize(writer, value);
            }
            stream.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Doubles single quotes for SQL built as text; null stays null.
        /// </summary>
        public string EscapeSingleQuoteForSqlite(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
