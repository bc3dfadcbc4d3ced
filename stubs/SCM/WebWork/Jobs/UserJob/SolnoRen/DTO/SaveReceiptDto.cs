// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO), which can't be had: declared from its uses in src/.
using System;

namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public class SaveReceiptDto
    {
        public string ExternalReceiptId { get; set; }
        public string WorkTypeSc { get; set; }
        public string OrderFromSc { get; set; }
        public string OrderTypeSc { get; set; }
        public string FactoryId { get; set; }
        public string WarehouseLocationId { get; set; }
        public string WhId { get; set; }
        public string OwnerId { get; set; }
        public string PlanTmId { get; set; }
        public string ORUdf3 { get; set; }
        public string ORUdf6 { get; set; }
        public string ORUdf7 { get; set; }
        public string ORUdf8 { get; set; }
        public string ORUdf10 { get; set; }
        public string ORUdf11 { get; set; }
        public string ORUdf14 { get; set; }
        public string ORUdf15 { get; set; }
        public string ORUdf19 { get; set; }
        public string Remark { get; set; }
        public string SrcLocationId { get; set; }
        public string SrcLocationGid { get; set; }
        public string SrcContactName { get; set; }
        public string SrcContactPhone { get; set; }
        public DateTime? OrderDate { get; set; }
        public string ORUdf12 { get; set; }
        public string ORUdf17 { get; set; }
        public string CarrierId { get; set; }
        public string CarrierName { get; set; }
        public string ORUdf13 { get; set; }
        public string PlanTmGid { get; set; }
        public string ORUdf4 { get; set; }
        public string ORUdf5 { get; set; }
    }
}
