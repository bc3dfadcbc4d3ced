namespace SCM.WMS7.DTO.WebUI
{
    /// <summary>
    /// A QC line's QC_STATUS_SC, compared as the member's number: an open QC line is 10 (the QC checks
    /// refuse lines not at 10), a finished one 30 (the QC lines sent on are QC_STATUS_SC = 30), 20 in
    /// between (pre-QC lines IN (20, 30)).
    /// </summary>
    public enum QcDetailStatusCode
    {
        Complete = 30,
        Open = 10,
        Processing = 20,
    }
}
