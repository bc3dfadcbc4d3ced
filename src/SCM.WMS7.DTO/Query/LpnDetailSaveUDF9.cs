namespace SCM.WMS7.DTO.Query
{
    public class LpnDetailSaveUDF9
    {
        public string LINE_ID { get; set; }
        public decimal? QTY { get; set; }
    }
}
