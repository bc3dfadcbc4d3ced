namespace SCM.WMS7.DTO.Api.Dto.AppView.DataView.HandlingUnit
{
    public static class PrinterHost
    {
        /// <summary>The text's bytes (UTF-8; a Code128 barcode text is ASCII) as a hex string, two upper-case digits a byte.</summary>
        public static string ToHex(string data)
        {
            return global::System.Convert.ToHexString(global::System.Text.Encoding.UTF8.GetBytes(data ?? string.Empty));
        }
    }
}
