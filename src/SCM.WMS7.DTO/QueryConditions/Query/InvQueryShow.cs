namespace SCM.WMS7.DTO.QueryConditions.Query
{
    /// <summary>An order that holds stock, as InvInfoService.GetInvQueryInfo's queries select it (TYPE_NAME, ID, QTY).</summary>
    public class InvQueryShow
    {
        public string TYPE_NAME { get; set; }
        public string ID { get; set; }
        public decimal? QTY { get; set; }
    }
}
