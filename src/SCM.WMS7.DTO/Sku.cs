namespace SCM.WMS7.DTO
{
    /// <summary>A holder of inventory search prefixes (only nameof(Sku.DtoLot.LOT_ATTRIBUTE) is used; no sku row is mapped or filled here).</summary>
    public static class Sku
    {
        /// <summary>
        /// An inventory row with its lot: LOT_ATTRIBUTE is the lot's attributes, the prefix of lot
        /// fields in inventory searches ("LOT_ATTRIBUTE.LOT_ATTR01").
        /// </summary>
        public class DtoLot
        {
            public SCM.WMS7.Model.Models.lot_attribute LOT_ATTRIBUTE { get; set; }
        }
    }
}
