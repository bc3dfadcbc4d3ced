namespace SCM.WMS7.DTO.WebUI
{
    /// <summary>
    /// A putaway line's PT_STATUS_SC, compared as the member's number: open lines are read at PT_STATUS_SC
    /// 10 (InboundInfoService.16), the put-away in progress at 20 (the VAS put-away sums), a put-away done
    /// at 30 (BaseInfoService.195).
    /// </summary>
    public enum PutawayDetailStatusCode
    {
        Complete = 30,
        Open = 10,
        Processing = 20,
    }
}
