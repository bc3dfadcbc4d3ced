/*
 * Groups inventory lines for a BOM by type, owner, warehouse and order head; InvList stays null
 * until set.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class BomInventory
    {
        public string BOM_TYPE { get; set; }
        public List<BomSkuInvInfo> InvList { get; set; }
        public string ORDER_HEAD { get; set; }
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
