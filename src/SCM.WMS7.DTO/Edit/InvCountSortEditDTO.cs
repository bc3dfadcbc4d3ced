namespace SCM.WMS7.DTO.Edit
{
    public class InvCountSortEditDTO
    {
        public string INVCOUNT_RULE_ID { get; set; }
        public string INV_COUNT_FIELD { get; set; }
        public decimal? LINE_ID { get; set; }
        public string TABLE_NAME { get; set; }
    }
}
