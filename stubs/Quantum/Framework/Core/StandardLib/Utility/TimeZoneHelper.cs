// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.Utility), which can't be had: finds
// a time zone by a Windows id ("China Standard Time"), an IANA id ("Asia/Shanghai") or a UTC offset ("+08:00").
namespace Quantum.Framework.Core.StandardLib.Utility
{
    using global::System;
    using global::System.Globalization;

    public static class TimeZoneHelper
    {
        /// <summary>The time zone for the id; throws TimeZoneNotFoundException when none fits.</summary>
        public static TimeZoneInfo FindSystemTimeZoneByAnyId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new TimeZoneNotFoundException("No time zone id.");
            id = id.Trim();
            if (TryFind(id, out var zone))
                return zone;
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) && TryFind(iana, out zone))
                return zone;
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows) && TryFind(windows, out zone))
                return zone;
            var offsetText = id.StartsWith("UTC", StringComparison.OrdinalIgnoreCase) || id.StartsWith("GMT", StringComparison.OrdinalIgnoreCase) ? id.Substring(3) : id;
            if (offsetText.Length > 0 && (offsetText[0] == '+' || offsetText[0] == '-')
                && TimeSpan.TryParse(offsetText.TrimStart('+'), CultureInfo.InvariantCulture, out var offset))
                return TimeZoneInfo.CreateCustomTimeZone("UTC" + offsetText, offset, "UTC" + offsetText, "UTC" + offsetText);
            throw new TimeZoneNotFoundException($"No time zone '{id}'.");
        }

        private static bool TryFind(string id, out TimeZoneInfo zone)
        {
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(id);
                return true;
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException)
            {
                zone = null;
                return false;
            }
        }
    }
}
