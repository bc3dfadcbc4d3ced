namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of an in-transit record and its lines (shipping_intransit.INTRANSIT_STATUS, text),
    /// which are also the IntransitStatus system codes (each parsed with int.Parse into a status row)
    /// and the steps of UpdateShippingIntransitProcess (Int32.Parse(Submit)); a status change is a
    /// return when the stored code is greater than the new one (decimal.Parse of both). So the codes
    /// are numbers in the order New, Submit, PartReceived, Received, Closed; no value is shown, and
    /// the received states take the receipt's codes (PartReceived 35, Received 40).
    /// </summary>
    public static class IntransitStatus
    {
        public const string New = "10";
        public const string Submit = "20";
        public const string PartReceived = "35";
        public const string Received = "40";
        public const string Closed = "150";
    }
}
