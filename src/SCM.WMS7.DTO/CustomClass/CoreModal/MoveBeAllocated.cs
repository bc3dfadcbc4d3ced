namespace SCM.WMS7.DTO.CustomClass.CoreModal
{
    /// <summary>
    /// One stock record offered to one line of a move order, with the quantity the line asks for.
    /// </summary>
    public class MoveBeAllocated
    {
        public string BussinessId { get; set; }

        public decimal PassLineId { get; set; }

        public string TransNo { get; set; }

        public string TypeFlag { get; set; }

        public string PackageId { get; set; }

        public string LotNum { get; set; }

        public decimal? Qty { get; set; }

        public string EqpId { get; set; }

        public string LocId { get; set; }

        public string IsZeroInvAllocate { get; set; }

        public decimal? AllocateQty { get; set; }

        public string NeedPackage { get; set; }
    }
}
