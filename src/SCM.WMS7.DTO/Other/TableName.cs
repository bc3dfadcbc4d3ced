namespace SCM.WMS7.DTO.Other
{
    /// <summary>Table names used in operation logs and condition fields.</summary>
    public static class TableName
    {
        public const string wave_pick_task = "wave_pick_task";
        public const string ShippingContainer = "shipping_container";
    }
}
