using SCM.WMS7.Model.Models;
namespace SCM.WMS7.DTO.Query
{
    public class DistributeRuleService
    {
        public distribute_rule_detail Detail { get; set; }
        public bool IsExceedDistribute { get; set; }
        public bool IsRegisterSucceed { get; set; }
        public customer LastDistrbuteCustomer { get; set; }
        public distribute_rule Rule { get; set; }
        public string Strategy { get; set; }
        public decimal SuplusQty { get; set; }
        public string UsedPackDetail { get; set; }
    }
}
