namespace SCM.WMS7.DTO.WebWork.Inv.InvOTransfer
{
    /// <summary>
    /// Allocation control codes of a transfer line (ALLOCATE_CONTROL, text), which the code compares with
    /// "10" to "40": the allocation by the order's ratio (按单比分配) is skipped beside "40" as the other
    /// allocation paths skip "30" beside "40" (AllocateSales "30"); the allocatable control is the one
    /// checked with CheckAllocateControl, whose "10" lets the allocation fall short of the target but not
    /// exceed it (AllocateAble "10").
    /// </summary>
    public static class AllocateControl
    {
        public const string AllocateAble = "10";
        public const string AllocateSales = "30";
    }
}
