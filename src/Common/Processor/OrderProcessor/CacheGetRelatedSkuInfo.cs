namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public class CacheGetRelatedSkuInfo
    {
        /// <summary>The values of one SKU attribute kept by the transport system (TMS7) for the owner's SKU; the tree
        /// shows neither where those attributes are read from nor their keys, so it is refused here.</summary>
        public List<KeyValuePair<string, decimal>> GetSkuAttributeKVs(string ownerId, string skuId, ENUM.TMS7LotProperty property)
        {
            throw new NotSupportedException("CacheGetRelatedSkuInfo.GetSkuAttributeKVs is not in this tree.");
        }
    }
}
