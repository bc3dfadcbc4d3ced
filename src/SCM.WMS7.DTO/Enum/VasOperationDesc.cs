namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Holds operation description codes for VAS orders: create, stockup, stockup confirm, pick
    /// confirm, pick cancel and close, each equal to its member name.
    /// </summary>
    public static class VasOperationDesc
    {
        public const string VasConfirmPick = "VasConfirmPick";
        public const string VasOrderCancelPick = "VasOrderCancelPick";
        public const string VasOrderClose = "VasOrderClose";
        public const string VasOrderCreate = "VasOrderCreate";
        public const string VasOrderStockup = "VasOrderStockup";
        public const string VasOrderStockupConfirm = "VasOrderStockupConfirm";
    }
}
