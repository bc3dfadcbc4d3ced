namespace SCM.WMS7.DTO.WebUI
{
    public enum PutawayDetailStatusCode
    {
        Complete,
        Open,
        Processing,
    }
}
