// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: the resource
// lookup and the shared constants that src/ reads. There are no resource texts: a key is its own text.
namespace Quantum.FrameWorkCore.WebUI
{
    using global::System.Globalization;

    public static class C
    {
        /// <summary>Yes/no flags as the tables store them.</summary>
        public const string Y = "Y";
        public const string N = "N";
        public const string Yes = "Y";
        public const string No = "N";
        public const string yn_y = "Y";
        public const string yn_n = "N";

        /// <summary>Separator used to join key parts (owner + sku, ...).</summary>
        public const string cSeparator = "|";

        /// <summary>Message keys: their value is the key itself, to be passed to <see cref="R(string)"/>.</summary>
        public const string STOCK_NOT_FOUNT_ERROR = nameof(STOCK_NOT_FOUNT_ERROR);
        public const string SHIPPING_NO_STOCKUP_LPN_ERROR = nameof(SHIPPING_NO_STOCKUP_LPN_ERROR);
        public const string SKU_NOT_EXIST = nameof(SKU_NOT_EXIST);
        public const string BaseInfoService_000062 = nameof(BaseInfoService_000062);

        /// <summary>inv_serial.STATUS of a serial that is in stock (inv_serial rows with status 10 are the live ones).</summary>
        public const int CF_SERIAL_STATUS_Inventory = 10;
        /// <summary>DATA_STATUS of a valid (not deleted) row.</summary>
        public const int CF_DATA_STATUS_Y = 1;

        /// <summary>
        /// The text of a resource key. No resource texts exist in this build, so the key is the text.
        /// </summary>
        public static string R(string key)
        {
            return key;
        }

        /// <summary>string.Format of the text with the arguments (the text as it is when there are none).</summary>
        public static string FormatStr(string format, params object[] args)
        {
            if (format == null || args == null || args.Length == 0)
                return format;
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>The text of a resource key, formatted with the arguments (string.Format).</summary>
        public static string R(string key, params object[] args)
        {
            var text = R(key);
            if (text == null || args == null || args.Length == 0)
                return text;
            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, args);
            }
            catch (global::System.FormatException)
            {
                // A key that is not a format string: keep the key and list the arguments after it.
                return text + ":" + string.Join(",", args);
            }
        }
    }
}
