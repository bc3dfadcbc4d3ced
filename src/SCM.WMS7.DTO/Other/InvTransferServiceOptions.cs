namespace SCM.WMS7.DTO.Other
{
    public class InvTransferServiceOptions
    {
        public bool IsAllowedPartAllocate { get; set; }
        public bool IsIgnoreStatusCheck { get; set; }
    }
}
