/*
 * Rewrites a scanned barcode with a Lua script run by MoonSharp and read from the BarcodeException
 * setting. The script is a string.Format template: {0} receives the escaped barcode data, and {1}
 * to {3} receive the location, cost center and asset code lengths. The script must return a string
 * and a number; the string replaces the barcode data, and the number picks the barcode type. The
 * same Barcode object is changed in place and returned. It comes back unchanged when the setting
 * is empty, and null on any error.
 */
using LorreDor.Model.Scan;
using LorreDor.Model.DB;
using LorreDor.Data.Enums;
using MoonSharp.Interpreter;
using System;
using System.Text;
using System.Threading.Tasks;

namespace LorreDor.CodeException
{
    class FindScriptEngine : IScriptEngine
    {
        public async Task<Barcode> TransformCode(Barcode original)
        {
            try
            {
                Setting setting = App.DataService.GetSetting(SettingKeys.BarcodeException);
                // A missing, null or whitespace-only setting skips the script, so the barcode is
                // returned as scanned.
                if (setting != null && setting.SettingValue != null && setting.SettingValue.Trim().Length > 0)
                {
                    string script = setting.SettingValue.Trim();

                    int locationCodeLength = App.DataService.GetLocationCodeLength();
                    int costCenterCodeLength = App.DataService.GetCostCenterCodeLength();
                    int assetCodeLength = App.DataService.GetAssetCodeLength();

                    // Because the script passes through string.Format, any literal brace in the
                    // Lua code, such as a table constructor, must be written doubled as {{ }}. A
                    // single brace makes Format throw, and the method then returns null.
                    DynValue result = Script.RunString(string.Format(script, EscapeLuaString(original.Data), locationCodeLength, costCenterCodeLength, assetCodeLength));

                    // Results are read by position: the first value is the new code and the second
                    // is a number truncated to int. An exception while reading them is caught
                    // below.
                    string transformedCode = result.Tuple[0].String;
                    int typeCode = (int)result.Tuple[1].Number;

                    original.Data = transformedCode;
                    // Type codes 1, 2 and 3 map to Location, CostCenter and Asset. Any other
                    // number, for example 0 or 2.7 (truncated to 2 only if it is at least 2),
                    // follows the int cast; 0 gives Unknown.
                    switch (typeCode)
                    {
                        case 1:
                            original.Type = BarcodeType.Location;
                            break;
                        case 2:
                            original.Type = BarcodeType.CostCenter;
                            break;
                        case 3:
                            original.Type = BarcodeType.Asset;
                            break;
                        default:
                            original.Type = BarcodeType.Unknown;
                            break;
                    }
                }// else original stays unchanged
            }
            catch (Exception e)
            {
                await App.Logger.Error("FindScriptEngine.TransformCode", "An error occurred while processing barcode exception.", e);
                // Callers get null and not the original barcode, so they must handle a null
                // result.
                return null;
            }
            return original;
        }

        /// <summary>
        /// Each backslash, quote, apostrophe, square bracket, control character below space, and
        /// DEL becomes a backslash followed by its three-digit decimal code. For example, '"'
        /// becomes \034 and '[' becomes \091. The zero-padded D3 form stops a following digit from
        /// joining the escape: a tab followed by '5' gives \0095, which Lua reads as \009 and then
        /// 5. A null value returns null, which string.Format renders as an empty string.
        /// </summary>
        private static string EscapeLuaString(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '"' || c == '\'' || c == '[' || c == ']' || c < ' ' || c == '\x7f')
                {
                    sb.Append('\\').Append(((int)c).ToString("D3"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
