namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Status codes of a shipping process step (shipping_process_list.PROCESS_STATUS, an int): Processed is ProcessStatus.Complete (30).</summary>
    public static class ShippingProcessStatus
    {
        public const int Processed = ProcessStatus.Complete;
    }
}
