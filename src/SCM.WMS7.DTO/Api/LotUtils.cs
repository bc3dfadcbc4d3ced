namespace SCM.WMS7.DTO.Api
{
    public static class LotUtils
    {
        /// <summary>The inventory condition for a SKU and a production stock-up line's lot info, leaving out the
        /// given lot fields; the tree shows neither the layout of LOT_INFO nor the condition's form, so it is
        /// refused here.</summary>
        public static string GenerateWhere(string skuId, string lotInfo, int[] exceptFields)
        {
            throw new global::System.NotSupportedException("LotUtils.GenerateWhere is not in this tree.");
        }
    }
}
