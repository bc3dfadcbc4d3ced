/*
 * Holds one owner and SKU ID pair, the element type of AreaInfo.SKUS.
 */
namespace SCM.WMS7.DTO.Remote.Base
{
    public class AreaInfoSku
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
