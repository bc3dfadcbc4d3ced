// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class SubmitDiffQueryDTO
    {
        public decimal RECEIPT_LINE_ID { get; set; }
        public string REMARK { get; set; }
    }
}
