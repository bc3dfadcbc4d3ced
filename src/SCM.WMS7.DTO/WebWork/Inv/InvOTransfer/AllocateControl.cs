namespace SCM.WMS7.DTO.WebWork.Inv.InvOTransfer
{
    public static class AllocateControl
    {
        public const string AllocateAble = "AllocateAble";
        public const string AllocateSales = "AllocateSales";
    }
}
