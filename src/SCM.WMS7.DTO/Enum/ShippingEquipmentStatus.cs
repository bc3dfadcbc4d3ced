namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a shipping equipment line (shipping_equipment_detail.EQIPMENT_STATUS, a string
    /// column): new "10" (the code written on creation, as for receipt equipment), cost check "20"
    /// (the code written when the line's picking is recorded, and one of the codes billing accepts),
    /// reviewed "30" (set from cost check only, and reverted to it).
    /// </summary>
    public static class ShippingEquipmentStatus
    {
        public const string New = "10";
        public const string CostCheck = "20";
        public const string Review = "30";
    }
}
