/*
 * Pairs a required decimal line id with a nullable quantity.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LpnDetailSaveUDF9
    {
        public decimal LINE_ID { get; set; }
        public decimal? QTY { get; set; }
    }
}
