/*
 * Pairs a SKU with a nullable inventory quantity and an IS_SERIAL flag held as a string.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LFInvQuery
    {
        public decimal? INV_QTY { get; set; }
        public string IS_SERIAL { get; set; }
        public string SKU_ID { get; set; }
    }
}
